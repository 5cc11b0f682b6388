/*
 * Maps a native handle to the IInterface object that represents it.
 */
using System;

namespace VmbNET.Internal;

internal interface IInterfaceByHandleProvider
{
    public IInterface GetInterface(IntPtr handle);
}
