// Stand-in for the Unity engine: GUIStyleState (a GUIStyle's look in one state). Holds its settings.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }
}
