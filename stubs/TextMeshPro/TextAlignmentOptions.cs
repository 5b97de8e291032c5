// Stand-in for TextMeshPro (namespace TMPro): TextAlignmentOptions, how a text is placed in its box.
// A value combines a horizontal flag (1 left, 2 centre, 4 right) with a vertical one (256 top,
// 512 middle, 1024 bottom); proto data stores the number, and a number cast to it is kept as is.
namespace TMPro
{
    /// <summary>
    /// Where a text sits in its box, horizontally and vertically.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 256 | 1,
        Top = 256 | 2,
        TopRight = 256 | 4,
        Left = 512 | 1,
        Center = 512 | 2,
        Right = 512 | 4,
        BottomLeft = 1024 | 1,
        Bottom = 1024 | 2,
        BottomRight = 1024 | 4,
    }
}
