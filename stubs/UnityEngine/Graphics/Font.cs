// Stand-in for the Unity engine: Font (a name and a size; no glyphs).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public int fontSize { get; set; } = 14;
    }
}
