// Stand-in for DOTween's DG.Tweening.Sequence: an ordered list of tweens and callbacks, played in order on the frame after it is made.
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween, TweenCallback callback)> _items = new List<(float, Tween, TweenCallback)>();

        internal Sequence()
        {
        }

        void Add(float at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                tween.Owner = this;
                tween.ApplyStart();
            }
            int index = _items.FindLastIndex(i => i.at <= at) + 1;
            _items.Insert(index, (at, tween, callback));
            float end = at + (tween != null ? tween.delay + tween.Duration() : 0f);
            if (end > duration)
                duration = end;
        }

        public Sequence Append(Tween t)
        {
            Add(duration, t, null);
            return this;
        }

        public Sequence Insert(float atPosition, Tween t)
        {
            Add(atPosition, t, null);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            Add(duration, null, callback);
            return this;
        }

        /// <summary>
        /// Every nested tween is brought to its end and every callback is run, in start order, all
        /// in this one call; DOTween instead reaches each one at its own position as the sequence
        /// plays.
        /// </summary>
        internal override void ApplyEnd()
        {
            foreach (var (_, tween, callback) in _items.ToArray())
            {
                if (Killed)
                    return;
                if (tween != null)
                {
                    if (tween.loops >= 0)
                        tween.Finish();
                    else
                        tween.ApplyEnd();
                }
                else
                    callback?.Invoke();
            }
        }

        internal override void KillContents()
        {
            foreach (var item in _items)
                item.tween?.Kill();
        }

        internal override void ApplyStart()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
                _items[i].tween?.ApplyStart();
        }
    }
}
