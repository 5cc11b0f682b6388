/*
 * A handle to a running acquisition that can be stopped or disposed.
 */
using System;

namespace VmbNET
{
    public interface IAcquisition : IDisposable
    {
        public void Stop();
    }
}
