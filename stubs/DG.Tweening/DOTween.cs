// Stand-in for DOTween's DG.Tweening.DOTween: makes tweens and sequences, keeps the live ones and steps them once a frame of the stand-in engine.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        static readonly List<Tween> Active = new List<Tween>();
        static readonly Action StepAll = Update;

        internal static void Register(Tween tween)
        {
            if (!StandInEngine.UpdatePhase.Contains(StepAll))
                StandInEngine.UpdatePhase.Add(StepAll);
            Active.Add(tween);
        }

        internal static void Unregister(Tween tween) => Active.Remove(tween);

        static void Update()
        {
            foreach (var tween in Active.ToArray())
            {
                try
                {
                    tween.Step();
                }
                catch (Exception e)
                {
                    // As in DOTween, a failing callback or target ends that tween only.
                    Debug.LogException(e);
                    tween.Kill();
                }
            }
        }

        public static Sequence Sequence() => new Sequence();

        public static TweenerCore<T> To<T>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration) =>
            new TweenerCore<T>(getter, setter, endValue, duration);

        // A punch shakes around the start value and ends back on it.
        public static TweenerCore<Vector3> Punch(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 direction, float duration, int vibrato = 10, float elasticity = 1f) =>
            new TweenerCore<Vector3>(getter, setter, getter(), duration, (start, end) => start);

        internal static int Kill(object target, bool complete = false)
        {
            int count = 0;
            foreach (var tween in Active.ToArray())
            {
                if (tween.Owner != null || !Equals(tween.target, target))
                    continue;
                tween.Kill(complete);
                count++;
            }
            return count;
        }
    }
}
