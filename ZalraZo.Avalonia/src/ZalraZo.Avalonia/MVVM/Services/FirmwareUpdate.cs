/*
 * Updates firmware on FPGA-based devices by building shell and PowerShell command strings and
 * running them through an SshClient on a host machine, which then reaches each device as root with
 * ssh and scp. The Linux path copies the three boot files to the device's boot partition, checks
 * each is non-empty, compares md5 sums with the local payload, and then schedules a detached
 * reboot. The Windows path does the copy and the size check in one PowerShell script, with no
 * checksum comparison. The two-device path stages both payloads in /tmp and verifies both before
 * writing either boot partition, then installs them, copies receiver .ini files and reboots both
 * devices. All paths share the FirmwareFiles list and the ssh option constants.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Holds no instance state, so one instance can serve any number of devices.
    /// </summary>
    internal sealed class FirmwareUpdate
    {
        /// <summary>
        /// Install target on each device. BuildWindowsTransferScript and
        /// InstallPayloadFromTempAsync repeat this path as a literal, so changing the constant
        /// alone does not move those commands.
        /// </summary>
        private const string BootPartition = "/run/media/mmcblk0p1";
        /// <summary>
        /// Directory on the receiver that receives the payload's .ini files.
        /// </summary>
        private const string BootPartitionSapi = "/media/tem/teminstrument/Sapi";
        private const string LinuxSshOptions = RemoteUpdateCommands.LinuxSshOptions;
        /// <summary>
        /// BatchMode makes ssh fail instead of asking for a password. accept-new records an unknown
        /// host key on first contact but rejects a changed one. ConnectTimeout limits each
        /// connection attempt to 10 seconds.
        /// </summary>
        private const string WindowsSshOptions =
            "-o BatchMode=yes -o StrictHostKeyChecking=accept-new -o ConnectTimeout=10";

        /// <summary>
        /// Expects the command from BuildRequiredFilesCommand to print EXISTS when all three files
        /// are present under firmwarePayloadPath. The Linux and Windows validators differ only in
        /// the isLinux flag.
        /// </summary>
        public Task ValidateLinuxPayloadAsync(SshClient sshClient, string firmwarePayloadPath)
        {
            return EnsureRequiredFilesExistAsync(
                sshClient,
                firmwarePayloadPath,
                FirmwareFiles,
                isLinux: true,
                failureMessage: "One or more required firmware files are missing!");
        }

        public Task ValidateWindowsPayloadAsync(SshClient sshClient, string firmwarePayloadPath)
        {
            return EnsureRequiredFilesExistAsync(
                sshClient,
                firmwarePayloadPath,
                FirmwareFiles,
                isLinux: false,
                failureMessage: "One or more required firmware files are missing!");
        }

        public async Task ApplyLinuxFirmwareUpdateAsync(
            UpdateNodeRole nodeRole,
            SshClient sshClient,
            string firmwarePayloadPath,
            string fpgaHost,
            CancellationToken cancellationToken)
        {
            // This is the only cancellation check in this method; the reboot below passes
            // CancellationToken.None, so once the install starts the reboot is always requested.
            cancellationToken.ThrowIfCancellationRequested();

            await InstallLinuxFirmwareAsync(sshClient, firmwarePayloadPath, fpgaHost).ConfigureAwait(false);
            await RebootLinuxFirmwareTargetAsync(sshClient, fpgaHost, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task InstallLinuxFirmwareAsync(SshClient sshClient, string firmwarePayloadPath, string fpgaHost)
        {
            await TransferLinuxPayloadToDeviceAsync(
                sshClient,
                firmwarePayloadPath,
                fpgaHost,
                BootPartition,
                "FPGA device").ConfigureAwait(false);
        }

        /// <summary>
        /// Waits five seconds with a delay that cannot be cancelled, then sends the detached reboot
        /// script to fpgaHost.
        /// </summary>
        public async Task RebootLinuxFirmwareTargetAsync(SshClient sshClient, string fpgaHost, CancellationToken cancellationToken)
        {
            // Give the FPGA boot flow some time to settle before requesting a reboot.
            await Task.Delay(5000, CancellationToken.None).ConfigureAwait(false);
            await RebootLinuxTargetAsync(sshClient, fpgaHost).ConfigureAwait(false);
        }

        public async Task ApplyWindowsFirmwareUpdateAsync(
            UpdateNodeRole nodeRole,
            SshClient sshClient,
            string firmwarePayloadPath,
            string fpgaHost,
            CancellationToken cancellationToken)
        {
            // One script checks the remote directory, copies the files and verifies them; any step
            // that fails throws inside PowerShell.
            await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                sshClient,
                BuildWindowsTransferScript(firmwarePayloadPath, fpgaHost),
                "Transferring firmware to FPGA device").ConfigureAwait(false);

            // This is the only step that honours the token, so cancelling here leaves the new
            // files written but the device not rebooted.
            await Task.Delay(5000, cancellationToken).ConfigureAwait(false);

            await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                sshClient,
                BuildWindowsSshScript(fpgaHost, BuildRebootScript()),
                "Scheduling FPGA reboot").ConfigureAwait(false);
        }

        /// <summary>
        /// Each transfer also compares md5 sums of the /tmp copies with the local payload before
        /// the separate VERIFIED check below.
        /// </summary>
        public async Task ApplyEmbeddedReceiverFirmwareUpdateAsync(
            SshClient sshClient,
            string txFirmwarePayloadPath,
            string txHost,
            string rxFirmwarePayloadPath,
            string rxHost,
            CancellationToken cancellationToken)
        {
            // 1. Transfer payloads to staging directories on both devices.
            await TransferLinuxPayloadToDeviceAsync(
                sshClient, txFirmwarePayloadPath, txHost, "/tmp/", "transmitter").ConfigureAwait(false);

            await TransferLinuxPayloadToDeviceAsync(
                sshClient, rxFirmwarePayloadPath, rxHost, "/tmp/", "receiver").ConfigureAwait(false);

            // 2. Verify the staged payloads on both devices before writing boot media.
            await VerifyStagedPayloadAsync(sshClient, txHost, "transmitter").ConfigureAwait(false);
            await VerifyStagedPayloadAsync(sshClient, rxHost, "receiver").ConfigureAwait(false);
            // This is the only cancellation point. After it, installs, ini copies and reboots run
            // to completion regardless of the token.
            cancellationToken.ThrowIfCancellationRequested();

            // 3. Install into the boot partitions only once the staged payloads are complete.
            await InstallPayloadFromTempAsync(sshClient, txHost, "transmitter").ConfigureAwait(false);
            await InstallPayloadFromTempAsync(sshClient, rxHost, "receiver").ConfigureAwait(false);

            // 4. Transfer ini files from the receiver payload to the Sapi partition on the receiver.
            await TransferReceiverIniFilesAsync(sshClient, rxFirmwarePayloadPath, rxHost).ConfigureAwait(false);

            // 5. Give both newly installed boot environments time to synchronise.
            await Task.Delay(3000, CancellationToken.None).ConfigureAwait(false);

            // 6. Reboot both devices; each boots its own new firmware from its own boot partition.
            await RebootLinuxTargetAsync(sshClient, txHost).ConfigureAwait(false);
            await RebootLinuxTargetAsync(sshClient, rxHost).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs four labelled commands in order: the destination exists and is writable, scp of the
        /// three files, a non-empty check followed by sync, and an md5 comparison.
        /// </summary>
        private static async Task TransferLinuxPayloadToDeviceAsync(
            SshClient sshClient,
            string firmwarePayloadPath,
            string targetHost,
            string targetPath,
            string targetLabel)
        {
            await RemoteUpdateCommands.ExecuteAsync(
                sshClient,
                BuildLinuxSshCommand(targetHost, $"test -d {RemoteUpdateCommands.QuoteLinux(targetPath)} && test -w {RemoteUpdateCommands.QuoteLinux(targetPath)}"),
                $"Checking {targetLabel} destination {targetPath}").ConfigureAwait(false);

            await RemoteUpdateCommands.ExecuteAsync(
                sshClient,
                BuildLinuxTransferCommand(firmwarePayloadPath, targetHost, targetPath),
                $"Transferring firmware to {targetLabel}").ConfigureAwait(false);

            await RemoteUpdateCommands.ExecuteAsync(
                sshClient,
                BuildLinuxSshCommand(targetHost, BuildFirmwareVerificationScript(targetPath)),
                $"Verifying firmware on {targetLabel}").ConfigureAwait(false);

            await RemoteUpdateCommands.ExecuteAsync(
                sshClient,
                BuildFirmwareChecksumCommand(firmwarePayloadPath, targetHost, targetPath),
                $"Comparing firmware checksums on {targetLabel}").ConfigureAwait(false);
        }

        /// <summary>
        /// Example: payloadPath "/data/fw/", host "rx", targetPath "/tmp/" gives scp, the options,
        /// then QuoteLinux of "/data/fw/image.ub", "/data/fw/BOOT.BIN", "/data/fw/boot.scr" and of
        /// "root@rx:/tmp/". Trimming before re-adding the slash leaves exactly one slash.
        /// </summary>
        internal static string BuildLinuxTransferCommand(string payloadPath, string host, string targetPath)
        {
            var payloadRoot = payloadPath.TrimEnd('/');
            var quotedFiles = string.Join(" ", new[] { "image.ub", "BOOT.BIN", "boot.scr" }
                .Select(file => RemoteUpdateCommands.QuoteLinux($"{payloadRoot}/{file}")));

            return $"scp {LinuxSshOptions} {quotedFiles} " +
                   $"{RemoteUpdateCommands.QuoteLinux($"root@{host}:{targetPath.TrimEnd('/')}/")}";
        }

        internal static string BuildLinuxSshCommand(string host, string script)
        {
            // The whole script is quoted as one argument, so &&, pipes and redirections are
            // interpreted by the device's shell and not the local one.
            return $"ssh {LinuxSshOptions} {RemoteUpdateCommands.QuoteLinux($"root@{host}")} {RemoteUpdateCommands.QuoteLinux(script)}";
        }

        internal static string BuildWindowsSshScript(string host, string script)
        {
            // Native executables do not stop a PowerShell script when they fail, so the
            // $LASTEXITCODE check turns a non-zero exit into a thrown error. The trailing "; "
            // lets these fragments be concatenated.
            return $"& ssh.exe {WindowsSshOptions} {RemoteUpdateCommands.QuotePowerShell($"root@{host}")} {RemoteUpdateCommands.QuotePowerShell(script)}; " +
                   "if ($LASTEXITCODE -ne 0) { throw ('Firmware SSH command failed with exit code ' + $LASTEXITCODE) }; ";
        }

        internal static string BuildWindowsTransferScript(string payloadPath, string host)
        {
            // Set-Location makes the payload directory current, so scp can name the files
            // relatively without quoting a Windows path for each file.
            return BuildWindowsSshScript(host, "test -d /run/media/mmcblk0p1 && test -w /run/media/mmcblk0p1") +
                   $"Set-Location -LiteralPath {RemoteUpdateCommands.QuoteWindowsPath(payloadPath)}; " +
                   $"& scp.exe {WindowsSshOptions} './image.ub' './BOOT.BIN' './boot.scr' {RemoteUpdateCommands.QuotePowerShell($"root@{host}:/run/media/mmcblk0p1/")}; " +
                   "if ($LASTEXITCODE -ne 0) { throw ('Firmware copy failed with exit code ' + $LASTEXITCODE) }; " +
                   BuildWindowsSshScript(host, BuildFirmwareVerificationScript(BootPartition));
        }

        private static string BuildFirmwareVerificationScript(string directory)
        {
            // For "/tmp/" this yields test -s on /tmp/image.ub, /tmp/BOOT.BIN and /tmp/boot.scr
            // joined by &&, then sync. test -s fails on a missing or empty file, the chain stops
            // at the first failure, and sync flushes the writes only if all three pass.
            return string.Join(
                " && ",
                FirmwareFiles.Select(file => $"test -s {RemoteUpdateCommands.QuoteLinux($"{directory.TrimEnd('/')}/{file}")}")) +
                " && sync";
        }

        internal static string BuildFirmwareChecksumCommand(string payloadPath, string host, string targetPath)
        {
            var payloadRoot = payloadPath.TrimEnd('/');
            var remoteRoot = targetPath.TrimEnd('/');
            // md5sum runs locally on the SshClient host and remotely through a nested ssh. Each
            // side prints one hash per line in FirmwareFiles order, and the two outputs are
            // compared as whole strings. A missing file on one side produces a shorter output, so
            // the comparison fails.
            var localChecksums = string.Join(
                "; ",
                FirmwareFiles.Select(file => $"md5sum {RemoteUpdateCommands.QuoteLinux($"{payloadRoot}/{file}")} | cut -d' ' -f1"));
            var remoteChecksums = string.Join(
                "; ",
                FirmwareFiles.Select(file => $"md5sum {RemoteUpdateCommands.QuoteLinux($"{remoteRoot}/{file}")} | cut -d' ' -f1"));

            return RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"local_sums=$({{ {localChecksums}; }}); " +
                $"remote_sums=$(ssh {LinuxSshOptions} {RemoteUpdateCommands.QuoteLinux($"root@{host}")} {RemoteUpdateCommands.QuoteLinux("{ " + remoteChecksums + "; }")}); " +
                "if [ \"$local_sums\" != \"$remote_sums\" ]; then echo 'Firmware on the device does not match the staged payload.' >&2; exit 1; fi; " +
                "echo VERIFIED");
        }

        private static string BuildRebootScript()
        {
            // Synchronise disks first, then schedule the reboot in a detached subshell so
            // that the SSH session can close cleanly and the update thread can finish
            // without a race condition against the remote restart.
            return "sync && (nohup sh -c 'sleep 2; reboot' >/dev/null 2>&1 < /dev/null &)";
        }

        /// <summary>
        /// If any test -s fails, the &amp;&amp; chain never reaches echo, so the output is not
        /// VERIFIED and nothing is installed on either device.
        /// </summary>
        private static async Task VerifyStagedPayloadAsync(SshClient sshClient, string host, string label)
        {
            var verificationCommand = BuildLinuxSshCommand(host, BuildFirmwareVerificationScript("/tmp") + " && echo VERIFIED");
            var result = await ExecuteCommandAsync(sshClient, verificationCommand).ConfigureAwait(false);
            if (!result.Trim().Equals("VERIFIED", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"File verification failed on the {label}. Files may be corrupted or incomplete. Nothing has been written to either boot partition.");
            }
        }

        private static async Task InstallPayloadFromTempAsync(SshClient sshClient, string host, string label)
        {
            // Copies the staged files from /tmp into the boot partition, then reruns the non-empty
            // check and sync on the partition.
            var installCommand = BuildLinuxSshCommand(
                host,
                "test -d /run/media/mmcblk0p1 && cp /tmp/image.ub /tmp/BOOT.BIN /tmp/boot.scr /run/media/mmcblk0p1/ && " +
                BuildFirmwareVerificationScript(BootPartition));

            await RemoteUpdateCommands.ExecuteAsync(
                sshClient,
                installCommand,
                $"Installing firmware on the {label}").ConfigureAwait(false);
        }

        private static async Task TransferReceiverIniFilesAsync(SshClient sshClient, string rxFirmwarePayloadPath, string rxHost)
        {
            var sourceDir = rxFirmwarePayloadPath.TrimEnd('/');
            // find runs on the host where the payload lives and searches subdirectories too. Every
            // match lands flat in the Sapi directory, so two .ini files with the same name in
            // different subdirectories end up as a single file.
            var findCmd = $"find {RemoteUpdateCommands.QuoteLinux(sourceDir)} -type f -name '*.ini'";
            var output = await ExecuteCommandAsync(sshClient, findCmd).ConfigureAwait(false);
            // A payload with no .ini files skips this step without error.
            if (string.IsNullOrWhiteSpace(output))
            {
                return;
            }

            // Splitting on both \n and \r with RemoveEmptyEntries also handles CRLF output.
            foreach (var localFile in output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var scpCmd = $"scp {LinuxSshOptions} {RemoteUpdateCommands.QuoteLinux(localFile)} {RemoteUpdateCommands.QuoteLinux($"root@{rxHost}:{BootPartitionSapi}/")}";
                await ExecuteCommandAsync(sshClient, scpCmd).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Unlike the labelled steps, the reboot runs with a null label through
        /// ExecuteCommandAsync.
        /// </summary>
        private static async Task RebootLinuxTargetAsync(SshClient sshClient, string host)
        {
            var command = BuildLinuxSshCommand(host, BuildRebootScript());
            await ExecuteCommandAsync(sshClient, command).ConfigureAwait(false);
        }

        private static async Task EnsureRequiredFilesExistAsync(
            SshClient sshClient,
            string fullPath,
            IReadOnlyCollection<string> requiredFiles,
            bool isLinux,
            string failureMessage)
        {
            var command = RemoteUpdateCommands.BuildRequiredFilesCommand(fullPath, requiredFiles, isLinux);
            var result = await ExecuteCommandAsync(sshClient, command).ConfigureAwait(false);
            // The comparison is ordinal and case-sensitive after trimming, whereas
            // VerifyStagedPayloadAsync accepts VERIFIED in any case.
            if (!result.Trim().Equals("EXISTS", StringComparison.Ordinal))
            {
                throw new FileNotFoundException(failureMessage);
            }
        }

        /// <summary>
        /// Passes a null label and returns the command's output for the caller to inspect.
        /// </summary>
        private static async Task<string> ExecuteCommandAsync(SshClient sshClient, string command)
        {
            return await RemoteUpdateCommands.ExecuteAsync(sshClient, command, null).ConfigureAwait(false);
        }

        /// <summary>
        /// This order sets the order of the size checks and of the checksum lines compared in
        /// BuildFirmwareChecksumCommand. BuildLinuxTransferCommand, BuildWindowsTransferScript and
        /// InstallPayloadFromTempAsync repeat these names as literals.
        /// </summary>
        private static readonly string[] FirmwareFiles = { "image.ub", "BOOT.BIN", "boot.scr" };
    }
}
