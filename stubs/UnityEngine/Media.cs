// Stand-in for Unity's UnityEngine.AudioSource, ParticleSystem and Animator: they keep their settings and play state; nothing sounds or moves.
namespace UnityEngine
{
    public sealed partial class AudioSource : Behaviour
    {
        /// <summary>
        /// Nothing here reads this flag, so no source starts by itself; Unity starts playing a
        /// source with it set when the source is enabled.
        /// </summary>
        [SerializeField] bool m_PlayOnAwake = true;

        public bool playOnAwake
        {
            get => m_PlayOnAwake;
            set => m_PlayOnAwake = value;
        }

        [SerializeField] float m_Volume = 1f;

        public float volume
        {
            get => m_Volume;
            set => m_Volume = value;
        }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop here; in Unity it turns false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        TwoConstants = 3
    }

    public sealed partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMax { get; set; }
        }

        // A view on the system's main settings: writes through a copy land in the system, as in Unity.
        public partial struct MainModule
        {
            readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public float simulationSpeed
            {
                get => _system._simulationSpeed;
                set => _system._simulationSpeed = value;
            }

            public MinMaxCurve startLifetime
            {
                get => _system._startLifetime;
                set => _system._startLifetime = value;
            }
        }

        float _simulationSpeed = 1f;
        MinMaxCurve _startLifetime = new MinMaxCurve { mode = ParticleSystemCurveMode.Constant, constant = 5f, constantMax = 5f };

        public MainModule main => new MainModule(this);
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        public void Play()
        {
            isPlaying = true;
            isPaused = false;
        }

        public void Pause()
        {
            if (!isPlaying)
                return;
            isPlaying = false;
            isPaused = true;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
        }
    }

    public partial class Animator : Behaviour
    {
    }
}
