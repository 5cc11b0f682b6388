using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <inheritdoc cref="ICommandFeature"/>
internal class CommandFeature : Feature, ICommandFeature
{
    public CommandFeature(IVmbCAdapter vmbCAdapter, ILogger logger)
        : base(vmbCAdapter, logger) { }

    /// <inheritdoc/>
    public void Run() => _vmbCAdapter.FeatureCommandRun(Handle, Name);

    /// <summary>
    /// Runs the command; the task completes when the command is done, or fails with a
    /// <see cref="VmbTimeoutException"/> after <paramref name="timeout"/>.
    /// </summary>
    public Task Run(TimeSpan timeout)
    {
        Run();
        return Utilities.TaskedRun(() => IsDone, timeout, _logger);
    }

    /// <inheritdoc/>
    public bool IsDone => _vmbCAdapter.FeatureCommandIsDone(Handle, Name);
}
