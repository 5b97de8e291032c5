// Stand-in for TextMeshPro (namespace TMPro): TMP_ColorGradient, a preset of corner colours
// a text can be tinted with. It holds its colours; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Four corner colours for tinting a text.
    /// </summary>
    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft = Color.white;
        public Color bottomRight = Color.white;
    }
}
