// Stand-in for Spine's Spine.AnimationState and TrackEntry: tracks of queued animations advanced by Update, raising Start, Complete, End and Event; an animation missing from the data (no art here) plays as a blank one of no length.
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
        public float TrackEnd { get; set; } = float.MaxValue;
        public float AnimationStart { get; set; }
        public float AnimationEnd { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float Alpha { get; set; } = 1f;
        public float MixDuration { get; set; }
        public TrackEntry Next { get; internal set; }
        public TrackEntry Previous { get; internal set; }

        internal bool Started;
        internal bool CompletedOnce;

        public event AnimationState.TrackEntryDelegate Start;
        public event AnimationState.TrackEntryDelegate Interrupt;
        public event AnimationState.TrackEntryDelegate End;
        public event AnimationState.TrackEntryDelegate Dispose;
        public event AnimationState.TrackEntryDelegate Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        public float AnimationTime
        {
            get
            {
                float length = AnimationEnd - AnimationStart;
                if (Loop)
                    return length == 0 ? AnimationStart : AnimationStart + TrackTime % length;
                return Math.Min(TrackTime + AnimationStart, AnimationEnd);
            }
        }

        // True once the track time has reached the end of the animation (for a looping entry, its first loop).
        public bool IsComplete => TrackTime >= AnimationEnd - AnimationStart;

        public float TrackComplete
        {
            get
            {
                float duration = AnimationEnd - AnimationStart;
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

        internal void OnStart() => Start?.Invoke(this);
        internal void OnInterrupt() => Interrupt?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnDispose() => Dispose?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        internal void OnEvent(Event e) => Event?.Invoke(this, e);

        public override string ToString() => Animation?.Name ?? "<none>";
    }

    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);

        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        static readonly Animation EmptyAnimation = new Animation("<empty>", 0);

        public AnimationStateData Data { get; }
        public ExposedList<TrackEntry> Tracks { get; } = new ExposedList<TrackEntry>();
        public float TimeScale { get; set; } = 1f;

        public event TrackEntryDelegate Start;
        public event TrackEntryDelegate Interrupt;
        public event TrackEntryDelegate End;
        public event TrackEntryDelegate Dispose;
        public event TrackEntryDelegate Complete;
        public event TrackEntryEventDelegate Event;

        public AnimationState(AnimationStateData data) => Data = data ?? throw new ArgumentNullException(nameof(data));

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
                DisposeNext(current);
            var entry = NewEntry(trackIndex, animation, loop);
            SetCurrent(trackIndex, entry, true);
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
                SetCurrent(trackIndex, first, true);
                return first;
            }
            while (last.Next != null)
                last = last.Next;
            var entry = NewEntry(trackIndex, animation, loop);
            // A delay of zero or less counts from the end of the previous entry.
            if (delay <= 0)
                delay = Math.Max(delay + last.TrackComplete - entry.MixDuration, 0);
            entry.Delay = delay;
            entry.Previous = last;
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

        public TrackEntry AddEmptyAnimation(int trackIndex, float mixDuration, float delay)
        {
            var entry = AddAnimation(trackIndex, EmptyAnimation, false, delay);
            entry.MixDuration = mixDuration;
            entry.TrackEnd = mixDuration;
            return entry;
        }

        public void ClearTracks()
        {
            for (int i = 0; i < Tracks.Count; i++)
                ClearTrack(i);
            Tracks.Clear();
        }

        public void ClearTrack(int trackIndex)
        {
            var current = GetCurrent(trackIndex);
            if (current == null)
                return;
            DisposeNext(current);
            Tracks.Items[trackIndex] = null;
            RaiseEnd(current);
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
                if (!current.Started)
                {
                    current.Started = true;
                    RaiseStart(current);
                }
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
                RaiseTimed(current, last, current.TrackTime);

                var next = current.Next;
                if (next != null && current.TrackTime >= next.Delay)
                {
                    float over = current.TrackTime - next.Delay;
                    next.Delay = 0;
                    next.Previous = null;
                    current.Next = null;
                    SetCurrent(i, next, true);
                    next.TrackTime = over;
                    continue;
                }
                if (!current.Loop && current.TrackTime >= current.TrackEnd)
                {
                    Tracks.Items[i] = null;
                    RaiseEnd(current);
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
            AnimationEnd = animation.Duration,
            MixDuration = Data.DefaultMix
        };

        void SetCurrent(int index, TrackEntry entry, bool interrupt)
        {
            while (Tracks.Count <= index)
                Tracks.Add(null);
            var from = Tracks.Items[index];
            Tracks.Items[index] = entry;
            if (from != null)
            {
                if (interrupt)
                {
                    from.OnInterrupt();
                    Interrupt?.Invoke(from);
                }
                RaiseEnd(from);
            }
            entry.Started = true;
            RaiseStart(entry);
        }

        void DisposeNext(TrackEntry entry)
        {
            var next = entry.Next;
            entry.Next = null;
            while (next != null)
            {
                next.OnDispose();
                Dispose?.Invoke(next);
                next = next.Next;
            }
        }

        void RaiseStart(TrackEntry entry)
        {
            entry.OnStart();
            Start?.Invoke(entry);
        }

        void RaiseEnd(TrackEntry entry)
        {
            entry.OnEnd();
            End?.Invoke(entry);
            entry.OnDispose();
            Dispose?.Invoke(entry);
        }

        // Raises the events keyed between the two track times, then Complete when an end of the animation was passed.
        void RaiseTimed(TrackEntry entry, float from, float to)
        {
            float duration = entry.AnimationEnd - entry.AnimationStart;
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
