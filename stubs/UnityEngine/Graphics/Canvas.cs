// Stand-in for the Unity engine: Canvas (+ RenderMode), CanvasGroup and CanvasRenderer. They hold
// their values and draw nothing.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float mAlpha = 1f;

        public float alpha
        {
            get { return mAlpha; }
            set { mAlpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float mAlpha = 1f;

        public void SetAlpha(float alpha)
        {
            mAlpha = alpha;
        }

        public float GetAlpha()
        {
            return mAlpha;
        }
    }
}
