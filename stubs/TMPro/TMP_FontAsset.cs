// Stand-in for TextMeshPro's TMPro.TMP_FontAsset: a named font asset; it holds no glyphs.
namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }
}
