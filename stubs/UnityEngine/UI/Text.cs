// Stand-in for the Unity engine: UnityEngine.UI.Text. Holds its string and settings; its preferred
// size is estimated from the character count and font size (no glyphs are laid out).
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string mText = "";

        public virtual string text
        {
            get { return mText; }
            set { mText = value ?? ""; }
        }

        public int fontSize { get; set; } = 14;

        public float lineSpacing { get; set; } = 1f;

        private string[] Lines => mText.Split('\n');

        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in Lines)
                    longest = System.Math.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }

        public float preferredHeight => Lines.Length * fontSize * lineSpacing;
    }
}
