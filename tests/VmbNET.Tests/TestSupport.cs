using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Xunit;

// VmbSystem is a process-wide singleton: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VmbNET.Tests;

/// <summary>
/// The cable of the stand-in camera system: unplugs and replugs a camera or an interface.
/// </summary>
internal static class StubCable
{
    /// <summary>
    /// Entry VmbStubSetPlugged of the VmbC library; the bool is marshalled as one byte instead of
    /// the default 4-byte BOOL.
    /// </summary>
    [DllImport("VmbC", EntryPoint = "VmbStubSetPlugged")]
    public static extern VmbErrorCode SetPlugged(string moduleId, [MarshalAs(UnmanagedType.I1)] bool plugged);
}

/// <summary>
/// Keeps the messages logged to it.
/// </summary>
internal class ListLogger : ILogger
{
    public List<string> Messages { get; } = new();

    public System.IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception? exception, System.Func<TState, System.Exception?, string> formatter)
    {
        // List<T> does not synchronise itself, so concurrent Log calls are serialised here.
        lock (Messages)
        {
            Messages.Add(formatter(state, exception));
        }
    }
}

/// <summary>
/// The image the stand-in camera computes for buffer pixel (x, y) of frame <c>id</c> (no offsets, ReverseX off).
/// </summary>
internal static class StubPattern
{
    /// <summary>
    /// The sum wraps to a byte: x 200, y 40, id 0 gives 280, stored as 24.
    /// </summary>
    public static byte Mono8(int x, int y, ulong id) => (byte)(x + 2 * y + (int)id);

    public static (byte R, byte G, byte B) Rgb8(int x, int y, ulong id) => ((byte)(x + (int)id), (byte)(y + (int)id), (byte)(x + y));

    public static byte BayerRG8(int x, int y, ulong id)
    {
        var (r, g, b) = Rgb8(x, y, id);
        // RG layout: even row and column are red, odd row and column blue, the rest green.
        return (x % 2, y % 2) switch { (0, 0) => r, (1, 1) => b, _ => g };
    }

    /// <summary>
    /// The bytes of a frame's image.
    /// </summary>
    public static byte[] Data(IFrame frame, int bytesPerPixel)
    {
        // Rows are taken as tightly packed: 320 * 480 * 2 = 307200 bytes for Mono16.
        var data = new byte[frame.Width * frame.Height * bytesPerPixel];
        Marshal.Copy(frame.ImageData, data, 0, data.Length);
        return data;
    }
}
