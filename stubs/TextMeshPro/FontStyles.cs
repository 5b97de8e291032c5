// Stand-in for TextMeshPro (namespace TMPro): FontStyles, the style flags of a text.
namespace TMPro
{
    /// <summary>
    /// Style flags of a text; they combine.
    /// </summary>
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }
}
