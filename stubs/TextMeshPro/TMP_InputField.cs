// Stand-in for TextMeshPro (namespace TMPro): TMP_InputField, an editable text field. It holds the
// text typed or set into it; there is no keyboard here, so only code changes it.
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A field the user types text into.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        string mText = string.Empty;

        /// <summary>The field's text; null is kept as empty.</summary>
        public string text
        {
            get { return mText; }
            set { mText = value ?? string.Empty; }
        }

        /// <summary>Sets the field's text.</summary>
        public void SetText(string text)
        {
            this.text = text;
        }
    }
}
