// Stand-in for Unity's UnityEngine.TextAsset: an asset that holds a text.
namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }
}
