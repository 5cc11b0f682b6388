/*
 * A disposable read-only list of frames that can release every frame and empty itself.
 */
using System;
using System.Collections.Generic;

namespace VmbNET;

public interface IFrameList : IReadOnlyList<IFrame>, IDisposable
{
    public void ReleaseAllFramesAndClear();

}
