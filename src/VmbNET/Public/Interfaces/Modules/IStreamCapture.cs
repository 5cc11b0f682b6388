/*
 * A prepared capture that waits for frames with a timeout and can be torn down.
 */
using System;

namespace VmbNET;

public interface IStreamCapture : IDisposable
{
    public IFrame WaitForFrame(TimeSpan timeout);

    public void TearDown();
}
