// Stand-in for the Unity engine: UnityEngine.UI.InputField. Holds its text; changing it invokes
// onValueChanged. No keyboard here.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's InputField, the text is stored with no character limit or content validation
    /// and is copied unchanged into textComponent.
    /// </summary>
    public class InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string mText = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get; set; }

        public string text
        {
            get { return mText; }
            set
            {
                string v = value ?? "";
                if (v == mText)
                    return;
                mText = v;
                if (textComponent != null)
                    textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

    }
}
