/*
 * Builds a multi-line text report about the connected instrument: its type and ID, MAC addresses,
 * Sapi and FPGA versions, the Node app version and the premium license expiry.
 * GetInstrumentInfoAsync drives the flow. It first collects local MAC addresses over SSH, by
 * parsing `ip -o link show` on Linux or `getmac` output on Windows. It then asks the connection
 * service to fetch API version info and reads the Node app version from a script file over SFTP.
 * For dual-Linux instruments it also relays `ip -o link show` through the connected instrument to
 * the receiver host and prints Tx and Rx sections separately. The MAC_id field is the only state
 * kept between calls, and most fetch failures become fallbacks such as an empty MAC list or
 * "Unknown" rather than aborting the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Service class to handle the retrieval of instrument-specific information.
    /// </summary>
    public class InstrumentInfoService : IInstrumentInfoService
    {
        /// <summary>
        /// Source of the SSH and SFTP clients, the connection and OS flags, the instrument type and
        /// every version and license value printed in the report.
        /// </summary>
        private readonly IConnectionService _connectionService;
        private readonly IProgressService _progressService;

        // MAC Address
        private Dictionary<string, string> MAC_id;

        public string ServiceName => "Instrument Info Service";

        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentInfoService"/> class.
        /// </summary>
        /// <param name="connectionService">Connection service instance.</param>
        /// <param name="progressService">Progress reporting service instance.</param>
        public InstrumentInfoService(IConnectionService connectionService, IProgressService progressService)
        {
            _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            _progressService = progressService ?? throw new ArgumentNullException(nameof(progressService));
            MAC_id = new Dictionary<string, string>();
        }

        /// <summary>
        /// The steps run in a fixed order: MAC_id is refreshed first, then the API version fetch,
        /// then the Node version, and only then are the connection service's version and license
        /// properties read into the text. When not connected, MAC_id keeps the value from the last
        /// connected call, which is empty on a fresh instance.
        /// </summary>
        public async Task<string> GetInstrumentInfoAsync()
        {
            // Check connection and fetch MAC addresses (both Windows and Linux)
            if (_connectionService.IsConnected)
            {
                // FetchMacAddress throws InvalidOperationException when the SSH client itself is
                // not connected even though the service reports a connection; that case becomes an
                // empty MAC list instead of failing the report.
                try
                {
                    SshClient sshClient = _connectionService.SshClient;
                    // Fetch MAC addresses
                    MAC_id = await FetchMacAddress(sshClient).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // SSH client is not connected or other invalid operation
                    MAC_id = new Dictionary<string, string>();
                }
            }

            // A failure here is only written to the console, and the report then shows whatever
            // Sapi and FPGA values the connection service already holds.
            if (_connectionService.IsConnected)
            {
                try
                {
                    // Fetch API version information
                    await _connectionService.GetAllApiVersionInfoAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Handle API version fetch failure gracefully
                    Console.WriteLine($"Error fetching API version information: {ex.Message}");
                }
            }

            // Get Node Js version
            string NodeVersion = FetchNodeJsVersion();

            // Two separate checks decide the layout: IsDistributed adds Rx Sapi and FPGA lines,
            // while the dual-Linux profile adds an Rx MAC section and an Rx license line.
            InstrumentClassification classification = InstrumentArchitectureClassifier.Classify(_connectionService.ConnectedInstrumentType);
            bool isDistributedInstrument = classification.IsDistributed;
            bool isDualLinuxInstrument = InstrumentArchitectureClassifier.UsesDualLinuxProfile(_connectionService.ConnectedInstrumentType);

            Dictionary<string, string> rxMacs = new Dictionary<string, string>();

            // Peer MACs are fetched only for dual-Linux instruments on a live Linux connection;
            // otherwise rxMacs stays empty, and for a dual-Linux instrument the Rx section prints
            // the no-addresses text.
            if (isDualLinuxInstrument && _connectionService.IsConnected && _connectionService.IsLinuxOs)
            {
                rxMacs = await FetchPeerMacAddressesAsync().ConfigureAwait(false);
            }

            string macSectionOutput = isDualLinuxInstrument
                ? "MAC IDs (Tx):\n" + FormatMacSection(MAC_id) + "\n\n" + "MAC IDs (Rx):\n" + FormatMacSection(rxMacs)
                : "MAC IDs:\n" + FormatMacSection(MAC_id);

            string versionOutput = isDistributedInstrument
                ? $"Sapi version (Tx)   : {_connectionService.SapiVersion}\n" +
                    $"FPGA version (Tx) : {_connectionService.FpgaVersion}\n"
                : $"Sapi version: {_connectionService.SapiVersion}\n" +
                    $"FPGA version: {_connectionService.FpgaVersion}\n";

            string secondaryVersionOutput = isDistributedInstrument
                ? $"Sapi version (Rx)   : {_connectionService.SapiVersion_Rx}\n" +
                    $"FPGA version (Rx) : {_connectionService.FpgaVersion_Rx}\n"
                : string.Empty;

            // LicenseExpiration_Rx is read only for dual-Linux instruments; other instruments get
            // a single expiry line.
            string expiryOutput = isDualLinuxInstrument
                ? $"Premium license Exp. Date (Tx): {LicenseStatusFormatter.DescribeExpiry(_connectionService.LicenseExpiration)}\n" +
                    $"Premium license Exp. Date (Rx): {LicenseStatusFormatter.DescribeExpiry(_connectionService.LicenseExpiration_Rx)}"
                : $"Premium license Exp. Date: {LicenseStatusFormatter.DescribeExpiry(_connectionService.LicenseExpiration)}";

            // Sections are separated by blank lines. versionOutput and secondaryVersionOutput end
            // with their own newline, so they join without extra separators, and
            // secondaryVersionOutput is empty for non-distributed instruments.
            return $"Connected instrument type: {_connectionService.ConnectedInstrumentType}\n" +
                   $"Connected instrument ID: {_connectionService.ConnectedInstrumentId}\n\n" +
                    $"{macSectionOutput}\n\n" +
                    versionOutput +
                    secondaryVersionOutput +
                    $"Node App version: {NodeVersion}\n\n" +
                    $"{expiryOutput}";
        }

        /// <summary>
        /// Returns pairs of adapter name and MAC address for the connected device, choosing the
        /// command by the connection service's OS flag. A null client throws ArgumentNullException
        /// and a disconnected one throws InvalidOperationException before any command runs. Once a
        /// command is running, an exception or a non-zero getmac exit status yields an empty
        /// dictionary rather than partial results.
        /// </summary>
        private async Task<Dictionary<string, string>> FetchMacAddress(SshClient sshClient)
        {
            if (sshClient == null)
                throw new ArgumentNullException(nameof(sshClient), "SSH client cannot be null.");

            // Ensure the SshClient is connected
            if (!sshClient.IsConnected)
                throw new InvalidOperationException("SSH client is not connected. Connect it before calling this method.");

            Dictionary<string, string> macIds = [];

            // Check the OS of the connected device
            if (_connectionService.IsLinuxOs)
            {
                // For Linux instrument
                try
                {
                    // Retrieve all Ethernet MAC addresses
                    macIds = await GetEthernetMacAddresses(sshClient);
                }
                catch (SshException)
                {
                    // SSH command execution failed
                    return [];
                }
                catch (Exception)
                {
                    // General exception handling
                    return [];
                }
            }
            else
            {
                // For Windows instrument
                try
                {
                    // `/fo list /v` prints one field per line, so each adapter's "Network Adapter"
                    // line comes before its "Physical Address" line, and the loop below pairs them
                    // by that order.
                    string command = "getmac /fo list /v";
                    SshCommand cmd = sshClient.CreateCommand(command);
                    string result = cmd.Execute();

                    // Check for the exit status to ensure success
                    if (cmd.ExitStatus != 0)
                    {
                        return [];
                    }

                    // Split the result by newlines to get individual lines
                    string[] lines = result.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);

                    // Keyword identifiers for Ethernet adapters
                    string[] ethernetIdentifiers = ["Ethernet", "GbE"];

                    // Regular expression patterns to match the network adapter and physical address fields
                    string adapterPattern = @"Network Adapter\s*:\s*(.+)";
                    // Matches six two-digit hex groups joined by hyphens; any other text in the
                    // address field does not match, so that adapter gets no entry.
                    string macAddressPattern = @"Physical Address\s*:\s*([0-9A-Fa-f]{2}(?:-[0-9A-Fa-f]{2}){5})";

                    // Holds the accepted Ethernet adapter that is waiting for its Physical Address
                    // line; while it is null, address lines are ignored.
                    string? currentAdapter = null;

                    foreach (string line in lines)
                    {
                        // Match the network adapter line
                        Match adapterMatch = Regex.Match(line, adapterPattern);

                        // An adapter is kept only if its name contains "Ethernet" or "GbE" as an
                        // ordinal, case-sensitive substring; any other adapter line resets
                        // currentAdapter to null.
                        if (adapterMatch.Success)
                        {
                            // Get the adapter name
                            currentAdapter = adapterMatch.Groups[1].Value.Trim();

                            // Check if the adapter name contains any of the keywords
                            if (!ethernetIdentifiers.Any(identifier => currentAdapter.Contains(identifier)))
                            {
                                currentAdapter = null;  // Skip adapters that aren't Ethernet
                            }
                        }
                        else
                        {
                            // Match the physical address line
                            Match macAddressMatch = Regex.Match(line, macAddressPattern);

                            // An address is recorded only right after an accepted adapter line,
                            // and currentAdapter is then cleared, so each adapter line yields at
                            // most one MAC. Two adapters with the same name keep the later
                            // address.
                            if (macAddressMatch.Success && currentAdapter != null)
                            {
                                // Get the MAC address
                                string macAddress = macAddressMatch.Groups[1].Value.Trim();
                                {
                                    // Store the MAC address under the adapter name
                                    macIds[currentAdapter] = macAddress;
                                    // Reset currentAdapter after processing
                                    currentAdapter = null;
                                }
                            }
                        }
                    }
                }
                catch (SshException)
                {
                    // SSH command execution failed
                    return [];
                }
                catch (Exception)
                {
                    // General exception handling
                    return [];
                }
            }

            return macIds;
        }

        /// <summary>
        /// Interface name prefixes left out of MAC reports, matched case-insensitively against the
        /// start of the name by IsPhysicalReportableInterface. Because this is a prefix test, "br"
        /// drops any name beginning with those letters, while a name like "enp44s0" passes.
        /// </summary>
        private static readonly string[] ExcludedInterfacePrefixes =
        [
            "lo", "ap", "wl", "docker", "veth", "br", "virbr",
            "tun", "tap", "wg", "tailscale", "bond", "dummy",
            "sit", "vmnet", "zt"
        ];

        /// <summary>
        /// Fetches the Node.Js version from the app file stored in the device.
        /// </summary>
        /// <returns></returns>
        private string FetchNodeJsVersion()
        {
            // Any SFTP or read error is caught and logged, and the method falls through to the
            // "Unknown" result.
            try
            {
                if (_connectionService.IsConnected)
                {
                    SftpClient sftp = _connectionService.SftpClient;
                    InstrumentClassification classification = InstrumentArchitectureClassifier.Classify(_connectionService.ConnectedInstrumentType);

                    // Candidates are tried in order. A file that exists but has no usable version
                    // line does not end the search; the next candidate is checked.
                    foreach (string remotePath in GetNodeJsAppCandidates(classification))
                    {
                        if (sftp.Exists(remotePath))
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                _connectionService.SftpClient.DownloadFile(remotePath, memoryStream);
                                // Rewinds the stream, since writing the download leaves the
                                // position at the end of the data and the reader would otherwise
                                // see nothing.
                                memoryStream.Position = 0;

                                using (StreamReader reader = new StreamReader(memoryStream))
                                {
                                    string? line;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        // Example: the line `const version = "abc";` splits on '='
                                        // into two parts. The right side ` "abc";` trims to
                                        // `"abc";`, then loses the semicolon and the quotes,
                                        // giving abc. A line with a second '=' yields three parts
                                        // and is skipped.
                                        if (line.Contains("const version ="))
                                        {
                                            string[] parts = line.Split('=');
                                            if (parts.Length == 2)
                                            {
                                                return parts[1].Trim().Trim(';').Trim('"');
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log or handle exceptions appropriately
                Console.WriteLine($"Error fetching Node.js version: {ex.Message}");
            }

            return "Unknown";  // Fallback if version cannot be determined
        }

        /// <summary>
        /// Maps the product type to script file names in search order and prefixes each with the
        /// OS-specific directory; product types not listed fall back to three generic names.
        /// Example: dTEM on Linux yields /home/admin/Node_Js/dtem_app.js, then xtem_app.js, then
        /// tem2go_app.js in the same directory.
        /// </summary>
        private IEnumerable<string> GetNodeJsAppCandidates(InstrumentClassification classification)
        {
            string baseDirectory = _connectionService.IsLinuxOs
                ? "/home/admin/Node_Js/"
                : "/C:/Node_Js/";

            IEnumerable<string> candidateFiles = classification.ProductType switch
            {
                InstrumentType.TTEM => new[] { "ttem_app.js" },
                InstrumentType.STEM or InstrumentType.STEMp => new[] { "stem_app.js" },
                InstrumentType.xTEM => new[] { "xtem_app.js", "tem2go_app.js" },
                InstrumentType.dTEM => new[] { "dtem_app.js", "xtem_app.js", "tem2go_app.js" },
                InstrumentType.TEM2Go => new[] { "tem2go_app.js" },
                _ => new[] { "stem_app.js", "ttem_app.js", "tem2go_app.js" }
            };

            // Distinct drops names that differ only in case. The Select is deferred, so the full
            // paths are built as FetchNodeJsVersion enumerates them.
            return candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(fileName => baseDirectory + fileName);
        }

        /// <summary>
        /// Runs the blocking SSH call on a thread-pool thread, then parses stdout. Unlike the
        /// Windows path, the exit status is not inspected here; empty output gives an empty
        /// dictionary.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetEthernetMacAddresses(SshClient sshClient)
        {
            string output = await Task.Run(() =>
            {
                SshCommand cmd = sshClient.CreateCommand("ip -o link show");
                return cmd.Execute();
            });

            return ParseIpLinkOutput(output);
        }

        /// <summary>
        /// Reads the receiver's interfaces by running ssh from the connected instrument to the
        /// receiver host, so only the existing SSH session is needed locally. Each guard below, and
        /// any exception, returns an empty dictionary, which the report prints as no addresses.
        /// </summary>
        private async Task<Dictionary<string, string>> FetchPeerMacAddressesAsync()
        {
            try
            {
                if (!_connectionService.IsReceiverAvailable)
                {
                    return new Dictionary<string, string>();
                }

                string peerHost = _connectionService.RxSourceHost?.Trim() ?? string.Empty;
                if (peerHost.Length == 0)
                {
                    return new Dictionary<string, string>();
                }

                // Allows only letters, digits, '.', '_', ':' and '-', because the host is placed
                // unquoted into a remote shell command line; this keeps spaces, quotes and other
                // shell syntax out of it.
                if (!Regex.IsMatch(peerHost, @"^[A-Za-z0-9._:\-]+$"))
                {
                    return new Dictionary<string, string>();
                }

                SshClient sshClient = _connectionService.SshClient;
                // accept-new lets the first connection to an unseen receiver proceed without an
                // interactive host-key prompt, and ConnectTimeout=5 caps the wait for an
                // unreachable receiver at five seconds.
                string relayCommand = $"ssh -o StrictHostKeyChecking=accept-new -o ConnectTimeout=5 root@{peerHost} ip -o link show";
                string output = await Task.Run(() =>
                {
                    SshCommand command = sshClient.CreateCommand(relayCommand);
                    return command.Execute();
                }).ConfigureAwait(false);

                return ParseIpLinkOutput(output);
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Colons become hyphens in both names and addresses, so Linux `ip` output matches the
        /// hyphenated Windows style. An empty dictionary gives the placeholder line instead.
        /// </summary>
        private static string FormatMacSection(Dictionary<string, string> macs)
        {
            if (macs.Count <= 0)
            {
                return "No MAC Addresses Found";
            }

            return string.Join("\n",
                macs.Select(kvp => $"{kvp.Key.Replace(':', '-')}: {kvp.Value.Replace(':', '-')}"));
        }

        private static bool IsPhysicalReportableInterface(string name)
        {
            return !ExcludedInterfacePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads one interface per line of `ip -o link show`. The second token is the name with its
        /// trailing colon, and the token after "link/ether" is the MAC. Lines without a link/ether
        /// token, such as loopback, and names with an excluded prefix are skipped; a repeated name
        /// keeps the last address.
        /// </summary>
        private static Dictionary<string, string> ParseIpLinkOutput(string output)
        {
            Dictionary<string, string> macIds = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(output))
            {
                return macIds;
            }

            foreach (string rawLine in output.Split('\n'))
            {
                // ip -o link output: "4: enp44s0: <FLAGS> mtu 1500 ... link/ether aa:bb:cc:dd:ee:ff ..."
                string[] parts = rawLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    string rawName = parts[1].TrimEnd(':');
                    // Strip any @<idx> suffix (e.g. "sfp8@enp7s0" -> "sfp8")
                    int atIdx = rawName.IndexOf('@');
                    // atIdx > 0 leaves a name that starts with '@' unchanged instead of cutting it
                    // to an empty string.
                    if (atIdx > 0)
                    {
                        rawName = rawName.Substring(0, atIdx);
                    }

                    int idx = Array.IndexOf(parts, "link/ether");
                    // idx + 1 < parts.Length guards against a line that ends at the link/ether
                    // token with no address after it.
                    if (idx >= 0 && idx + 1 < parts.Length && IsPhysicalReportableInterface(rawName))
                    {
                        macIds[rawName] = parts[idx + 1];
                    }
                }
            }

            return macIds;
        }
    }
}
