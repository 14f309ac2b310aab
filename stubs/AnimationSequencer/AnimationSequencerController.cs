// Stand-in for BrunoMikoski's AnimationSequencer AnimationSequencerController: Play runs its sequence as a DOTween stand-in sequence, which ends on the next frame and raises the progress and finished events; Kill stops it.
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

namespace BrunoMikoski.AnimationSequencer
{
    public class AnimationSequencerController : MonoBehaviour
    {
        public UnityEvent OnProgressEvent = new UnityEvent();
        public UnityEvent OnFinishedEvent = new UnityEvent();

        public Sequence PlayingSequence { get; private set; }

        public void Play() => Play(null);

        public void Play(Action onCompleteCallback)
        {
            PlayingSequence?.Kill();
            var sequence = DOTween.Sequence();
            PlayingSequence = sequence;
            sequence.target = this;
            sequence.OnUpdate(() => OnProgressEvent.Invoke())
                .OnComplete(() =>
                {
                    OnFinishedEvent.Invoke();
                    onCompleteCallback?.Invoke();
                });
        }

        public IEnumerator PlayEnumerator()
        {
            Play();
            var sequence = PlayingSequence;
            while (sequence.IsActive() && !sequence.Completed)
                yield return null;
        }

        // Stops the sequence; with complete, it first jumps to its end and raises the finished events.
        public void Kill(bool complete = false)
        {
            if (PlayingSequence == null)
                return;
            PlayingSequence.Kill(complete);
            PlayingSequence = null;
        }

        public void ResetToInitialState()
        {
            if (PlayingSequence == null)
                return;
            PlayingSequence.Rewind();
            Kill();
        }

        // With no steps of its own, a sequence is either at its start or at its end.
        public void SetProgress(float progress)
        {
            if (progress >= 1f)
                PlayingSequence?.Complete();
            else
                PlayingSequence?.Rewind();
        }
    }
}
