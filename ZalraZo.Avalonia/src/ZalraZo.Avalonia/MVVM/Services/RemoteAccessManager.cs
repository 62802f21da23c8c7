using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service for handling remote access operations with TEM instruments.
/// </summary>
public interface IRemoteAccessService : IService
{
    Task SetupRemoteAccessAsync();
    Task ShowRemoteIdAsync();
}

/// <summary>
/// Remote access to Windows instruments through RustDesk: installs it from an installer the user picks on
/// this computer and shows the instrument's RustDesk ID. Linux instruments use TeamViewer instead.
/// </summary>
public class RemoteAccessService : IRemoteAccessService
{
    /// <summary>
    /// Used both as the SFTP upload directory and in the cleanup script, whose second argument
    /// "/C:/TEMP" is its parent. Keep the two strings in the same form.
    /// </summary>
    private const string StagingDirectory = "/C:/TEMP/RustDeskSetup";

    private readonly IConnectionService _connectionService;
    private readonly IProgressService _progressService;
    private readonly IMessageService _messageService;
    private readonly IFileDialogService _fileDialogService;

    public RemoteAccessService(
        IConnectionService connectionService,
        IProgressService progressService,
        IMessageService messageService,
        IFileDialogService fileDialogService)
    {
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
        _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
        _messageService = messageService ?? throw new ArgumentNullException(nameof(messageService));
        _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
    }

    public string ServiceName => "Remote Access Service";

    public async Task SetupRemoteAccessAsync()
    {
        // Null means the user was already told why. A missing connection throws instead.
        var ssh = await RequireWindowsInstrumentAsync();
        if (ssh is null)
        {
            return;
        }

        var status = await ReadStatusAsync(ssh);
        if (status.Installed)
        {
            await ShowIdAsync(status, "RustDesk is already installed on the instrument.");
            return;
        }

        var selection = await _fileDialogService.OpenFileDialogAsync(
            "Select the RustDesk installer for the instrument",
            new[] { new FileTypeFilter("RustDesk installer", "*.exe", "*.msi") });
        // A cancelled picker gives no path, and the method returns without a message.
        var installer = selection.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(installer) || !File.Exists(installer))
        {
            return;
        }

        // The SFTP connection is checked separately from SSH, because the upload uses it.
        var sftp = _connectionService.SftpClient;
        if (sftp is not { IsConnected: true })
        {
            throw new InvalidOperationException("The instrument is not connected. Connect first.");
        }

        // The remote copy keeps the local file name. The install script picks msiexec or a direct
        // run from its extension.
        var remoteInstaller = $"{StagingDirectory}/{Path.GetFileName(installer)}";
        // The tuple type matches the four-element branch of the progress handler. The reports go
        // 0, 40, 90 and 100 percent over 3 steps.
        var installed = await _progressService.ShowProgressDialogAsync<(string, int, int, double)>(
            "Setting up remote access...",
            async (progress, cancellationToken) =>
            {
                progress.Report(("Copying the RustDesk installer to the instrument...", 0, 3, 0));
                // The SftpClient calls are synchronous. The token is checked only before Task.Run
                // starts them.
                await Task.Run(() =>
                {
                    if (!sftp.Exists(StagingDirectory))
                    {
                        sftp.CreateDirectory(StagingDirectory);
                    }

                    using var source = File.OpenRead(installer);
                    // canOverride replaces a copy left by an earlier attempt.
                    sftp.UploadFile(source, remoteInstaller, canOverride: true);
                }, cancellationToken);

                progress.Report(("Installing RustDesk on the instrument...", 1, 3, 40));
                await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                    ssh, RustDeskRemoteAccess.BuildInstallScript(remoteInstaller), "Installing RustDesk");

                progress.Report(("Removing the installer copy...", 2, 3, 90));
                await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                    ssh, RemoteUpdateCommands.BuildWindowsCleanupScript(StagingDirectory, "/C:/TEMP"), "Removing the RustDesk installer");

