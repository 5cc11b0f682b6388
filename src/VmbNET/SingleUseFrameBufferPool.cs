using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using static VmbNET.IFrameBufferPool;

namespace VmbNET {

  /// <summary>
  /// A user defined frame buffer pool.
  /// </summary>
  public class SingleUseFrameBufferPool : IFrameBufferPool {

    /// <summary>
    /// Buffer pool for frames.
    /// </summary>
    private readonly List<Lazy<nint>> _buffers;

    /// <summary>
    /// The size allocated for each buffer.
    /// </summary>
    private readonly uint _bufferSize;

    /// <summary>
    /// The alignment for each buffer allocated.
    /// </summary>
    private readonly uint _bufferAlignment;

    /// <summary>
    /// Optional logger instance to use, null is no logging.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// Allocates a buffer of a single frame's size.
    /// </summary>
    /// <returns>
    /// An address pointing to the frame buffer allocated.
    /// </returns>
    private unsafe nint AllocateBuffer() {
      // NativeMemory.AlignedAlloc requires the alignment to be a power of two and throws if it
      // isn't, or if the allocation fails.
      var buffer = (nint)NativeMemory.AlignedAlloc(_bufferSize, _bufferAlignment);
      _logger?.LogDebug($"Allocated frame buffer. Address: {buffer}, size: {_bufferSize}");
      return buffer;
    }

    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    /// <param name="bufferCount">
    /// The maximum number of frame buffers that can ever be create and stored
    ///   in the buffer pool of this instance as a single batch.
    /// </param>
    /// <param name="bufferSize">
    /// The maximum size of each frame buffer that can be allocated from this
    ///   instance.
    /// </param>
    /// <param name="bufferAlignment">
    /// The alignment of each frame buffer allocated from this instance.
    /// </param>
    /// <param name="logger">
    /// Optional logger instance to use, null is no logging.
    /// </param>
    public SingleUseFrameBufferPool(uint bufferCount, uint bufferSize, uint bufferAlignment, ILogger? logger) {
      _bufferSize = bufferSize;
      _bufferAlignment = bufferAlignment;
      var buffers = new List<Lazy<nint>>();
      // Each slot is a Lazy, so native memory is allocated on the first index access and not here.
      // A count above int.MaxValue turns negative on the cast and makes Enumerable.Range throw.
      buffers.AddRange(Enumerable.Range(0, (int)bufferCount).Select((_) => {
        return new Lazy<nint>(AllocateBuffer);
      }));
      _buffers = buffers;
      // Assigning the logger after the Lazies is fine, because AllocateBuffer runs only when a
      // slot is first read.
      _logger = logger;
    }

    /// <summary>
    /// Gets a tuple with the address of a frame's buffer allocated along with
    ///   the size of that frame buffer.
    /// </summary>
    /// <param name="index">
    /// The index in the buffers pool as a frame buffer one wishes to get.
    /// </param>
    /// <exception cref="ArgumentException">
    /// The specified index is out of bounds.
    /// </exception>
    public (nint Pointer, uint Size) this[int index] {
      get {
        // Reading an index allocates that buffer if needed. An index out of range throws
        // ArgumentOutOfRangeException from the list.
        return (_buffers[index].Value, _bufferSize);
      }
    }

    /// <summary>
    /// The size of the buffer pool.
    /// </summary>
    public int Count {
      get {
        return _buffers.Count;
      }
    }

    /// <summary>
    /// Disposes this pool.
    /// </summary>
    /// <remarks>
    /// Frees the frame buffers allocated so far; the garbage collector does
    ///   not reclaim them. A later use of the pool allocates them anew.
    /// </remarks>
    public unsafe void Dispose() {
      // Only buffers already allocated are freed. Each freed slot gets a fresh Lazy, so a second
      // Dispose frees nothing twice and later use allocates again.
      for (int i = 0; i < _buffers.Count; i++) {
        if (_buffers[i].IsValueCreated) {
          NativeMemory.AlignedFree((void*)_buffers[i].Value);
          _buffers[i] = new Lazy<nint>(AllocateBuffer);
        }
      }
    }

    /// <summary>
    /// Gets the enumerator type to be used for enumerating this instance's
    ///   interface implementation.
    /// </summary>
    public IEnumerator<(nint Pointer, uint Size)> GetEnumerator() {
      return new FrameBufferPoolEnumerator(this);
    }

    /// <summary>
    /// Gets the enumerator type to be used for enumerating this instance's
    /// interface implementation.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
  }
}
