// Stand-in for the Unity engine: UnityEngine.UI.Image and RawImage.
namespace UnityEngine.UI
{
    /// <summary>
    /// The settings are only stored, and no sprite is ever drawn, sliced, tiled or filled.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        private float mFillAmount = 1f;

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public float fillAmount
        {
            get { return mFillAmount; }
            set { mFillAmount = Mathf.Clamp01(value); }
        }
    }
}
