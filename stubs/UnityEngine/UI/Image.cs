// Stand-in for the Unity engine: UnityEngine.UI.Image and RawImage.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4,
        }

        private float mFillAmount = 1f;

        public Sprite sprite { get; set; }

        public Sprite overrideSprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public bool fillClockwise { get; set; } = true;

        public int fillOrigin { get; set; }

        public bool fillCenter { get; set; } = true;

        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get { return mFillAmount; }
            set { mFillAmount = Mathf.Clamp01(value); }
        }

        public override Texture mainTexture
        {
            get
            {
                var s = overrideSprite != null ? overrideSprite : sprite;
                return s != null ? s.texture : null;
            }
        }

    }
}
