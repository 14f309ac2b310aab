// Stand-ins borrowed from other helpers' areas until their own land: the smallest forms of Unity.Jobs.JobHandle (jobs run at once, so a handle is always done) and UnityEngine.TextAsset (an asset that holds a text).
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
    }
}

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }
}
