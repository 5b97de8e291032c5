// Stand-in for the Unity engine: GUI (immediate-mode OnGUI drawing). Nothing is drawn.
namespace UnityEngine
{
    public static class GUI
    {
        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
