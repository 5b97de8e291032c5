// Stand-in for the Unity engine: UnityEngine.UI.Slider and Scrollbar. Values are clamped to their
// range; a change invokes onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float mMin;
        private float mMax = 1f;
        private float mValue;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get; set; }

        public bool wholeNumbers { get; set; }

        public float minValue
        {
            get { return mMin; }
            set { mMin = value; Set(mValue, true); }
        }

        public float maxValue
        {
            get { return mMax; }
            set { mMax = value; Set(mValue, true); }
        }

        public virtual float value
        {
            get { return mValue; }
            set { Set(value, true); }
        }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Math.Min(mMin, mMax), Math.Max(mMin, mMax));
            if (wholeNumbers)
                v = Mathf.Round(v);
            if (v == mValue)
                return;
            mValue = v;
            if (notify)
                onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float mValue;
        private float mSize = 0.2f;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float size
        {
            get { return mSize; }
            set { mSize = Mathf.Clamp01(value); }
        }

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
