/*
 * An opened stream that offers persistable features and frame capture, and can be closed.
 */
using System;

namespace VmbNET;

public interface IStream : IPersistableFeatureContainer, ICapturingModule, IDisposable
{
    public void Close();
}
