// Stand-in for Unity's UnityEngine.Video (VideoPlayer, VideoClip): preparing and playing a clip end at once; nothing is shown or heard.
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public sealed partial class VideoClip : Object
    {
        public ushort audioTrackCount { get; internal set; }
    }

    public sealed partial class VideoPlayer : Behaviour
    {
        readonly Dictionary<ushort, bool> _audioTracks = new Dictionary<ushort, bool>();
        readonly Dictionary<ushort, AudioSource> _audioTargets = new Dictionary<ushort, AudioSource>();

        [SerializeField] VideoClip m_Clip;

        public VideoClip clip
        {
            get => m_Clip;
            set => m_Clip = value;
        }
        public ushort controlledAudioTrackCount { get; set; }
        public bool isPrepared { get; private set; }

        // Playback ends as soon as it starts: there is no picture to run.
        public bool isPlaying => false;

        public void EnableAudioTrack(ushort trackIndex, bool enabled) => _audioTracks[trackIndex] = enabled;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => _audioTargets[trackIndex] = source;

        public void Prepare() => isPrepared = clip != null;

        public void Play() => isPrepared = clip != null;

        public void Stop() => isPrepared = false;
    }
}
