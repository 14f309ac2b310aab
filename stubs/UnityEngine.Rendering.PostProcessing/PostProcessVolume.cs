// Stand-in for Unity's UnityEngine.Rendering.PostProcessing.PostProcessVolume and PostProcessProfile: a volume keeps its weight and profile; nothing is drawn.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed partial class PostProcessProfile : ScriptableObject
    {
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile _profile;
        bool _instantiated;

        [SerializeField] float m_Weight = 1f;

        public float weight
        {
            get => m_Weight;
            set => m_Weight = value;
        }

        public PostProcessProfile profile
        {
            get
            {
                // With no shared profile this stub returns null, while Unity's volume creates an
                // empty profile instead, so its getter never gives null.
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

        [SerializeField] PostProcessProfile m_SharedProfile;

        public PostProcessProfile sharedProfile
        {
            get => m_SharedProfile;
            set => m_SharedProfile = value;
        }

        public bool HasInstantiatedProfile() => _instantiated && _profile != null;
    }
}