                progress.Report(("RustDesk installed.", 3, 3, 100));
            });

        // False covers a user cancel as well as a failed step.
        if (!installed)
        {
            await _messageService.ShowErrorAsync("RustDesk could not be installed on the instrument.", "Remote Access");
            return;
        }

        // The status is read again because the ID only exists once RustDesk is installed.
        await ShowIdAsync(await ReadStatusAsync(ssh), "RustDesk was installed on the instrument.");
    }

    public async Task ShowRemoteIdAsync()
    {
        var ssh = await RequireWindowsInstrumentAsync();
        if (ssh is null)
        {
            return;
        }

        var status = await ReadStatusAsync(ssh);
        if (!status.Installed)
        {
            await _messageService.ShowWarningAsync(
                "RustDesk is not installed on the instrument. Use \"Setup remote access\" first.",
                "Remote Access");
            return;
        }

        await ShowIdAsync(status, string.Empty);
    }

    /// <summary>The SSH client of a connected Windows instrument; null (after telling the user) otherwise.</summary>
    private async Task<SshClient?> RequireWindowsInstrumentAsync()
    {
        var ssh = _connectionService.SshClient;
        // Only the Linux case returns null. Not being connected throws.
        if (ssh is not { IsConnected: true })
        {
            throw new InvalidOperationException("The instrument is not connected. Connect first.");
        }

        if (_connectionService.IsLinuxOs)
        {
            await _messageService.ShowInformationAsync(
                "Remote access with RustDesk is for Windows instruments. Linux instruments use TeamViewer: use \"Get TeamViewer ID\".",
                "Remote Access");
            return null;
        }

        return ssh;
    }

    private static async Task<RustDeskStatus> ReadStatusAsync(SshClient ssh)
    {
        var output = await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
            ssh, RustDeskRemoteAccess.BuildStatusScript(), "Reading the RustDesk status");
        var values = RustDeskRemoteAccess.ParseKeyValues(output);
        return new RustDeskStatus(
            values.TryGetValue("INSTALLED", out var installed) && installed.Equals("True", StringComparison.OrdinalIgnoreCase),
            values.TryGetValue("ID", out var id) ? id : string.Empty,
            values.TryGetValue("SERVICE", out var service) ? service : string.Empty);
    }

    private Task ShowIdAsync(RustDeskStatus status, string heading)
    {
        var prefix = string.IsNullOrEmpty(heading) ? string.Empty : heading + Environment.NewLine + Environment.NewLine;
        // Right after installation the ID can still be empty, so a warning asks the user to retry.
        // SERVICE reads "missing" when there is no RustDesk service.
        if (string.IsNullOrWhiteSpace(status.Id))
        {
            return _messageService.ShowWarningAsync(
                prefix + "RustDesk reported no ID yet" +
                (string.IsNullOrWhiteSpace(status.Service) ? "." : $" (its service is {status.Service}).") +
                " Wait a moment and ask for the remote ID again.",
                "Remote Access");
        }

        return _messageService.ShowMessageWithCopyAsync(
            prefix + $"RustDesk ID of the instrument: {status.Id}",
            "Remote Access",
            compact: true,
            copyText: status.Id);
    }

    private sealed record RustDeskStatus(bool Installed, string Id, string Service);
}

/// <summary>
/// PowerShell scripts for RustDesk on a Windows instrument, and the parser for the <c>KEY=VALUE</c> lines
/// these and other instrument scripts print.
/// </summary>
internal static class RustDeskRemoteAccess
{
    /// <summary>
    /// Sets $exe to the first existing path, or $null. The trailing "; " lets this be placed before
    /// further statements.
    /// </summary>
    private const string FindExecutable =
        "$exe = @(\"$env:ProgramFiles\\RustDesk\\rustdesk.exe\", \"${env:ProgramFiles(x86)}\\RustDesk\\rustdesk.exe\") | " +
        "Where-Object { Test-Path -LiteralPath $_ } | Select-Object -First 1; ";

    /// <summary>Prints INSTALLED=, and when installed ID= and SERVICE=.</summary>
    internal static string BuildStatusScript() =>
        FindExecutable +
        "if (!$exe) { 'INSTALLED=False' } else { 'INSTALLED=True'; " +
        "$id = (& $exe --get-id | Out-String).Trim(); 'ID=' + $id; " +
        "$service = Get-Service -Name 'RustDesk' -ErrorAction SilentlyContinue; " +
        "'SERVICE=' + $(if ($service) { $service.Status } else { 'missing' }) }";

    /// <summary>Runs the installer silently and waits until rustdesk.exe is in place.</summary>
    internal static string BuildInstallScript(string remoteInstallerPath)
    {
        var installer = RemoteUpdateCommands.QuoteWindowsPath(remoteInstallerPath);
        return
            $"$installer = {installer}; " +
            "if ($installer.EndsWith('.msi', [StringComparison]::OrdinalIgnoreCase)) { " +
            "$process = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', ('\"' + $installer + '\"'), '/qn') -Wait -PassThru } " +
            "else { $process = Start-Process -FilePath $installer -ArgumentList '--silent-install' -Wait -PassThru }; " +
            "if ($process.ExitCode -ne 0) { throw ('The RustDesk installer ended with code ' + $process.ExitCode) }; " +
            "for ($i = 0; $i -lt 60; $i++) { " + FindExecutable + "if ($exe) { break }; Start-Sleep -Seconds 1 }; " +
            "if (!$exe) { throw 'RustDesk was not found after the installation.' }; " +
            "'INSTALLED=True'";
    }

    /// <summary>Reads <c>KEY=VALUE</c> lines; the last value of a key wins, other lines are ignored.</summary>
    internal static Dictionary<string, string> ParseKeyValues(string output)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trim removes the '\r' of CRLF output. Null output yields an empty dictionary.
        foreach (var rawLine in (output ?? string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            var separator = line.IndexOf('=');
            // Skips lines without '=' and lines starting with '='. The split is at the first '=',
            // so "A=b=c" gives key "A" and value "b=c".
            if (separator > 0)
            {
                values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        return values;
    }
}
