/*
 * Reads an INI-style file from an SFTP server into instrument and remote endpoints plus the remote
 * transceiver mode. Read and ReadAsync buffer the whole file in memory, rewind it and pass the
 * text to Parse. Parse keeps key/value pairs only from the Instrument and Remote sections, matched
 * without regard to case. CreateEndpoint then turns each section's pairs into a host and an
 * optional port.
 */
using System.Net;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

public sealed record SapiIniTopology(SapiIniEndpoint Instrument, SapiIniEndpoint Remote, string? RemoteTransceiverMode)
{
    public static readonly SapiIniTopology Empty = new(new SapiIniEndpoint(string.Empty, null), new SapiIniEndpoint(string.Empty, null), null);
}

public static class SapiIniTopologyReader
{
    /// <summary>
    /// Returns an empty string for a blank reason, so callers can append the result without
    /// checking.
    /// </summary>
    public static string DescribeRxHostFallback(string rxHost, string fallbackReason)
    {
        return string.IsNullOrWhiteSpace(fallbackReason)
            ? string.Empty
            : $"{Environment.NewLine}{Environment.NewLine}Receiver IP {rxHost} is a fallback: {fallbackReason}";
    }

    public static async Task<SapiIniTopology> ReadAsync(SftpClient sftpClient, string remotePath)
    {
        using var memoryStream = new MemoryStream();
        // SSH.NET's DownloadFile blocks, so it runs on the thread pool to keep the caller
        // responsive.
        await Task.Run(() => sftpClient.DownloadFile(remotePath, memoryStream));
        memoryStream.Position = 0;
        using var reader = new StreamReader(memoryStream);
        return Parse(await reader.ReadToEndAsync());
    }

    public static SapiIniTopology Read(SftpClient sftpClient, string remotePath)
    {
        using var memoryStream = new MemoryStream();
        sftpClient.DownloadFile(remotePath, memoryStream);
        memoryStream.Position = 0;
        using var reader = new StreamReader(memoryStream);
        return Parse(reader.ReadToEnd());
    }

    public static SapiIniTopology Parse(string contents)
    {
        // Blank input gives Empty: both hosts are empty strings and the ports and mode are null.
        if (string.IsNullOrWhiteSpace(contents))
        {
            return SapiIniTopology.Empty;
        }

        string? currentSection = null;
        var instrumentValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var remoteValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in contents.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = rawLine.Trim();
            // Only whole-line comments are recognized; a ';' or '#' after a value stays part of
            // that value.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // For example, "[ Remote ]" becomes the section "Remote".
                currentSection = line[1..^1].Trim();
                continue;
            }

            // Key/value lines before the first section header are dropped.
            if (currentSection == null)
            {
                continue;
            }

            var separatorIndex = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with '=', which would have an empty
            // key.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            // The split is at the first '=', so "a=b=c" gives the value "b=c", with surrounding
            // quotes removed. A repeated key overwrites the earlier value.
            var value = line[(separatorIndex + 1)..].Trim().Trim('"');

            if (string.Equals(currentSection, "Instrument", StringComparison.OrdinalIgnoreCase))
            {
                instrumentValues[key] = value;
            }
            else if (string.Equals(currentSection, "Remote", StringComparison.OrdinalIgnoreCase))
            {
                remoteValues[key] = value;
            }
        }

        return new SapiIniTopology(
            CreateEndpoint(instrumentValues),
            CreateEndpoint(remoteValues),
            remoteValues.TryGetValue("TransceiverMode", out var remoteTransceiverMode) ? remoteTransceiverMode : null);
    }

    private static SapiIniEndpoint CreateEndpoint(IReadOnlyDictionary<string, string> values)
    {
        var host = string.Empty;
        // IP takes precedence over Host. If IP is present but empty, Host is not consulted and the
        // host stays empty.
        if (values.TryGetValue("IP", out var ip) || values.TryGetValue("Host", out ip))
        {
            ip = ip?.Trim();
            if (!string.IsNullOrEmpty(ip))
            {
                // A parsable address is normalized, for example "0:0:0:0:0:0:0:1" becomes "::1".
                // Any other text is kept unchanged as a host name.
                host = IPAddress.TryParse(ip, out var address) ? address.ToString() : ip;
            }
        }

        int? port = null;
        // A missing or non-numeric port leaves the port null instead of throwing.
        if (values.TryGetValue("Port", out var portText) && int.TryParse(portText, out var portValue))
        {
            port = portValue;
        }

        return new SapiIniEndpoint(host, port);
    }
}
