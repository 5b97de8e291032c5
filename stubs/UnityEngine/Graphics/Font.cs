// Stand-in for the Unity engine: Font (no glyphs).
namespace UnityEngine
{
    public sealed class Font : Object
    {
    }
}
