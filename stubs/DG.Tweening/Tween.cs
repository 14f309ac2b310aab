// Stand-in for DOTween's DG.Tweening.Tween, Tweener and their settings: a tween sets its end value at once and raises its callbacks on the next frame.
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear = 1,
        OutQuad = 6,
        InQuart = 11,
        InQuint = 14,
        OutCirc = 24,
        InBack = 29,
        OutBack = 30,
        OutBounce = 33
    }

    public enum LoopType
    {
        Restart,
        Yoyo,
        Incremental
    }

    public enum RotateMode
    {
        Fast = 0,
        LocalAxisAdd = 3
    }

    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal Sequence Owner;
        internal bool Killed;
        internal bool Completed;
        internal bool Paused;
        internal bool Started;
        internal bool AtEnd;
        internal TweenCallback onUpdate;
        internal TweenCallback onComplete;

        internal object target;
        internal float duration;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal bool autoKill = true;

        protected Tween()
        {
            DOTween.Register(this);
        }

        // Applies the end value (for a tweener) or plays the contents (for a sequence).
        internal abstract void ApplyEnd();

        // Puts back the start value, for a tween that waits for its sequence.
        internal virtual void ApplyStart()
        {
        }

        internal virtual void KillContents()
        {
        }

        internal void Finish()
        {
            if (Killed || Completed)
                return;
            Started = true;
            ApplyEnd();
            AtEnd = true;
            onUpdate?.Invoke();
            Completed = true;
            onComplete?.Invoke();
            if (autoKill)
                Kill();
        }

        // One frame of the tween engine: a finite tween finishes, an endless one plays once and stays active.
        internal void Step()
        {
            if (Killed || Completed || Paused || Owner != null)
                return;
            if (loops >= 0)
            {
                Finish();
                return;
            }
            if (Started)
                return;
            Started = true;
            ApplyEnd();
            AtEnd = true;
            onUpdate?.Invoke();
        }

        public bool IsActive() => !Killed;

        internal float Duration() => loops > 1 ? duration * loops : duration;

        public float ElapsedDirectionalPercentage() => AtEnd ? 1f : 0f;

        public void Kill(bool complete = false)
        {
            if (Killed)
                return;
            if (complete)
                Finish();
            if (Killed)
                return;
            Killed = true;
            DOTween.Unregister(this);
            KillContents();
        }

        internal void Complete()
        {
            if (loops >= 0)
                Finish();
            else if (!Killed)
                ApplyEnd();
        }

        // Back to the start values, paused.
        internal void Rewind()
        {
            if (Killed)
                return;
            ApplyStart();
            Completed = false;
            AtEnd = false;
            Paused = true;
        }

        public CustomYieldInstruction WaitForCompletion() => new WaitForTween(this);

        sealed class WaitForTween : CustomYieldInstruction
        {
            readonly Tween _tween;

            public WaitForTween(Tween tween) => _tween = tween;

            public override bool keepWaiting => !_tween.Killed && !_tween.Completed;
        }
    }

    public abstract class Tweener : Tween
    {
        // Makes the given end value the start and the current value the end.
        public abstract Tweener From(bool isRelative = false);

        internal abstract void MakeRelative();
    }

    public static class TweenSettingsExtensions
    {
        /// <summary>
        /// The ease is only stored; as values jump straight to their end it shapes nothing, unlike
        /// DOTween, where it sets the curve between start and end.
        /// </summary>
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        /// <summary>
        /// The delay is only stored and Step never waits for it, while DOTween starts playing only
        /// after the delay.
        /// </summary>
        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            t.loops = loops;
            return t;
        }

        /// <summary>
        /// loopType is stored but nothing reads it, so a Yoyo with an even loop count ends on the
        /// end value here but back at the start in DOTween.
        /// </summary>
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween
        {
            if (isRelative && t is Tweener tweener)
                tweener.MakeRelative();
            return t;
        }

        /// <summary>
        /// onUpdate runs once, as the tween reaches its end, whereas DOTween calls it on every
        /// frame the tween plays.
        /// </summary>
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onUpdate = action;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    // A tweener of one value reached through a getter and a setter.
    public sealed class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, T> _add;
        T _start;
        T _end;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, T> add = null)
        {
            _getter = getter;
            _setter = setter;
            _add = add ?? Adder();
            _start = getter();
            _end = endValue;
            this.duration = duration;
            ApplyEnd();
        }

        internal override void ApplyEnd() => _setter(_end);

        internal override void ApplyStart() => _setter(_start);

        public override Tweener From(bool isRelative = false)
        {
            var current = _start;
            _start = isRelative && _add != null ? _add(current, _end) : _end;
            _end = current;
            ApplyStart();
            if (Owner == null)
                ApplyEnd();
            return this;
        }

        public TweenerCore<T> From(T fromValue, bool setImmediately = true, bool isRelative = false)
        {
            var current = _start;
            _start = isRelative && _add != null ? _add(current, fromValue) : fromValue;
            _end = current;
            ApplyStart();
            if (Owner == null)
                ApplyEnd();
            return this;
        }

        internal override void MakeRelative()
        {
            if (_add == null)
                return;
            _end = _add(_start, _end);
            if (Owner == null)
                ApplyEnd();
        }

        /// <summary>
        /// Quaternion and other unlisted types get no adder, so SetRelative leaves their tweens
        /// unchanged and a relative From takes its value as absolute; DOTween's DORotate with
        /// SetRelative adds the rotation.
        /// </summary>
        static Func<T, T, T> Adder()
        {
            object add = null;
            if (typeof(T) == typeof(float))
                add = (Func<float, float, float>)((a, b) => a + b);
            else if (typeof(T) == typeof(int))
                add = (Func<int, int, int>)((a, b) => a + b);
            else if (typeof(T) == typeof(Vector2))
                add = (Func<Vector2, Vector2, Vector2>)((a, b) => a + b);
            else if (typeof(T) == typeof(Vector3))
                add = (Func<Vector3, Vector3, Vector3>)((a, b) => a + b);
            else if (typeof(T) == typeof(Color))
                add = (Func<Color, Color, Color>)((a, b) => a + b);
            return (Func<T, T, T>)add;
        }
    }
}
