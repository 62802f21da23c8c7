/*
 * Runs one command over an existing SSH.NET SshClient and returns its output, error text and exit
 * status. The caller's timeout is set on the command, and cancellation asks the running command to
 * stop. The blocking Execute call runs on the thread pool so callers can await it.
 */
using Renci.SshNet;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services
{
    internal readonly record struct RemoteCommandResult(
        string Output,
        string Error,
        int? ExitStatus);

    internal sealed class SshRemoteShell : IRemoteShell
    {
        private readonly SshClient _sshClient;

        internal SshRemoteShell(SshClient sshClient)
        {
            _sshClient = sshClient ?? throw new ArgumentNullException(nameof(sshClient));
        }

        public async Task<RemoteCommandResult> RunAsync(
            string command,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            using var sshCommand = _sshClient.CreateCommand(command);
            sshCommand.CommandTimeout = timeout;

            // Declared after sshCommand, so it is disposed first; a cancellation that arrives late
            // cannot reach a command that has already been disposed.
            using var registration = cancellationToken.Register(() =>
            {
                try
                {
                    sshCommand.CancelAsync(forceKill: false, millisecondsTimeout: 500);
                }
                catch
                {
                    // The command timeout keeps the caller responsive.
                }
            });

            // The token given to Task.Run only stops a start that has not happened yet; once
            // Execute is running, only the registered CancelAsync callback or the timeout can end
            // it.
            var output = await Task.Run(() => sshCommand.Execute(), cancellationToken).ConfigureAwait(false);
            // ExitStatus stays nullable, and a null Error becomes an empty string.
            return new RemoteCommandResult(output, sshCommand.Error ?? string.Empty, sshCommand.ExitStatus);
        }
    }
}
