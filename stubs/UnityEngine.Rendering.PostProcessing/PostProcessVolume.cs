// Stand-in for Unity's post-processing stack (PostProcessVolume, PostProcessProfile): a volume keeps its weight and profile; nothing is drawn.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessProfile : ScriptableObject
    {
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile _profile;
        bool _instantiated;

        public float weight { get; set; } = 1f;

        public PostProcessProfile profile
        {
            get
            {
                if (!_instantiated && sharedProfile != null)
                {
                    _profile = (PostProcessProfile)Instantiate(sharedProfile);
                    _instantiated = true;
                }
                return _profile;
            }
            set
            {
                _profile = value;
                _instantiated = value != null;
            }
        }

        public PostProcessProfile sharedProfile { get; set; }

        public bool HasInstantiatedProfile() => _instantiated && _profile != null;
    }
}
