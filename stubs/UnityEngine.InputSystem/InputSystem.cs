// Stand-in for the Input System's InputSystem.onAnyButtonPress and its Call extension: listeners are kept and told
// of each pressed control; the stand-in devices are never pressed, so none is told.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static IObservable<InputControl> onAnyButtonPress { get; } = new ButtonPresses();

        sealed class ButtonPresses : IObservable<InputControl>
        {
            readonly List<IObserver<InputControl>> _observers = new List<IObserver<InputControl>>();

            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                _observers.Add(observer);
                return new Subscription(() => _observers.Remove(observer));
            }
        }

        sealed class Subscription : IDisposable
        {
            Action _dispose;

            public Subscription(Action dispose) => _dispose = dispose;

            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) =>
            source.Subscribe(new CallObserver<TValue>(action));

        sealed class CallObserver<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> _action;

            public CallObserver(Action<TValue> action) => _action = action;

            public void OnNext(TValue value) => _action(value);

            public void OnCompleted()
            {
            }

            public void OnError(Exception error) => Debug.LogException(error);
        }
    }
}
