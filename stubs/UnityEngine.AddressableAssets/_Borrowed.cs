// Stand-in for Unity's UnityEngine TextAsset and SceneManagement LoadSceneMode, borrowed until the core stand-in has them: a text file's contents; how a scene is loaded.
namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }
}
