// Stand-in for Unity's UnityEngine.Coroutine, yield instructions and AsyncOperation: a stack of enumerators stepped by StandInEngine's frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingFor;
        float _resumeAt;
        int _steppedFrame;
        bool _steppedOnce;
        readonly List<Coroutine> _waiters = new List<Coroutine>();
        internal readonly IEnumerator Routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Routine = routine;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }
        internal bool WaitsForEndOfFrame => _waitingFor is WaitForEndOfFrame;

        internal void Stop()
        {
            Done = true;
            _owner.Coroutines.Remove(this);
            if (_owner.Coroutines.Count == 0)
                StandInEngine.CoroutineOwners.Remove(_owner);
        }

        bool Waiting()
        {
            switch (_waitingFor)
            {
                case null:
                    return false;
                case WaitForSeconds _:
                    return Time.time < _resumeAt;
                case Coroutine other:
                    return !other.Done;
                case AsyncOperation operation:
                    return !operation.isDone;
                // Any other yielded object, WaitForFixedUpdate included, just waits for the next
                // frame here; Unity resumes a coroutine that yielded WaitForFixedUpdate after the
                // next physics step.
                default:
                    return false;
            }
        }

        // Runs the coroutine until it yields something that waits; endOfFrame says whether this is the end-of-frame pass.
        // A coroutine resumes at most once a frame in the update pass: one started or stepped this frame waits for the next
        // (one started between frames, as by a click in the next frame's Update, waits for the frame after).
        internal void Step(bool endOfFrame = false)
        {
            if (Done || (WaitsForEndOfFrame && !endOfFrame) || (!WaitsForEndOfFrame && _waitingFor != null && Waiting()))
                return;
            if (!endOfFrame && _steppedFrame == Time.frameCount && _steppedOnce)
                return;
            _steppedFrame = Time.frameCount + (StandInEngine.InFrame ? 0 : 1);
            _steppedOnce = true;
            _waitingFor = null;
            while (_stack.Count > 0)
            {
                bool moved;
                try
                {
                    moved = _stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, _owner);
                    Stop();
                    return;
                }
                if (Done)
                    return;
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                var current = _stack.Peek().Current;
                switch (current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        _resumeAt = Time.time + w.Seconds;
                        break;
                }
                _waitingFor = current;
                if (current is Coroutine || current is AsyncOperation)
                {
                    if (Waiting())
                    {
                        (current as Coroutine)?._waiters.Add(this);
                        return;
                    }
                    _waitingFor = null;
                    continue;
                }
                return;
            }
            Stop();
            // Whoever waited on this coroutine goes on in the same frame, as in Unity.
            foreach (var waiter in _waiters.ToArray())
                waiter.Step();
            _waiters.Clear();
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        readonly float _until;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
            _until = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => _predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress is only ever 0 or 1 here; Unity reports fractional progress while the operation
        /// runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        /// <summary>
        /// A handler runs at once when added and is never kept, so removing it does nothing; Unity
        /// keeps the handlers of a pending operation and calls them when it completes.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add => value?.Invoke(this);
            remove { }
        }
    }
}
