// Stand-in for the Unity engine: UnityEngine.UI.Slider and Scrollbar. Values are clamped to their
// range (0..1, the default); a change invokes onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Slider and Scrollbar hold a value clamped to 0..1; unlike Unity's Slider, no minValue or
    /// maxValue widens that range, and fillRect is never resized.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float mValue;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get; set; }

        public bool wholeNumbers { get; set; }

        public virtual float value
        {
            get { return mValue; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (wholeNumbers)
                    v = Mathf.Round(v);
                if (v == mValue)
                    return;
                mValue = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float mValue;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get { return mValue; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (v == mValue)
                    return;
                mValue = v;
                onValueChanged.Invoke(this.value);
            }
        }
    }
}
