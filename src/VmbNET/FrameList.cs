/*
 * Holds a list of frames and applies Dispose or Release to each; only ReleaseAllFramesAndClear
 * also empties the list, so after Dispose the indexer and Count still see the same frames.
 */
using System.Collections;
using System.Collections.Generic;

namespace VmbNET;

internal class FrameList : IFrameList
{
    private readonly List<IFrame> _frameList;

    public FrameList(List<IFrame> frameList) => _frameList = frameList;

    /// <inheritdoc/>
    public IFrame this[int index] => _frameList[index];

    /// <inheritdoc/>
    public int Count => _frameList.Count;

    /// <inheritdoc/>
    public void Dispose() => _frameList.ForEach(frame => frame.Dispose());

    /// <inheritdoc/>
    public void ReleaseAllFramesAndClear()
    {
        _frameList.ForEach(frame => frame.Release());
        _frameList.Clear();
    }

    /// <inheritdoc/>
    public IEnumerator<IFrame> GetEnumerator() => _frameList.GetEnumerator();

    /// <inheritdoc/>
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
