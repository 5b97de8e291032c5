// Stand-in for the Unity engine: UnityEngine.UI.CanvasScaler. Holds its settings.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// The settings are only stored; unlike in Unity, no canvas scale factor is ever worked out
    /// from them.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2,
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;

    }
}
