// Stand-in for the Unity engine: GUIStyle (the look of an OnGUI element). Holds its settings.
namespace UnityEngine
{
    public class GUIStyle
    {
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        /// <summary>Font size in pixels; 0 means the font's default.</summary>
        public int fontSize { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
}
