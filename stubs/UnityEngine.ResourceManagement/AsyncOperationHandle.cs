// Stand-in for Unity's ResourceManagement AsyncOperationHandle, AsyncOperationHandle<T> and AsyncOperationStatus: operations that are complete when handed out.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    // The state behind the handles: result or failure, and the loaded assets it holds until released.
    internal sealed class OperationState
    {
        public object Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public bool Released;
        public string DebugName;
        public readonly List<Object> HeldAssets = new List<Object>();

        public static OperationState Succeeded(object result, string name) =>
            new OperationState { Result = result, Status = AsyncOperationStatus.Succeeded, DebugName = name };

        public static OperationState Failed(Exception exception, string name)
        {
            Debug.LogError(exception.Message);
            return new OperationState { Status = AsyncOperationStatus.Failed, Exception = exception, DebugName = name };
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly OperationState State;

        internal AsyncOperationHandle(OperationState state) => State = state;

        /// <summary>
        /// Any handle with state reports done, as every state is created finished, whereas Unity's
        /// IsDone stays false while the operation runs.
        /// </summary>
        public bool IsDone => State != null;
        public AsyncOperationStatus Status => State?.Status ?? AsyncOperationStatus.None;
        public object Result => State?.Result;

        public bool IsValid() => State != null && !State.Released;

        public event Action<AsyncOperationHandle> Completed
        {
            // Handlers run at once and are never kept, so removing one does nothing, whereas Unity
            // stores handlers of unfinished operations and removal takes them off.
            add { if (State != null) value?.Invoke(this); }
            remove { }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly OperationState State;

        internal AsyncOperationHandle(OperationState state) => State = state;

        public bool IsDone => State != null;
        public AsyncOperationStatus Status => State?.Status ?? AsyncOperationStatus.None;
        public TObject Result => State?.Result is TObject result ? result : default;
        public Exception OperationException => State?.Exception;

        public bool IsValid() => State != null && !State.Released;

        public TObject WaitForCompletion() => Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (State != null) value?.Invoke(this); }
            remove { }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.State);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
