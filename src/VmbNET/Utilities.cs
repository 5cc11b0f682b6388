using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VmbNET;

internal static class Utilities
{
    /// <summary>
    /// Returns a task that completes when <paramref name="isDone"/> turns true, polling it,
    /// or fails with a <see cref="VmbTimeoutException"/> once <paramref name="timeout"/> has passed.
    /// </summary>
    public static Task TaskedRun(Func<bool> isDone, TimeSpan timeout, ILogger? logger) => Task.Run(async () =>
    {
        var stopwatch = Stopwatch.StartNew();
        while (!isDone())
        {
            if (stopwatch.Elapsed > timeout)
            {
                throw new VmbTimeoutException(logger, $"Command was not done within {timeout}.", VmbErrorCode.Timeout);
            }
            await Task.Delay(1);
        }
    });
}
