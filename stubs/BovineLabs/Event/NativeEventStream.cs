// Stand-in for BovineLabs.Event's NativeEventStream: a stream of events in foreach-index blocks, kept as managed lists; its writers append and its readers read in order.
using System;
using System.Collections.Generic;

namespace BovineLabs.Event.Containers
{
    public sealed class NativeEventStream : IDisposable
    {
        readonly List<List<object>> _blocks = new List<List<object>>();

        public bool IsCreated { get; private set; } = true;

        public int ForEachCount => _blocks.Count;

        List<object> Block(int index)
        {
            while (_blocks.Count <= index)
                _blocks.Add(new List<object>());
            return _blocks[index];
        }

        public int ComputeItemCount()
        {
            int count = 0;
            foreach (var block in _blocks)
                count += block.Count;
            return count;
        }

        public ThreadWriter AsThreadWriter() => new ThreadWriter(this);

        public Writer AsWriter() => new Writer(this);

        public Reader AsReader() => new Reader(this);

        /// <summary>
        /// The real stream frees native memory and rejects later use under safety checks; here the
        /// block list is only cleared, so writers and readers holding this stream go on without
        /// error.
        /// </summary>
        public void Dispose()
        {
            _blocks.Clear();
            IsCreated = false;
        }

        // Writes from any thread, into one block.
        public struct ThreadWriter
        {
            readonly NativeEventStream _stream;

            internal ThreadWriter(NativeEventStream stream) => _stream = stream;

            public void Write<T>(T value) where T : struct => _stream.Block(0).Add(value);
        }

        public struct Writer
        {
            readonly NativeEventStream _stream;
            int _index;

            internal Writer(NativeEventStream stream)
            {
                _stream = stream;
                _index = -1;
            }

            public void BeginForEachIndex(int foreachIndex) => _index = foreachIndex;

            public void EndForEachIndex() => _index = -1;

            public void Write<T>(T value) where T : struct
            {
                if (_index < 0)
                    throw new InvalidOperationException("Write outside BeginForEachIndex/EndForEachIndex");
                _stream.Block(_index).Add(value);
            }
        }

        public struct Reader
        {
            readonly NativeEventStream _stream;
            List<object> _block;
            int _next;

            internal Reader(NativeEventStream stream)
            {
                _stream = stream;
                _block = null;
                _next = 0;
            }

            public int ForEachCount => _stream.ForEachCount;

            public int RemainingItemCount => _block == null ? 0 : _block.Count - _next;

            public int BeginForEachIndex(int foreachIndex)
            {
                // A foreach index past the written blocks reads as empty here, whereas the real
                // stream's safety checks reject an out-of-range index.
                _block = foreachIndex < _stream._blocks.Count ? _stream._blocks[foreachIndex] : new List<object>();
                _next = 0;
                return _block.Count;
            }

            public void EndForEachIndex() => _block = null;

            public T Read<T>() where T : struct
            {
                if (RemainingItemCount <= 0)
                    throw new InvalidOperationException("No event left to read in this foreach index");
                return (T)_block[_next++];
            }

            public int ComputeItemCount() => _stream.ComputeItemCount();
        }
    }
}
