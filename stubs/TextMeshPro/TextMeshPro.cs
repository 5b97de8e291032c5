// Stand-in for TextMeshPro (namespace TMPro): TextMeshPro, the text component drawn in the 3D world
// by the object's mesh renderer. It shares TMP_Text's members; nothing is drawn.
namespace TMPro
{
    /// <summary>
    /// A text placed in the 3D world.
    /// </summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
