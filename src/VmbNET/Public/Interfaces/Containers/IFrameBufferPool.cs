/*
 * A disposable read-only list of native buffers, each a pointer with its byte size, with a nested
 * enumerator that walks any such pool by index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VmbNET.Internal;

namespace VmbNET;

public interface IFrameBufferPool : IReadOnlyList<(nint Pointer, uint Size)>, IDisposable
{
    public class FrameBufferPoolEnumerator : IEnumerator<(nint Pointer, uint Size)>
    {
        /// <summary>
        /// Starts at -1 so that the first MoveNext lands on index 0.
        /// </summary>
        private int _currentIndex;
        private readonly IFrameBufferPool _bufferPool;

        public FrameBufferPoolEnumerator(IFrameBufferPool bufferPool)
        {
            _currentIndex = -1;
            _bufferPool = bufferPool;
        }

        public (nint Pointer, uint Size) Current => _bufferPool[_currentIndex];

        object IEnumerator.Current => Current;

        public void Dispose()
        {
        }

        /// <summary>
        /// Count is read on every call, so an empty pool returns false at once.
        /// </summary>
        public bool MoveNext() => ++_currentIndex < _bufferPool.Count;

        public void Reset() => _currentIndex = -1;
    }
}
