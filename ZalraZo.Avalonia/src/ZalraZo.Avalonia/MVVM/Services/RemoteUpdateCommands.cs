/*
 * Builds bash and PowerShell command strings for Linux and Windows targets reached over SSH, and
 * runs them through a shared path. The SshClient overload of ExecuteAsync wraps the client in
 * SshRemoteShell and hands off to the IRemoteShell overload, which applies DefaultCommandTimeout
 * unless a timeout is given and passes the result through RequireSuccess. All Linux builders
 * depend on QuoteLinux and BuildLinuxScriptCommand, and Windows builders depend on
 * QuoteWindowsPath and BuildWindowsScriptCommand. The only shared state is the constant SSH
 * options and the default timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Shared safety rules and command builders for the SSH consumers.
/// </summary>
internal static class RemoteUpdateCommands
{
    /// <summary>
    /// BatchMode makes ssh and scp fail instead of prompting for a password, accept-new trusts
    /// unseen host keys but rejects changed ones, and the connect attempt gives up after 10
    /// seconds.
    /// </summary>
    internal const string LinuxSshOptions =
        "-o BatchMode=yes -o StrictHostKeyChecking=accept-new " +
        "-o ConnectTimeout=10";

    /// <summary>
    /// Runs a command over the given SSH connection and returns its output,
    /// throwing when it fails.
    /// </summary>
    internal static async Task<string> ExecuteAsync(SshClient ssh, string command, string? operation = null)
    {
        return await ExecuteAsync(
            new SshRemoteShell(ssh),
            command,
            operation).ConfigureAwait(false);
    }

    /// <summary>
    /// The operation text names the step in the failure message; without it the full command text
    /// is used.
    /// </summary>
    internal static async Task<string> ExecuteAsync(
        IRemoteShell shell,
        string command,
        string? operation = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var result = await shell.RunAsync(
            command,
            timeout ?? DefaultCommandTimeout,
            cancellationToken).ConfigureAwait(false);
        return RequireSuccess(
            result.Output,
            result.Error,
            result.ExitStatus,
            operation ?? command);
    }

    internal static string RequireSuccess(
        string output,
        string? error,
        int? exitStatus,
        string operation)
    {
        // A null exit status also counts as failure, because null != 0, and is reported as "exit
        // code unknown".
        if (exitStatus != 0)
        {
            // Blank streams are dropped, and stderr comes before stdout; for example, an empty
            // error with output "x" gives the message "x".
            var message =
                string.Join(
                    Environment.NewLine,
                    new[] { error, output }
                        .Where(value => !string.IsNullOrWhiteSpace(value)))
                    .Trim();
            throw new InvalidOperationException(
                $"{operation} failed (exit code {exitStatus?.ToString() ?? "unknown"}): {message}");
        }

        return output;
    }

    internal static string QuoteLinux(string value)
    {
        // Each ' closes the quoted run, adds a double-quoted ', then reopens it; for example, it's
        // becomes 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'") + "'";
    }

    internal static string BuildLinuxRemoveDirectoryCommand(string remotePath)
    {
        // The -- keeps a path that starts with '-' from being read as an option.
        return "rm -rf -- " + QuoteLinux(remotePath);
    }

    internal static string BuildLinuxSshRemoveDirectoryCommand(string host, string remotePath)
    {
        // The whole remote rm command is quoted once more so the local shell passes it to ssh as
        // one argument.
        return "ssh " + LinuxSshOptions + " " + QuoteLinux("root@" + host) + " " +
               QuoteLinux(BuildLinuxRemoveDirectoryCommand(remotePath));
    }

    /// <summary>
    /// Copies a single file from the target server to a local directory over SSH.
    /// Key-based auth; fails fast on a password prompt instead of hanging.
    /// </summary>
    internal static string BuildLinuxFetchFileCommand(string host, string remoteFilePath, string destinationDirectory)
    {
        // The trailing slash makes scp treat the destination as a directory.
        return "scp " + LinuxSshOptions + " " +
               QuoteLinux("root@" + host + ":" + remoteFilePath) + " " +
               QuoteLinux(destinationDirectory.TrimEnd('/') + "/");
    }

    internal static string BuildLinuxScriptCommand(string script)
    {
        // With -euo pipefail the script stops at the first failing command, unset variable or
        // failing pipeline stage, so a nonzero exit reaches RequireSuccess.
        return "bash -c " + QuoteLinux("set -euo pipefail; " + script);
    }

    internal static string BuildLinuxExtractionCommand(string zipPath, string extractDir)
    {
        // Errexit is paused so unzip's status can be captured; status 1 (warnings only) is
        // accepted, and anything higher fails. The macOS metadata removed afterwards is __MACOSX,
        // ._* files and .DS_Store.
        return BuildLinuxScriptCommand(
            $"set +e; unzip -o {QuoteLinux(zipPath)} -d {QuoteLinux(extractDir)} >/dev/null; status=$?; set -e; " +
            "if [ $status -gt 1 ]; then echo 'Could not extract the update package.' >&2; exit $status; fi; " +
            $"rm -rf -- {QuoteLinux(extractDir)}/__MACOSX; " +
            $"find {QuoteLinux(extractDir)} -name '._*' -delete 2>/dev/null; " +
            $"find {QuoteLinux(extractDir)} -name '.DS_Store' -delete 2>/dev/null; true");
    }

    internal static string NormalizeWindowsPath(string path)
    {
        var normalized = path.Replace('/', '\\');
        // A leading slash before a drive letter is dropped, so "/C:/dir" becomes "\C:\dir" and
        // then "C:\dir".
        if (normalized.Length >= 4 &&
            normalized[0] == '\\' &&
            char.IsLetter(normalized[1]) &&
            normalized[2] == ':' &&
            normalized[3] == '\\')
        {
            normalized = normalized.Substring(1);
        }

        return normalized;
    }

    internal static string QuoteWindowsPath(string path)
    {
        return QuotePowerShell(NormalizeWindowsPath(path));
    }

    internal static string QuotePowerShell(string value)
    {
        // PowerShell single-quoted strings escape a quote by doubling it.
        return "'" + value.Replace("'", "''") + "'";
    }

    internal static string QuoteWindowsArgument(string value)
    {
        // A non-empty value with no whitespace or double quote passes unchanged; an empty value
        // becomes "".
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '\"' }) == -1)
        {
            return value;
        }

        var quoted = new StringBuilder("\"");
        for (var index = 0; index < value.Length; index++)
        {
            // Backslashes are counted first because they only need escaping before a quote:
            // doubled before the closing quote, doubled plus one before a literal quote, otherwise
            // kept. For example, a\"b becomes "a\\\"b".
            var slashes = 0;
            while (index < value.Length && value[index] == '\\')
            {
                slashes++;
                index++;
            }

            if (index == value.Length)
            {
                quoted.Append('\\', slashes * 2);
                break;
            }

            if (value[index] == '\"')
            {
                quoted.Append('\\', slashes * 2 + 1).Append('\"');
            }
            else
            {
                quoted.Append('\\', slashes).Append(value[index]);
            }
        }

        return quoted.Append('\"').ToString();
    }

    internal static string BuildWindowsScriptCommand(string script)
    {
        // With ErrorActionPreference Stop, errors reach the catch, which writes the message to
        // stderr and exits 1 so RequireSuccess raises.
        var wrapped =
            "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " +
            "try { " + script + "; exit 0 } catch " +
            "{ [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        // EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no quoting through the remote shell.
        return "powershell.exe -NoProfile -NonInteractive -EncodedCommand " +
               Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
    }

    internal static Task<string> ExecuteWindowsScriptAsync(SshClient ssh, string script, string operation)
    {
        return ExecuteAsync(ssh, BuildWindowsScriptCommand(script), operation);
    }

    internal static Task<string> ExecuteWindowsScriptAsync(IRemoteShell shell, string script, string operation)
    {
        return ExecuteAsync(shell, BuildWindowsScriptCommand(script), operation);
    }

    internal static string BuildRequiredFilesCommand(
        string directory,
        IReadOnlyCollection<string> files,
        bool isLinux)
    {
        if (isLinux)
        {
            // All files must exist for EXISTS; either answer is printed with exit status 0.
            var conditions = string.Join(" && ", files.Select(
                file => "test -f " + QuoteLinux(directory.TrimEnd('/') + "/" + file)));
            return BuildLinuxScriptCommand($"if {conditions}; then echo EXISTS; else echo MISSING; fi");
        }

        var windowsConditions = string.Join(" -and ", files.Select(
            file => "(Test-Path -LiteralPath " +
                    QuoteWindowsPath(directory.TrimEnd('/', '\\') + "/" + file) +
                    " -PathType Leaf)"));
        return BuildWindowsScriptCommand(
            $"if ({windowsConditions}) {{ 'EXISTS' }} else {{ 'MISSING' }}");
    }

    internal static string BuildResolvePayloadCommand(string extractDir, bool isLinux)
    {
        if (isLinux)
        {
            // The loop descends while the folder holds exactly one entry and it is a directory,
            // ignoring macOS metadata names, then prints the first folder that does not. nullglob
            // gives an empty folder zero entries, and dotglob counts hidden ones.
            return BuildLinuxScriptCommand(
                $"current={QuoteLinux(extractDir)}; test -d \"$current\"; shopt -s nullglob dotglob; " +
                "while true; do entries=(); for entry in \"$current\"/*; do case ${entry##*/} in __MACOSX|._*|.DS_Store) continue;; esac; entries+=(\"$entry\"); done; " +
                "if [ ${#entries[@]} -eq 1 ] && [ -d \"${entries[0]}\" ]; then current=${entries[0]}; else printf '%s\\n' \"$current\"; break; fi; done");
        }

        // Here every entry counts, hidden ones included through -Force, and no metadata names are
        // skipped.
        return BuildWindowsScriptCommand(
            $"$current = {QuoteWindowsPath(extractDir)}; while ($true) {{ $entries = @(Get-ChildItem -LiteralPath $current -Force); " +
            "if ($entries.Count -eq 1 -and $entries[0].PSIsContainer) { $current = $entries[0].FullName } else { $current; break } }");
    }

    internal static string BuildWindowsExtractionScript(string zipPath, string extractDir)
    {
        return $"Expand-Archive -LiteralPath {QuoteWindowsPath(zipPath)} " +
               $"-DestinationPath {QuoteWindowsPath(extractDir)} -Force";
    }

    internal static string BuildFindUniqueLinuxFileCommand(
        string directory,
        string pattern,
        bool returnDirectory = false)
    {
        // Names match case-insensitively; output that is empty or holds a newline means zero or
        // several matches and fails with exit 1.
        return BuildLinuxScriptCommand(
            $"matches=$(find {QuoteLinux(directory)} -type f -iname {QuoteLinux(pattern)} " +
            "-not -name '._*' -not -path '*/__MACOSX/*' -print); " +
            "if [ -z \"$matches\" ] || [[ \"$matches\" == *$'\\n'* ]]; then echo 'Expected exactly one matching update payload.' >&2; exit 1; fi; " +
            (returnDirectory ? "dirname -- \"$matches\"" : "printf '%s\\n' \"$matches\""));
    }

    internal static string BuildWindowsCleanupScript(string stagingDir, string stagingParent)
    {
        // Both paths are made absolute, and staging must start with the parent plus a backslash,
        // so for parent C:\stage the parent itself and C:\stage2 are rejected.
        return
            $"$staging = [IO.Path]::GetFullPath({QuoteWindowsPath(stagingDir)}).TrimEnd('\\'); " +
            $"$parent = [IO.Path]::GetFullPath({QuoteWindowsPath(stagingParent)}).TrimEnd('\\') + '\\'; " +
            "if (!$staging.StartsWith($parent, [StringComparison]::OrdinalIgnoreCase)) { throw 'Invalid update staging directory.' }; " +
            "Remove-Item -LiteralPath $staging -Recurse -Force";
    }

    /// <summary>
    /// Applied by ExecuteAsync whenever the caller passes no timeout.
    /// </summary>
    internal static readonly TimeSpan DefaultCommandTimeout =
        TimeSpan.FromMinutes(10);
}
