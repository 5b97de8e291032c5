// Stand-in for TextMeshPro (namespace TMPro): TMP_FontAsset, a font for TextMeshPro texts. An asset
// that holds no glyphs here; texts only keep a reference to it.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// A font a text is set in.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }
}
