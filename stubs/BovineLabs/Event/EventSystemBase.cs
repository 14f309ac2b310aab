// Stand-in for BovineLabs.Event's EventSystemBase: the system that owns the game's event streams; events written before its update are readable from that update until its next one.
using System;
using System.Collections.Generic;
using BovineLabs.Event.Containers;
using Unity.Entities;
using Unity.Jobs;

namespace BovineLabs.Event.Systems
{
    [AlwaysUpdateSystem]
    public abstract partial class EventSystemBase : SystemBase
    {
        sealed class Streams
        {
            public List<NativeEventStream> Written = new List<NativeEventStream>();
            public List<NativeEventStream> Readable = new List<NativeEventStream>();
        }

        readonly Dictionary<Type, Streams> _streams = new Dictionary<Type, Streams>();

        Streams For<T>()
        {
            if (!_streams.TryGetValue(typeof(T), out var s))
                _streams[typeof(T)] = s = new Streams();
            return s;
        }

        // A new stream for events of type T, read after this system's next update.
        public NativeEventStream.ThreadWriter CreateEventWriter<T>() where T : struct
        {
            var stream = new NativeEventStream();
            For<T>().Written.Add(stream);
            return stream.AsThreadWriter();
        }

        // The streams of events of type T made readable by this system's last update.
        public JobHandle GetEventReaders<T>(JobHandle handle, out IReadOnlyList<NativeEventStream> readers) where T : struct
        {
            readers = For<T>().Readable;
            return handle;
        }

        // Jobs run at once here, so there is nothing to wait for.
        public void AddJobHandleForProducer<T>(JobHandle handle) where T : struct
        {
        }

        public void AddJobHandleForConsumer<T>(JobHandle handle) where T : struct
        {
        }

        protected override void OnUpdate()
        {
            foreach (var s in _streams.Values)
            {
                foreach (var old in s.Readable)
                    old.Dispose();
                s.Readable = s.Written;
                s.Written = new List<NativeEventStream>();
            }
        }

        protected override void OnDestroy()
        {
            foreach (var s in _streams.Values)
            {
                s.Readable.ForEach(r => r.Dispose());
                s.Written.ForEach(w => w.Dispose());
            }
            _streams.Clear();
        }
    }
}
