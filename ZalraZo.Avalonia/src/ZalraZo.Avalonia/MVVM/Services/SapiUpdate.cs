using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Pushes a built SAPI payload directory into place on a target node: stops the services that
    /// hold it open, copies the payload while they are stopped, then starts them again.
    /// </summary>
    /// <remarks>
    /// The two operating systems cannot be treated alike. On Linux the services are systemd
    /// units, so "does the service exist" is a meaningful question and an answer of no is
    /// allowed. On Windows SAPI is installed either as the <c>SAPI</c> service or as the
    /// <c>RunSapi</c> scheduled task, and the inversion component is a scheduled task, or a
    /// service of its own, or nothing at all. So on Windows the discovery is required to find a
    /// launcher for SAPI, and everything it finds is stopped before one file is copied and
    /// started again after.
    /// </remarks>
    internal sealed class SapiUpdate
    {
        /// <summary>
        /// How SAPI and the inversion component are set up on a Windows instrument, read from the
        /// live instrument rather than assumed.
        /// </summary>
        /// <param name="InversionWasRunning">
        /// True when a LupusInversion process was running at the time of the survey. Only then is
        /// its restart checked after the update.
        /// </param>
        /// <param name="Launchers">
        /// The launcher lines the survey reported, one <c>NAME=value</c> each, for the SAPI service
        /// or RunSapi task and for any service or task that runs the inversion component.
        /// </param>
        internal sealed record WindowsSapiSurvey(bool InversionWasRunning, IReadOnlyList<string> Launchers);

        /// <summary>
        /// Collects the inversion launchers into $inversionTasks and $inversionServices. The root
        /// RunSapi task and the SAPI service are excluded by name first, so SAPI's own launchers
        /// are never counted as inversion launchers, even when their actions mention
        /// LupusInversion.exe. A task counts when it is named Inversion or when any of its actions
        /// runs LupusInversion.exe or passes it as an argument. A service counts by its name or by
        /// its image path. The @(...) wrappers keep each result an array, so .Count is 0 when
        /// nothing matches.
        /// </summary>
        private const string WindowsInversionDiscovery =
            @"$allTasks = @(Get-ScheduledTask); " +
            @"$inversionTasks = @($allTasks | Where-Object { !($_.TaskPath -eq '\' -and $_.TaskName -eq 'RunSapi') -and ($_.TaskName -eq 'Inversion' -or @($_.Actions | Where-Object { $_.Execute -like '*LupusInversion.exe*' -or $_.Arguments -like '*LupusInversion.exe*' }).Count -gt 0) }); " +
            @"$inversionServices = @(Get-CimInstance -ClassName Win32_Service | Where-Object { $_.Name -ne 'SAPI' -and ($_.Name -in @('Inversion', 'LupusInversion') -or $_.PathName -like '*LupusInversion.exe*') }); ";

        /// <summary>
        /// Reads $allTasks from the inversion discovery, so it cannot run on its own. Only a
        /// RunSapi task at the root path '\' counts as SAPI's task. Either that task or the SAPI
        /// service is enough.
        /// </summary>
        private const string WindowsSapiDiscovery =
            @"$sapiService = Get-Service | Where-Object { $_.Name -eq 'SAPI' }; " +
            @"$sapiTasks = @($allTasks | Where-Object { $_.TaskPath -eq '\' -and $_.TaskName -eq 'RunSapi' }); " +
            @"if (!$sapiService -and $sapiTasks.Count -eq 0) { throw 'No SAPI service or RunSapi scheduled task is installed.' }; ";

        /// <summary>
        /// WindowsInversionDiscovery has to come first because it defines $allTasks, which the SAPI
        /// discovery filters for RunSapi. The combined text throws when it finds no SAPI launcher.
        /// Every survey, stop and start script starts with it, so on an instrument without SAPI
        /// each of them fails before it stops or starts anything.
        /// </summary>
        private const string WindowsDiscovery =
            WindowsInversionDiscovery +
            WindowsSapiDiscovery;

        /// <summary>
        /// How long to wait between stopping SAPI and writing its files.
        /// </summary>
        internal TimeSpan WindowsSettleDelay { get; set; } = TimeSpan.FromSeconds(5);

        private readonly string _linuxSapiDirectory;
        private readonly string _windowsSapiDirectory;

        /// <summary>
        /// Creates a SAPI updater for the standard Linux and Windows SAPI installation paths.
        /// </summary>
        /// <param name="linuxSapiDirectory">Linux installation directory that contains Sapi and related executables.</param>
        /// <param name="windowsSapiDirectory">Windows installation directory that contains Sapi.exe.</param>
        /// <exception cref="System.ArgumentNullException">A required installation directory is null.</exception>
        public SapiUpdate(string linuxSapiDirectory, string windowsSapiDirectory)
        {
            // Only null is rejected here. An empty or absent directory is caught later by the
            // remote directory checks.
            _linuxSapiDirectory = linuxSapiDirectory ?? throw new ArgumentNullException(nameof(linuxSapiDirectory));
            _windowsSapiDirectory = windowsSapiDirectory ?? throw new ArgumentNullException(nameof(windowsSapiDirectory));
        }

        /// <summary>
        /// Validates that a locally prepared Linux SAPI payload contains every required file.
        /// </summary>
        /// <param name="sshClient">Connected SSH client used to inspect the local payload directory.</param>
        /// <param name="sapiPayloadPath">Local payload directory prepared by the update package.</param>
        /// <returns>A task that completes when the payload passes validation.</returns>
        /// <exception cref="FileNotFoundException">A required payload file is missing.</exception>
        public Task ValidateLinuxPayloadAsync(SshClient sshClient, string sapiPayloadPath)
            => EnsureRequiredFilesExistAsync(
                sshClient,
                sapiPayloadPath,
                new[] { "Sapi" },
                isLinux: true,
                failureMessage: "The required Sapi binary is missing! Update not completed.");

        /// <summary>
        /// Validates that a locally prepared Windows SAPI payload contains the required binaries.
        /// </summary>
        /// <param name="sshClient">Connected SSH client that owns the package extraction directory.</param>
        /// <param name="sapiPayloadPath">Local payload directory prepared by the update package.</param>
        /// <returns>A task that completes when the payload passes validation.</returns>
        /// <exception cref="Renci.SshNet.Common.SshCommandException">An SSH validation command fails.</exception>
        public Task ValidateWindowsPayloadAsync(SshClient sshClient, string sapiPayloadPath)
        {
            string payload = RemoteUpdateCommands.QuoteWindowsPath(sapiPayloadPath);
            return RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                sshClient,
                $"$payload = {payload}; foreach ($name in @('Sapi.exe', 'LupusInversion.exe')) " +
                "{ if (!(Test-Path -LiteralPath (Join-Path $payload $name) -PathType Leaf)) " +
                "{ throw ('Required update file is missing: ' + (Join-Path $payload $name)) } }",
                "Checking Windows SAPI update files");
        }
        /// <summary>
        /// Stops the Linux SAPI-related services, replaces remote files, reapplies persistent
        /// settings, and starts the services again.
        /// </summary>
        /// <param name="nodeRole">Role of the target node; compute nodes are skipped by higher-level rollout code.</param>
        /// <param name="sshClient">Connected SSH client used for remote service and file operations.</param>
        /// <param name="sapiPayloadPath">Local payload directory copied to the remote SAPI directory.</param>
        /// <param name="cancellationToken">Token that stops the operation without cancelling ordered finish steps.</param>
        /// <returns>A task that completes when the remote update finishes.</returns>
        /// <exception cref="OperationCanceledException">The token is cancelled before remote replacement begins.</exception>
        /// <exception cref="Renci.SshNet.Common.SshCommandException">A remote command fails.</exception>
        public Task ApplyLinuxSapiUpdateAsync(
            UpdateNodeRole nodeRole,
            SshClient sshClient,
            string sapiPayloadPath,
            CancellationToken cancellationToken)
            => ApplyLinuxSapiUpdateAsync(
                nodeRole,
                new SshRemoteShell(sshClient),
                sapiPayloadPath,
                cancellationToken);

        /// <summary>
        /// Stops the Linux SAPI-related services, replaces remote files, reapplies persistent
        /// settings, and starts the services again.
        /// </summary>
        /// <param name="nodeRole">Role of the target node; compute nodes are skipped by higher-level rollout code.</param>
        /// <param name="shell">Remote command boundary used for service and file operations.</param>
        /// <param name="sapiPayloadPath">Local payload directory copied to the remote SAPI directory.</param>
        /// <param name="cancellationToken">Token that stops the operation without cancelling ordered finish steps.</param>
        /// <returns>A task that completes when the remote update finishes.</returns>
        /// <exception cref="OperationCanceledException">The token is cancelled before remote replacement begins.</exception>
        public async Task ApplyLinuxSapiUpdateAsync(
            UpdateNodeRole nodeRole,
            IRemoteShell shell,
            string sapiPayloadPath,
            CancellationToken cancellationToken)
        {
            // For example, "\opt\sapi\" becomes "/opt/sapi", so appending "/Sapi" gives exactly
            // one separator.
            string sapiDir = NormalizeLinuxPath(_linuxSapiDirectory).TrimEnd('/');

            // A cancellation here leaves the instrument untouched.
            cancellationToken.ThrowIfCancellationRequested();

            // A missing installation directory makes this test fail before anything is stopped.
            await ExecuteCommandAsync(shell, $"test -d {RemoteUpdateCommands.QuoteLinux(sapiDir)}", cancellationToken);

            // Changes only the payload directory. The installation directory and the services are
            // untouched, which is why its errors can say nothing has been changed.
            await SelectAndVerifyPayloadArchitectureAsync(shell, sapiPayloadPath, cancellationToken);

            // Probed while everything still runs. An absent unit is neither stopped nor restarted.
            bool hasNodejs = await ServiceExistsAsync(shell, "nodejs", cancellationToken);
            bool hasInversion = await ServiceExistsAsync(shell, "inversion", cancellationToken);
            // Checked after the architecture selection, so it sees the LupusInversion chosen for
            // this instrument under its plain name. For example, "/tmp/p/" gives
            // "/tmp/p/LupusInversion".
            string inversionPath = sapiPayloadPath.TrimEnd('/') + "/LupusInversion";
            bool payloadIncludesInversion = await FileExistsAsync(shell, inversionPath, cancellationToken);

            // Check the Fortran runtime now, while nothing is stopped.
            if (payloadIncludesInversion)
                await EnsureFortranRuntimeAsync(shell, inversionPath, cancellationToken);

            // Last point at which the token is honoured. Past here it is not consulted again.
            cancellationToken.ThrowIfCancellationRequested();

            // Records each service in the order it was stopped, so the failure path restarts
            // exactly what this method took down. From the first stop onward every command gets
            // CancellationToken.None, so a cancellation cannot break off the stop, copy and start
            // sequence partway.
            var stopped = new List<string>();
            try
            {
                await ExecuteCommandAsync(shell, "systemctl stop sapi", CancellationToken.None);
                stopped.Add("sapi");

                if (hasNodejs)
                {
                    await ExecuteCommandAsync(shell, "systemctl stop nodejs", CancellationToken.None);
                    stopped.Add("nodejs");
                }

                if (hasInversion)
                {
                    await ExecuteCommandAsync(shell, "systemctl stop inversion", CancellationToken.None);
                    stopped.Add("inversion");
                }

                // Rewrites every line starting with User= to User=root, and only when the unit
                // file exists under /etc/systemd/system. The services are down at this point, and
                // the daemon-reload below makes systemd read the edited files before the starts.
                await ExecuteCommandAsync(shell,
                    "if [ -f /etc/systemd/system/sapi.service ]; then sed -i 's/^User=.*/User=root/' /etc/systemd/system/sapi.service; fi",
                    CancellationToken.None);

                if (hasNodejs)
                    await ExecuteCommandAsync(shell,
                        "if [ -f /etc/systemd/system/nodejs.service ]; then sed -i 's/^User=.*/User=root/' /etc/systemd/system/nodejs.service; fi",
                        CancellationToken.None);

                await ExecuteCommandAsync(shell, "systemctl daemon-reload", CancellationToken.None);
                // Fixed one-second pause that does not observe the token.
                await Task.Delay(TimeSpan.FromSeconds(1));

                // The "/." suffix copies the payload's contents, hidden entries included, into the
                // installation directory, and files the payload lacks stay. The script's last step
                // is a byte comparison of Sapi between payload and installation.
                await ExecuteCommandAsync(shell, BuildLinuxCopyCommand(sapiPayloadPath, sapiDir),
                    CancellationToken.None);

                // Sets the execute bit whatever mode the copy produced.
                await ExecuteCommandAsync(shell, $"chmod +x {RemoteUpdateCommands.QuoteLinux(sapiDir + "/Sapi")}",
                    CancellationToken.None);

                // The inversion component is only set up when it is present in the SAPI directory.
                bool installedInversion = await FileExistsAsync(shell, sapiDir + "/LupusInversion", CancellationToken.None);
                // Looks in the installation directory rather than the payload. A LupusInversion
                // already there from an earlier install is therefore set up and started too, even
                // when this payload has none.
                if (installedInversion)
                {
                    if (!hasInversion)
                    {
                        // A system without an inversion unit gets one, so the installed
                        // component is started and kept running.
                        await ExecuteCommandAsync(shell, BuildLinuxInversionServiceCommand(sapiDir),
                            CancellationToken.None);
                        await ExecuteCommandAsync(shell, "systemctl daemon-reload", CancellationToken.None);
                        await ExecuteCommandAsync(shell, "systemctl enable inversion", CancellationToken.None);
                        // The new unit is added to stopped once it is enabled. A failure before
                        // its start below then starts it through the failure path.
                        stopped.Add("inversion");
                    }

                    await ExecuteCommandAsync(shell, $"chmod +x {RemoteUpdateCommands.QuoteLinux(sapiDir + "/LupusInversion")}",
                        CancellationToken.None);
                }

                // Starts nodejs, then inversion, then sapi. Each name leaves stopped only after
                // its own start succeeded, so the failure path retries only services that are
                // still down.
                if (hasNodejs)
                {
                    await ExecuteCommandAsync(shell, "systemctl start nodejs", CancellationToken.None);
                    stopped.Remove("nodejs");
                }

                // Keyed on the installed file rather than hasInversion, so a unit created above is
                // started as well.
                if (installedInversion)
                {
                    await ExecuteCommandAsync(shell, "systemctl start inversion", CancellationToken.None);
                    stopped.Remove("inversion");
                }

                await ExecuteCommandAsync(shell, "systemctl start sapi", CancellationToken.None);
                stopped.Remove("sapi");
            }
            catch
            {
                // Start again whatever was stopped before reporting the failure.
                await TryRestartServicesAsync(shell, stopped);
                // Rethrows the original exception after the restart attempts.
                throw;
            }
        }

        /// <summary>
        /// Puts the payload binaries built for the instrument's architecture in place and checks
        /// that each prepared binary really matches it, before anything is stopped.
        /// </summary>
        /// <param name="shell">Remote boundary used for the architecture checks.</param>
        /// <param name="sapiPayloadPath">Remote payload directory holding the candidate binaries.</param>
        /// <param name="cancellationToken">Token checked with every command.</param>
        /// <returns>A task that completes when every architecture-sensitive binary is prepared.</returns>
        /// <exception cref="InvalidOperationException">The instrument or the package cannot be matched.</exception>
        internal static async Task SelectAndVerifyPayloadArchitectureAsync(
            IRemoteShell shell,
            string sapiPayloadPath,
            CancellationToken cancellationToken)
        {
            string detected = await ExecuteCommandAsync(shell,
                LinuxArchitectureCheck.BuildDetectArchitectureCommand(), cancellationToken);
            // Any architecture other than x86-64 or ARM64 parses as Unknown and is refused before
            // the payload is touched.
            LinuxArchitecture target = LinuxArchitectureCheck.ParseUnameArchitecture(detected);
            if (target == LinuxArchitecture.Unknown)
            {
                throw new InvalidOperationException(
                    "The instrument reports an architecture this update does not support: '" + detected.Trim() + "'." +
                    Environment.NewLine + Environment.NewLine +
                    "Only x86-64 and ARM64 instruments can be updated. Nothing has been changed and SAPI is still running.");
            }

            string payloadRoot = sapiPayloadPath.TrimEnd('/');
            // Processed in array order. Sapi comes first, so a package without a usable Sapi is
            // refused before LupusInversion is looked at.
            foreach ((string baseName, bool required) in ArchitectureSensitiveBinaries)
            {
                IReadOnlyList<PayloadBinaryCandidate> candidates = LinuxArchitectureCheck.ParseCandidates(
                    await ExecuteCommandAsync(shell,
                        LinuxArchitectureCheck.BuildListArchitectureCandidatesCommand(payloadRoot, baseName),
                        cancellationToken));

                // No candidate at all is fatal for Sapi. For the optional LupusInversion it only
                // skips that binary's checks.
                if (candidates.Count == 0)
                {
                    if (required)
                    {
                        throw new InvalidOperationException(
                            "The update package does not contain a " + baseName + " binary." +
                            Environment.NewLine + Environment.NewLine +
                            "Nothing has been changed and SAPI is still running.");
                    }
                    continue;
                }

                // When candidates exist but none matches the instrument, the error lists what the
                // package does contain.
                List<PayloadBinaryCandidate> matching = candidates
                    .Where(candidate => candidate.Architecture == target)
                    .ToList();
                if (matching.Count == 0)
                {
                    throw new InvalidOperationException(
                        "The update package does not contain a usable " + baseName + " binary for this instrument." +
                        Environment.NewLine + Environment.NewLine +
                        "The instrument is " + LinuxArchitectureCheck.Describe(target) +
                        ". The package contains: " + LinuxArchitectureCheck.DescribeCandidates(candidates) + "." +
                        Environment.NewLine + Environment.NewLine +
                        "Use a package built for " + LinuxArchitectureCheck.Describe(target) +
                        " instruments. Nothing has been changed and SAPI is still running.");
                }

                // A candidate that already carries the plain name is preferred.
                PayloadBinaryCandidate chosen = matching.FirstOrDefault(
                    candidate => string.Equals(candidate.FileName, baseName, StringComparison.Ordinal)) ?? matching[0];

                // Puts the chosen file in place under the plain base name inside the payload
                // directory. That is the name the copy, chmod and unit refer to.
                await ExecuteCommandAsync(shell,
                    LinuxArchitectureCheck.BuildInstallChosenBinaryCommand(payloadRoot, baseName, chosen.FileName),
                    cancellationToken);

                // Reads the ELF identity of the file now under the plain name. The installed file
                // itself is checked, whatever the candidate listing said about it.
                string identity = await ExecuteCommandAsync(shell,
                    LinuxArchitectureCheck.BuildReadElfIdentityCommand(payloadRoot + "/" + baseName),
                    cancellationToken);
                if (LinuxArchitectureCheck.ParseElfArchitecture(identity) != target)
                {
                    throw new InvalidOperationException(
                        "The " + baseName + " binary prepared for installation is " +
                        LinuxArchitectureCheck.DescribeElfIdentity(identity) +
                        ", but the instrument is " + LinuxArchitectureCheck.Describe(target) + "." +
                        Environment.NewLine + Environment.NewLine +
                        "Nothing has been changed and SAPI is still running.");
                }
            }
        }

        /// <summary>
        /// Makes sure gfortran is on the instrument when the payload's inversion component needs it,
        /// installing it when the instrument can reach the internet.
        /// </summary>
        /// <param name="shell">Remote boundary used for the checks and the installation.</param>
        /// <param name="inversionPath">Remote path of the payload's inversion component.</param>
        /// <param name="cancellationToken">Token checked with every command.</param>
        /// <returns>A task that completes when the runtime is available.</returns>
        /// <exception cref="InvalidOperationException">gfortran is needed and cannot be installed.</exception>
        private static async Task EnsureFortranRuntimeAsync(
            IRemoteShell shell,
            string inversionPath,
            CancellationToken cancellationToken)
        {
            string linkage = await ExecuteCommandAsync(shell,
                LinuxArchitectureCheck.BuildRequiresFortranRuntimeCommand(inversionPath), cancellationToken);
            // gfortran matters only when the linkage check reports the Fortran runtime. Otherwise
            // nothing is checked or installed.
            if (!LinuxArchitectureCheck.RequiresFortranRuntime(linkage))
                return;

            // Any non-blank output counts as gfortran being installed.
            string installed = await ExecuteCommandAsync(shell,
                "if command -v gfortran >/dev/null 2>&1; then echo EXISTS; fi", cancellationToken);
            if (!string.IsNullOrWhiteSpace(installed))
                return;

            // Reachability is tested before apt-get, so an offline instrument gets its own message
            // instead of an install failure.
            if (!await IsInternetReachableAsync(shell, cancellationToken))
            {
                throw new InvalidOperationException(
                    "No internet connection on the instrument." +
                    Environment.NewLine + Environment.NewLine +
                    "This update package contains a Fortran build of the inversion component, which needs gfortran, and gfortran is not installed on this instrument. Installing it requires internet access." +
                    Environment.NewLine + Environment.NewLine +
                    "Connect the instrument to a network with internet access and run the update again, ask for gfortran to be installed on the instrument first, or use a package built with the C++ inversion component, which needs neither." +
                    Environment.NewLine + Environment.NewLine +
                    "Nothing has been changed on the instrument and SAPI is still running.");
            }

            try
            {
                // DEBIAN_FRONTEND=noninteractive and -y keep apt-get from waiting on a prompt over
                // SSH. This runs before any service is stopped, and the token still applies to it.
                await ExecuteCommandAsync(shell,
                    "DEBIAN_FRONTEND=noninteractive apt-get install gfortran -y", cancellationToken);
            }
            catch (Exception ex)
            {
                // Any failure of the install lands here with the original as inner exception,
                // including an OperationCanceledException from the token.
                throw new InvalidOperationException(
                    "gfortran could not be installed on the instrument." +
                    Environment.NewLine + Environment.NewLine +
                    "The instrument has a network connection, so this is most likely a package source problem. Install gfortran on the instrument manually, then run the update again." +
                    Environment.NewLine + Environment.NewLine +
                    "Nothing has been changed on the instrument and SAPI is still running." +
                    Environment.NewLine + "Reported: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Reports whether the instrument can reach the internet.
        /// </summary>
        /// <param name="shell">Remote boundary used for the check.</param>
        /// <param name="cancellationToken">Token checked with the command.</param>
        /// <returns>True when the check reports the instrument online; false otherwise or when the check fails.</returns>
        internal static async Task<bool> IsInternetReachableAsync(IRemoteShell shell, CancellationToken cancellationToken)
        {
            try
            {
                // The check script tries curl, then wget, each limited to 8 seconds against
                // deb.debian.org. It then tries one ping with a 3-second wait to each of two
                // public addresses. Only the exact trimmed output ONLINE counts.
                return (await ExecuteCommandAsync(shell, BuildInternetCheckCommand(), cancellationToken))
                    .Trim()
                    .Equals("ONLINE", StringComparison.Ordinal);
            }
            catch
            {
                // A check that throws is treated as offline.
                return false;
            }
        }

        /// <summary>
        /// Builds the shell command that prints ONLINE or OFFLINE, trying curl, then wget, then ping.
        /// </summary>
        /// <returns>A single SSH command string.</returns>
        internal static string BuildInternetCheckCommand()
            => RemoteUpdateCommands.BuildLinuxScriptCommand(
                "if command -v curl >/dev/null 2>&1 && curl -sS --max-time 8 -o /dev/null http://deb.debian.org/ 2>/dev/null; then echo ONLINE; " +
                "elif command -v wget >/dev/null 2>&1 && wget -q --timeout=8 --tries=1 --spider http://deb.debian.org/ 2>/dev/null; then echo ONLINE; " +
                "elif ping -c 1 -W 3 1.1.1.1 >/dev/null 2>&1 || ping -c 1 -W 3 8.8.8.8 >/dev/null 2>&1; then echo ONLINE; " +
                "else echo OFFLINE; fi");

        /// <summary>
        /// Starts the given Linux services again, in reverse order, ignoring failures.
        /// </summary>
        /// <param name="shell">Remote boundary used for service control.</param>
        /// <param name="services">Services that were stopped and not yet started again.</param>
        /// <returns>A task that completes once every start has been attempted.</returns>
        private static async Task TryRestartServicesAsync(IRemoteShell shell, IEnumerable<string> services)
        {
            // Reversed, so with sapi, nodejs and inversion stopped in that order the restarts run
            // inversion, nodejs, sapi. Every start is attempted even when an earlier one fails.
            foreach (string service in services.Reverse())
            {
                try
                {
                    await ExecuteCommandAsync(shell, $"systemctl start {service}", CancellationToken.None);
                }
                catch (Exception)
                {
                    // Best effort: the failure that brought us here is the one to report, not
                    // the one hit while trying to restore the services.
                }
            }
        }

        /// <summary>
        /// Stops the Windows SAPI service and replaces its installation directory from the prepared payload.
        /// </summary>
        /// <param name="nodeRole">Role of the target node; compute nodes are skipped by higher-level rollout code.</param>
        /// <param name="sshClient">Connected SSH client used for remote service and file operations.</param>
        /// <param name="sapiPayloadPath">Local or package-extracted payload directory copied onto the remote host.</param>
        /// <param name="cancellationToken">Token that stops the operation without cancelling ordered finish steps.</param>
        /// <returns>A task that completes when the SAPI payload has been copied and the service has been started again.</returns>
        /// <exception cref="OperationCanceledException">The token is cancelled before the service is stopped.</exception>
        /// <exception cref="Renci.SshNet.Common.SshCommandException">A remote PowerShell command fails.</exception>
        public Task ApplyWindowsSapiUpdateAsync(
            UpdateNodeRole nodeRole,
            SshClient sshClient,
            string sapiPayloadPath,
            CancellationToken cancellationToken)
            => ApplyWindowsSapiUpdateAsync(
                nodeRole,
                new SshRemoteShell(sshClient),
                sapiPayloadPath,
                cancellationToken);

        /// <summary>
        /// Stops the Windows SAPI service and replaces its installation directory from the prepared payload.
        /// </summary>
        /// <param name="nodeRole">Role of the target node; compute nodes are skipped by higher-level rollout code.</param>
        /// <param name="shell">Remote command boundary used for service discovery and file operations.</param>
        /// <param name="sapiPayloadPath">Local or package-extracted payload directory copied onto the remote host.</param>
        /// <param name="cancellationToken">Token that stops the operation without cancelling ordered finish steps.</param>
        /// <returns>A task that completes when the SAPI payload has been copied and the service has been started again.</returns>
        /// <exception cref="OperationCanceledException">The token is cancelled before the service is stopped.</exception>
        public async Task ApplyWindowsSapiUpdateAsync(
            UpdateNodeRole nodeRole,
            IRemoteShell shell,
            string sapiPayloadPath,
            CancellationToken cancellationToken)
        {
            // A cancellation here, or at the check after the survey, leaves the instrument
            // untouched. From the stop onward the token is not consulted.
            cancellationToken.ThrowIfCancellationRequested();

            // Tested before the survey, so a wrong configured path fails with nothing stopped.
            await RemoteUpdateCommands.ExecuteWindowsScriptAsync(shell,
                $"if (!(Test-Path -LiteralPath {RemoteUpdateCommands.QuoteWindowsPath(_windowsSapiDirectory)} -PathType Container)) {{ throw 'The configured SAPI installation directory does not exist.' }}",
                $"Checking SAPI installation directory {RemoteUpdateCommands.NormalizeWindowsPath(_windowsSapiDirectory)}");

            // Record how SAPI is actually set up before changing anything, rather than assuming
            // it. The inversion component's restart is only checked when it was running.
            WindowsSapiSurvey survey = await SurveyWindowsSapiAsync(shell);

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The stop script first halts SAPI's tasks and service, then the inversion tasks
                // and services. After that it runs up to 15 one-second rounds that force-kill any
                // Sapi or LupusInversion process still present. It then throws, naming each
                // survivor once. Because that throw lands in this try, SAPI is started again.
                await StopWindowsSapiAsync(shell);

                // The service having stopped is not the same as its image having been released.
                await Task.Delay(WindowsSettleDelay);

                // Overlays each top-level payload entry onto the installation directory and
                // deletes nothing there. It then compares SHA-256 hashes of Sapi.exe and
                // LupusInversion.exe between source and destination. A mismatch throws into the
                // catch below.
                await RemoteUpdateCommands.ExecuteWindowsScriptAsync(shell,
                    BuildWindowsCopyScript(sapiPayloadPath, _windowsSapiDirectory),
                    $"Installing SAPI into {RemoteUpdateCommands.NormalizeWindowsPath(_windowsSapiDirectory)}");
            }
            catch
            {
                // Start SAPI again before reporting the failure.
                await TryStartWindowsSapiAsync(shell);
                // Rethrows the original failure. The start attempt before it swallows its own
                // errors.
                throw;
            }

            // Outside the try, so a failing start here propagates without a second attempt. The
            // start script starts inversion services and tasks that are not disabled before SAPI.
            // It then waits up to 10 one-second rounds for a Sapi process and throws if none
            // appears.
            await StartWindowsSapiAsync(shell);

            // Runs only after SAPI is confirmed running. Its failure messages therefore say the
            // update is installed and SAPI is running.
            if (survey.InversionWasRunning)
                await CheckWindowsInversionRestartedAsync(shell);
        }

        /// <summary>
        /// Builds the shell command that copies the validated Linux payload into SAPI.
        /// </summary>
        /// <param name="payloadPath">Remote payload directory to copy from.</param>
        /// <param name="installPath">Remote SAPI installation directory.</param>
        /// <returns>A single SSH command string that copies files and verifies the Sapi executable.</returns>
        internal static string BuildLinuxCopyCommand(string payloadPath, string installPath)
            => RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"if ! test -d {RemoteUpdateCommands.QuoteLinux(installPath)}; then echo 'SAPI installation directory does not exist.' >&2; exit 1; fi; " +
                $"cp -r -- {RemoteUpdateCommands.QuoteLinux(payloadPath.TrimEnd('/') + "/.")} {RemoteUpdateCommands.QuoteLinux(installPath + "/")}; " +
                $"cmp -- {RemoteUpdateCommands.QuoteLinux(payloadPath.TrimEnd('/') + "/Sapi")} {RemoteUpdateCommands.QuoteLinux(installPath.TrimEnd('/') + "/Sapi")}");

        /// <summary>
        /// Builds the systemd unit that runs the inversion component, for systems that have the
        /// executable but no service to start it.
        /// </summary>
        /// <param name="directory">Remote SAPI installation directory holding LupusInversion.</param>
        /// <returns>A single SSH command string that writes the unit file.</returns>
        internal static string BuildLinuxInversionServiceCommand(string directory)
        {
            // Escapes the path for a double-quoted ExecStart. Backslashes go first, so the ones
            // added in front of quotes are not doubled again. Quotes are next, and % is doubled
            // last because systemd reads % as a specifier prefix. For example,
            // /opt/s%1/LupusInversion becomes /opt/s%%1/LupusInversion.
            string path = (directory.TrimEnd('/') + "/LupusInversion")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("%", "%%");

            // The unit runs the component as root with -ipc and restarts it only on failure. It is
            // stopped with SIGKILL across its whole control group, with 5 seconds allowed.
            string unit =
                "[Unit]\n" +
                "Description=Inversion Service\n" +
                "After=network.target\n" +
                "\n" +
                "[Service]\n" +
                "Type=simple\n" +
                "User=root\n" +
                "ExecStart=\"" + path + "\" -ipc\n" +
                "Restart=on-failure\n" +
                "KillMode=control-group\n" +
                "KillSignal=SIGKILL\n" +
                "TimeoutStopSec=5s\n" +
                "\n" +
                "[Install]\n" +
                "WantedBy=multi-user.target\n";
            // printf %s writes the unit as literal text, so its backslashes and % reach the file
            // unchanged. The > replaces any existing inversion.service.
            return "printf %s " + RemoteUpdateCommands.QuoteLinux(unit) + " > /etc/systemd/system/inversion.service";
        }

        /// <summary>
        /// Reports whether a Linux service is known to systemd, running or not.
        /// </summary>
        /// <param name="shell">Remote boundary for the systemctl query.</param>
        /// <param name="service">Service name without the .service suffix.</param>
        /// <param name="cancellationToken">Token checked before the query.</param>
        /// <returns>True when the unit exists; false when systemd has never heard of it.</returns>
        private static async Task<bool> ServiceExistsAsync(IRemoteShell shell, string service, CancellationToken cancellationToken)
        {
            // systemctl reports "not-found" for a unit it has no file for; any other state,
            // including "inactive" and "failed", means the unit exists and can be started.
            string state = await ExecuteCommandAsync(shell,
                $"systemctl show {RemoteUpdateCommands.QuoteLinux(service)} --property=LoadState --value",
                cancellationToken);
            // Any answer other than not-found counts as an existing unit, including empty output.
            return !state.Trim().Equals("not-found", StringComparison.Ordinal);
        }

        /// <summary>
        /// Surveys a Windows instrument and restarts SAPI, checking that the inversion component
        /// comes back when it was running.
        /// </summary>
        /// <param name="shell">Remote boundary used for the survey and the restart.</param>
        /// <param name="report">Progress messages for the running window, or null for none.</param>
        /// <returns>A task that completes when SAPI is running again.</returns>
        internal static async Task RestartWindowsSapiAsync(IRemoteShell shell, Action<string, double>? report = null)
        {
            // The survey throws before any progress is reported when no SAPI launcher exists, so
            // nothing is stopped on such an instrument.
            WindowsSapiSurvey survey = await SurveyWindowsSapiAsync(shell);

            // Progress values are percentages: 20 at stop, 80 at start, 100 when done.
            report?.Invoke("Stopping SAPI...", 20);
            try
            {
                await StopWindowsSapiAsync(shell);
            }
            catch
            {
                // Stopping can fail partway: the first operation can succeed and a later one
                // throw. Put SAPI back before surfacing the error.
                await TryStartWindowsSapiAsync(shell);
                throw;
            }

            report?.Invoke("Starting SAPI...", 80);
            // Outside the try, as in the update, so a failed start propagates without a second
            // attempt.
            await StartWindowsSapiAsync(shell);

            // Only checks what was running: there is nothing to verify on an instrument the
            // survey found without a running inversion component.
            if (survey.InversionWasRunning)
                await CheckWindowsInversionRestartedAsync(shell);

            report?.Invoke("SAPI restarted.", 100);
        }

        /// <summary>
        /// Reads how SAPI and the inversion component are set up on the instrument right now.
        /// </summary>
        /// <param name="shell">Remote boundary used for the scripted survey.</param>
        /// <returns>The survey.</returns>
        internal static async Task<WindowsSapiSurvey> SurveyWindowsSapiAsync(IRemoteShell shell)
        {
            // The survey script prints INVERSION_RUNNING from whether a LupusInversion process
            // exists. It then prints one line for the SAPI service, each SAPI task, each inversion
            // service and each inversion task. Task lines join path and name, for example
            // SAPI_TASK=\RunSapi.
            string output = await RemoteUpdateCommands.ExecuteWindowsScriptAsync(
                shell, BuildWindowsSurveyScript(), "Checking how SAPI is set up");
            return ParseWindowsSurvey(output);
        }

        /// <summary>
        /// Stops everything that keeps the SAPI files open before they are replaced.
        /// </summary>
        /// <param name="shell">Remote boundary used to run the command.</param>
        /// <returns>A task that completes when nothing is still running.</returns>
        internal static Task StopWindowsSapiAsync(IRemoteShell shell) => RemoteUpdateCommands.ExecuteWindowsScriptAsync(
            shell, BuildWindowsStopScript(), "Stopping SAPI");

        /// <summary>
        /// Starts SAPI and any enabled inversion launchers.
        /// </summary>
        /// <param name="shell">Remote boundary used to run the command.</param>
        /// <returns>A task that completes when SAPI is running again.</returns>
        internal static Task StartWindowsSapiAsync(IRemoteShell shell) => RemoteUpdateCommands.ExecuteWindowsScriptAsync(
            shell, BuildWindowsStartScript(), "Starting SAPI");

        /// <summary>
        /// Confirms the inversion component came back, instead of starting it here.
        /// </summary>
        /// <param name="shell">Remote boundary used to run the check.</param>
        /// <returns>
        /// A task that completes when the inversion component is running, and throws when it is not.
        /// </returns>
        internal static Task CheckWindowsInversionRestartedAsync(IRemoteShell shell) => RemoteUpdateCommands.ExecuteWindowsScriptAsync(
            shell, BuildWindowsInversionCheckScript(), "Checking that the inversion component restarted");

        /// <summary>
        /// Starts SAPI, so a failed update never leaves the instrument down.
        /// </summary>
        /// <param name="shell">Remote boundary used to run the command.</param>
        /// <returns>A task that completes once the start has been attempted.</returns>
        private static async Task TryStartWindowsSapiAsync(IRemoteShell shell)
        {
            try
            {
                await StartWindowsSapiAsync(shell);
            }
            catch (Exception)
            {
                // Best effort, for the same reason TryRestartServicesAsync is.
            }
        }

        /// <summary>
        /// Reads the survey the survey script prints, one <c>NAME=value</c> per line.
        /// </summary>
        /// <param name="output">Raw command output; anything that is not part of the survey is ignored.</param>
        /// <returns>The parsed survey.</returns>
        internal static WindowsSapiSurvey ParseWindowsSurvey(string output)
        {
            bool inversionWasRunning = false;
            var launchers = new List<string>();

            // Null output parses as an empty survey. Splitting on '\n' and then trimming also
            // drops the '\r' of Windows line endings.
            foreach (string line in (output ?? string.Empty).Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("INVERSION_RUNNING=", StringComparison.Ordinal))
                {
                    // PowerShell prints the [bool] as True or False. Anything not ending in =True
                    // reads as not running, and a later INVERSION_RUNNING line overrides an
                    // earlier one.
                    inversionWasRunning = trimmed.EndsWith("=True", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // Every other line containing '=' is kept as a launcher line, whatever its name.
                // Lines without '=' are ignored.
                if (trimmed.Contains('='))
                    launchers.Add(trimmed);
            }

            return new WindowsSapiSurvey(inversionWasRunning, launchers);
        }

        /// <summary>
        /// Builds the PowerShell survey: what is really installed and what is running.
        /// </summary>
        /// <returns>A script that reports <c>NAME=value</c> lines and throws when SAPI cannot be found.</returns>
        internal static string BuildWindowsSurveyScript()
            => WindowsDiscovery +
               "'INVERSION_RUNNING=' + [bool](Get-Process -Name LupusInversion -ErrorAction SilentlyContinue); " +
               "if ($sapiService) { 'SAPI_SERVICE=' + $sapiService.Name }; " +
               "foreach ($task in $sapiTasks) { 'SAPI_TASK=' + $task.TaskPath + $task.TaskName }; " +
               "foreach ($service in $inversionServices) { 'INVERSION_SERVICE=' + $service.Name }; " +
               "foreach ($task in $inversionTasks) { 'INVERSION_TASK=' + $task.TaskPath + $task.TaskName }";

        /// <summary>
        /// Stops everything that can run either program and waits for both processes to go.
        /// </summary>
        /// <returns>A script that throws unless every SAPI and inversion process has actually gone.</returns>
        internal static string BuildWindowsStopScript()
            => WindowsDiscovery +
               "foreach ($task in $sapiTasks) { if ($task.State -in @('Running', 'Queued')) { $task | Stop-ScheduledTask } }; " +
               "if ($sapiService -and $sapiService.Status -ne 'Stopped') { $sapiService | Stop-Service -Force }; " +
               "foreach ($task in $inversionTasks) { if ($task.State -in @('Running', 'Queued')) { $task | Stop-ScheduledTask } }; " +
               "foreach ($service in $inversionServices) { if ($service.State -ne 'Stopped') { Stop-Service -Name $service.Name -Force } }; " +
               "for ($attempt = 0; $attempt -lt 15; $attempt++) { " +
               "$remaining = @(Get-Process -Name Sapi,LupusInversion -ErrorAction SilentlyContinue); " +
               "if ($remaining.Count -eq 0) { break }; $remaining | Stop-Process -Force -ErrorAction SilentlyContinue; Start-Sleep -Seconds 1 }; " +
               "$remaining = @(Get-Process -Name Sapi,LupusInversion -ErrorAction SilentlyContinue); " +
               "if ($remaining.Count -gt 0) { " +
               "throw ('Could not stop ' + ((@($remaining | ForEach-Object { $_.Name }) | Select-Object -Unique) -join ', ') + ', so its files cannot be replaced. Nothing has been copied.') }";

        /// <summary>
        /// Starts any enabled inversion launchers and then SAPI, and waits for SAPI to run.
        /// </summary>
        /// <returns>A script that throws instead of reporting a start it did not see.</returns>
        internal static string BuildWindowsStartScript()
            => WindowsDiscovery +
               "foreach ($service in $inversionServices) { if ($service.StartMode -ne 'Disabled' -and $service.State -ne 'Running') { Start-Service -Name $service.Name } }; " +
               "foreach ($task in $inversionTasks) { if ($task.State -notin @('Running', 'Disabled')) { $task | Start-ScheduledTask } }; " +
               "if ($sapiService) { $sapiService | Start-Service }; " +
               "foreach ($task in $sapiTasks) { if ($task.State -ne 'Running') { $task | Start-ScheduledTask } }; " +
               "for ($attempt = 0; $attempt -lt 10; $attempt++) { if (Get-Process -Name Sapi -ErrorAction SilentlyContinue) { return }; Start-Sleep -Seconds 1 }; " +
               "throw 'SAPI did not start after the update.'";

        /// <summary>
        /// Builds the check that the inversion component came back.
        /// </summary>
        /// <remarks>
        /// When the instrument has neither a service nor a scheduled task for the component a
        /// restart is not possible at all, and the error says so.
        /// </remarks>
        /// <returns>A script that returns once the process is seen and throws once it is not.</returns>
        internal static string BuildWindowsInversionCheckScript()
            => "for ($attempt = 0; $attempt -lt 15; $attempt++) { " +
               "if (Get-Process -Name LupusInversion -ErrorAction SilentlyContinue) { return }; Start-Sleep -Seconds 1 }; " +
               WindowsInversionDiscovery +
               "if ($inversionServices.Count + $inversionTasks.Count -eq 0) { " +
               "throw 'LupusInversion was running before the update, but it is not set up as a service or scheduled task, so it could not be started again. The update is installed and SAPI is running. Start LupusInversion by hand.' }; " +
               "throw 'LupusInversion was running before the update and has not started again. The update is installed and SAPI is running. Check the Inversion service or scheduled task on the instrument.'";

        /// <summary>
        /// Builds the Windows start or stop script.
        /// </summary>
        /// <param name="start">True to start; false to produce the stop script.</param>
        /// <returns>The script described above.</returns>
        internal static string BuildWindowsServiceScript(bool start)
            => start ? BuildWindowsStartScript() : BuildWindowsStopScript();

        /// <summary>
        /// Builds the PowerShell command that overlays Windows SAPI files without deleting the target directory.
        /// </summary>
        /// <param name="payloadPath">Local payload directory to copy onto the remote host.</param>
        /// <param name="installPath">Remote SAPI installation directory.</param>
        /// <returns>A single SSH command string that copies files and verifies both executables.</returns>
        internal static string BuildWindowsCopyScript(string payloadPath, string installPath)
            => $"$source = {RemoteUpdateCommands.QuoteWindowsPath(payloadPath)}; " +
               $"$destination = {RemoteUpdateCommands.QuoteWindowsPath(installPath)}; " +
               "if (!(Test-Path -LiteralPath $destination -PathType Container)) { throw 'SAPI installation directory does not exist.' }; " +
               "Get-ChildItem -LiteralPath $source -Force | ForEach-Object { Copy-Item -LiteralPath $_.FullName -Destination $destination -Recurse -Force -ErrorAction Stop }; " +
               "foreach ($name in @('Sapi.exe', 'LupusInversion.exe')) { $expected = (Get-FileHash -LiteralPath (Join-Path $source $name) -Algorithm SHA256).Hash; $actual = (Get-FileHash -LiteralPath (Join-Path $destination $name) -Algorithm SHA256).Hash; if ($expected -ne $actual) { throw ('Installed file verification failed: ' + $name) } }";

        private static async Task EnsureRequiredFilesExistAsync(
            SshClient sshClient,
            string fullPath,
            IReadOnlyCollection<string> requiredFiles,
            bool isLinux,
            string failureMessage)
        {
            string command = RemoteUpdateCommands.BuildRequiredFilesCommand(fullPath, requiredFiles, isLinux);
            string exists = await ExecuteCommandAsync(sshClient, command);

            // Only the exact output EXISTS passes, ignoring surrounding whitespace. Empty or any
            // other output throws with the caller's message.
            if (!exists.Trim().Equals("EXISTS", StringComparison.Ordinal))
            {
                throw new FileNotFoundException(failureMessage);
            }
        }

        private static async Task<bool> FileExistsAsync(
            IRemoteShell shell,
            string path,
            CancellationToken cancellationToken)
        {
            // Backslashes become slashes and a trailing slash is dropped. test -f succeeds only
            // for a regular file, so a directory reads as missing.
            string normalized = NormalizeLinuxPath(path).TrimEnd('/');
            string command = "if test -f " + RemoteUpdateCommands.QuoteLinux(normalized) +
                "; then echo EXISTS; else echo MISSING; fi";
            return (await ExecuteCommandAsync(shell, command, cancellationToken))
                .Trim()
                .Equals("EXISTS", StringComparison.Ordinal);
        }

        /// <summary>
        /// The files in a Linux update package whose build depends on the instrument's
        /// architecture, in the order they have to be put in place.
        /// </summary>
        /// <remarks>
        /// The boolean marks whether the package must contain the file: a missing core is
        /// refused, while a missing inversion component is passed over.
        /// </remarks>
        private static readonly (string BaseName, bool Required)[] ArchitectureSensitiveBinaries =
        {
            ("Sapi", true),
            ("LupusInversion", false)
        };

        private static async Task<string> ExecuteCommandAsync(SshClient sshClient, string command)
        {
            return await RemoteUpdateCommands.ExecuteAsync(sshClient, command);
        }

        private static async Task<string> ExecuteCommandAsync(
            IRemoteShell shell,
            string command,
            CancellationToken cancellationToken)
        {
            return await RemoteUpdateCommands.ExecuteAsync(shell, command, cancellationToken: cancellationToken);
        }

        private static string NormalizeLinuxPath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
