// Stand-in for Spine's Spine.AnimationState and TrackEntry: tracks of queued animations advanced by Update, raising Event, Complete and End; an animation missing from the data (no art here) plays as a blank one of no length.
using System;

namespace Spine
{
    public class AnimationStateData
    {
        public SkeletonData SkeletonData { get; }
        public float DefaultMix { get; set; }

        public AnimationStateData(SkeletonData skeletonData) => SkeletonData = skeletonData;
    }

    public class TrackEntry
    {
        public Animation Animation { get; internal set; }
        public int TrackIndex { get; internal set; }
        public bool Loop { get; set; }
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public float TimeScale { get; set; } = 1f;
        public TrackEntry Next { get; internal set; }

        internal float TrackEnd = float.MaxValue;
        internal float MixDuration;
        internal bool CompletedOnce;

        /// <summary>
        /// Spine's TrackEntry also raises Start, Interrupt and Dispose; this stub has only End,
        /// Complete and Event.
        /// </summary>
        public event AnimationState.TrackEntryDelegate End;
        public event AnimationState.TrackEntryDelegate Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        // When the entry has played its animation through once more (for a looping entry, the end of its current loop).
        internal float TrackComplete
        {
            get
            {
                float duration = Animation.Duration;
                if (duration != 0)
                {
                    if (Loop)
                        return duration * (1 + (int)(TrackTime / duration));
                    if (TrackTime < duration)
                        return duration;
                }
                return TrackTime;
            }
        }

        internal void OnEnd() => End?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        internal void OnEvent(Event e) => Event?.Invoke(this, e);

        public override string ToString() => Animation?.Name ?? "<none>";
    }

    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);

        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        static readonly Animation EmptyAnimation = new Animation("<empty>", 0);

        readonly ExposedList<TrackEntry> Tracks = new ExposedList<TrackEntry>();

        public AnimationStateData Data { get; }
        public float TimeScale { get; set; } = 1f;

        public event TrackEntryDelegate Complete;
        public event TrackEntryEventDelegate Event;

        public AnimationState(AnimationStateData data) => Data = data ?? throw new ArgumentNullException(nameof(data));

        /// <summary>
        /// Spine's SetAnimation and AddAnimation throw an ArgumentException when the name is not in
        /// the skeleton data. Here a missing name gives a new animation of zero length instead.
        /// </summary>
        Animation Find(string animationName) =>
            Data.SkeletonData?.FindAnimation(animationName) ?? new Animation(animationName, 0);

        public TrackEntry GetCurrent(int trackIndex) => trackIndex < Tracks.Count ? Tracks.Items[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) => SetAnimation(trackIndex, Find(animationName), loop);

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null)
                throw new ArgumentNullException(nameof(animation));
            var current = GetCurrent(trackIndex);
            if (current != null)
                current.Next = null;
            var entry = NewEntry(trackIndex, animation, loop);
            SetCurrent(trackIndex, entry);
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay) =>
            AddAnimation(trackIndex, Find(animationName), loop, delay);

        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            if (animation == null)
                throw new ArgumentNullException(nameof(animation));
            var last = GetCurrent(trackIndex);
            if (last == null)
            {
                var first = NewEntry(trackIndex, animation, loop);
                first.Delay = delay;
                SetCurrent(trackIndex, first);
                return first;
            }
            while (last.Next != null)
                last = last.Next;
            var entry = NewEntry(trackIndex, animation, loop);
            // A delay of zero or less counts from the end of the previous entry.
            if (delay <= 0)
                delay = Math.Max(delay + last.TrackComplete - entry.MixDuration, 0);
            entry.Delay = delay;
            last.Next = entry;
            return entry;
        }

        public TrackEntry SetEmptyAnimation(int trackIndex, float mixDuration)
        {
            var entry = SetAnimation(trackIndex, EmptyAnimation, false);
            entry.MixDuration = mixDuration;
            entry.TrackEnd = mixDuration;
            return entry;
        }

        // Advances every track: raises the events and Complete of what was passed, and moves on to queued entries.
        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < Tracks.Count; i++)
            {
                var current = Tracks.Items[i];
                if (current == null)
                    continue;
                float currentDelta = delta * current.TimeScale;
                if (current.Delay > 0)
                {
                    current.Delay -= currentDelta;
                    if (current.Delay > 0)
                        continue;
                    currentDelta = -current.Delay;
                    current.Delay = 0;
                }
                float last = current.TrackTime;
                current.TrackTime += currentDelta;
                // Events and Complete are raised here during Update. Spine raises them while Apply
                // poses the skeleton, so in this stub they fire even when Apply is never called.
                RaiseTimed(current, last, current.TrackTime);

                var next = current.Next;
                if (next != null && current.TrackTime >= next.Delay)
                {
                    float over = current.TrackTime - next.Delay;
                    next.Delay = 0;
                    current.Next = null;
                    SetCurrent(i, next);
                    next.TrackTime = over;
                    continue;
                }
                if (!current.Loop && current.TrackTime >= current.TrackEnd)
                {
                    Tracks.Items[i] = null;
                    current.OnEnd();
                }
            }
        }

        // Poses the skeleton for the current animations; with no timelines here, there is nothing to pose.
        public bool Apply(Skeleton skeleton)
        {
            if (skeleton == null)
                throw new ArgumentNullException(nameof(skeleton));
            for (int i = 0; i < Tracks.Count; i++)
                if (Tracks.Items[i] != null)
                    return true;
            return false;
        }

        TrackEntry NewEntry(int trackIndex, Animation animation, bool loop) => new TrackEntry
        {
            TrackIndex = trackIndex,
            Animation = animation,
            Loop = loop,
            MixDuration = Data.DefaultMix
        };

        // Makes the entry the track's current one; the one it replaces ends.
        void SetCurrent(int index, TrackEntry entry)
        {
            while (Tracks.Count <= index)
                Tracks.Add(null);
            var from = Tracks.Items[index];
            Tracks.Items[index] = entry;
            // Spine raises Interrupt on the replaced entry and goes on mixing from it, raising End
            // only when the mix is done. Here the old entry ends at once, with no mixing.
            from?.OnEnd();
        }

        // Raises the events keyed between the two track times, then Complete when an end of the animation was passed.
        void RaiseTimed(TrackEntry entry, float from, float to)
        {
            float duration = entry.Animation.Duration;
            foreach (var e in entry.Animation.Events)
            {
                float at = e.Time;
                bool hit = entry.Loop && duration > 0
                    ? Math.Floor((to - at) / duration) > Math.Floor((from - at) / duration)
                    : from <= at && at < to;
                if (hit)
                {
                    entry.OnEvent(e);
                    Event?.Invoke(entry, e);
                }
            }
            bool complete;
            if (entry.Loop)
                complete = duration == 0 || (int)(to / duration) > (int)(from / duration);
            else
                complete = to >= duration && !entry.CompletedOnce;
            if (!complete)
                return;
            entry.CompletedOnce = true;
            entry.OnComplete();
            Complete?.Invoke(entry);
        }
    }
}
