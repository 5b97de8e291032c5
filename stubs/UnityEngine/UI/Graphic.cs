// Stand-in for the Unity engine: UnityEngine.UI.Graphic and MaskableGraphic, the base of UI visuals.
// A graphic holds its colour, material and raycast flag; its alpha fade (CrossFadeAlpha) runs for
// real on the CanvasRenderer over the engine's frames. Nothing is drawn.
using System.Collections;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private static Material sDefaultGraphicMaterial;
        private Material mMaterial;
        private Coroutine mAlphaTween;

        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public static Material defaultGraphicMaterial =>
            sDefaultGraphicMaterial ?? (sDefaultGraphicMaterial = new Material(Shader.Find("UI/Default")));

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get { return mMaterial != null ? mMaterial : defaultMaterial; }
            set { mMaterial = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The CanvasRenderer beside this graphic (added when missing, as the graphic requires one).</summary>
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var cr = GetComponent<CanvasRenderer>();
                if (cr == null)
                    cr = gameObject.AddComponent<CanvasRenderer>();
                return cr;
            }
        }

        /// <summary>Builds the graphic's mesh into the helper; nothing is drawn here, so the mesh stays empty.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        /// <summary>Fades the CanvasRenderer's alpha to alpha over duration seconds (at once when duration is 0 or the graphic inactive).</summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            var cr = canvasRenderer;
            if (mAlphaTween != null)
            {
                StopCoroutine(mAlphaTween);
                mAlphaTween = null;
            }
            if (duration <= 0f || !isActiveAndEnabled)
            {
                cr.SetAlpha(alpha);
                return;
            }
            mAlphaTween = StartCoroutine(FadeAlpha(cr, cr.GetAlpha(), alpha, duration, ignoreTimeScale));
        }

        private IEnumerator FadeAlpha(CanvasRenderer cr, float from, float to, float duration, bool ignoreTimeScale)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                yield return null;
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                if (cr == null)
                    yield break;
                cr.SetAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            }
            mAlphaTween = null;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
