using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Runs shell commands on the connected instrument.
/// </summary>
internal interface IRemoteShell
{
    /// <summary>
    /// Timeout and token have no defaults, so callers must pass both.
    /// </summary>
    Task<RemoteCommandResult> RunAsync(string command, TimeSpan timeout, CancellationToken cancellationToken);
}
