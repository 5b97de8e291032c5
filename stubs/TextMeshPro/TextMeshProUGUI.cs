// Stand-in for TextMeshPro (namespace TMPro): TextMeshProUGUI, the text component of UI canvases.
namespace TMPro
{
    /// <summary>
    /// A text on a UI canvas.
    /// </summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
