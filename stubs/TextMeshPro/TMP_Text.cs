// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, the base of TextMeshPro's text components.
// It holds the string and the settings set on it; no glyphs are laid out and nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A text: its string, font, size, style, alignment and tint.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        string mText = string.Empty;

        /// <summary>The text (rich-text tags included); null is kept as empty.</summary>
        public virtual string text
        {
            get { return mText; }
            set { mText = value ?? string.Empty; }
        }

        /// <summary>Sets the text.</summary>
        public void SetText(string text)
        {
            this.text = text;
        }

        /// <summary>The alpha of the text's colour.</summary>
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>The font the text is set in.</summary>
        public TMP_FontAsset font { get; set; }

        /// <summary>Size of the text in points.</summary>
        public float fontSize { get; set; } = 36f;

        /// <summary>Style flags of the text.</summary>
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;

        /// <summary>Where the text sits in its box.</summary>
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>The corner-colour preset the text is tinted with; null for none.</summary>
        public TMP_ColorGradient colorGradientPreset { get; set; }
    }
}
