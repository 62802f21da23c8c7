/*
 * Both probes print a single INTERNET= marker line: BuildWindowsScript as a PowerShell script and
 * BuildLinuxCommand as a quoted sh command. Parse reads either output into an InternetStatus, and
 * Describe turns that status into user-facing text. CheckWindowsAsync runs the Windows script on a
 * remote shell through RemoteUpdateCommands.ExecuteWindowsScriptAsync. It wraps the run in
 * RunWithRetriesAsync, which parses each attempt's output and repeats only while the answer is
 * Unknown or NoDns.
 */
using System;
using System.Threading.Tasks;

namespace ZalraZo.Avalonia.MVVM.Services
{
    // Checks whether the machine reaches the internet: name resolution first, then two plain
    // requests whose known replies tell being online apart from a network that answers with
    // something else (a sign-in gate) or not at all.
    internal static class InternetCheck
    {
        /// <summary>
        /// These values are spliced into both scripts inside single quotes, so they must contain no
        /// single quote; the Linux probe list also splits each entry at its first '|', so a URL
        /// must contain no '|'.
        /// </summary>
        internal const string ProbeHost = "www.msftconnecttest.com";
        internal const string ProbeUrl = "http://www.msftconnecttest.com/connecttest.txt";
        internal const string ProbeReply = "Microsoft Connect Test";
        internal const string FallbackUrl = "http://www.msftncsi.com/ncsi.txt";
        internal const string FallbackReply = "Microsoft NCSI";

        // Windows: prints one answer as INTERNET=ONLINE, SIGN_IN, NO_DNS or OFFLINE.
        internal static string BuildWindowsScript()
        {
            // Redirects are disabled so a sign-in gate's redirect counts as an answer instead of
            // being followed. On error, the script walks inner exceptions to the WebException, and
            // the probe counts as answered only if that exception carries a response (a 302 or
            // 403, say); a timeout or refused connection has none. Per probe: the exact expected
            // text gives ONLINE, any other answer gives SIGN_IN at once without trying the
            // fallback, and silence moves on to the next probe.
            return "function Get-Reply([string]$url) { " +
                   "try { $request = [System.Net.WebRequest]::Create($url); $request.AllowAutoRedirect = $false; $request.Timeout = 5000; " +
                       "$response = $request.GetResponse(); $reader = New-Object System.IO.StreamReader($response.GetResponseStream()); $text = $reader.ReadToEnd(); $response.Close(); " +
                       "[pscustomobject]@{ Answered = $true; Text = $text.Trim() } } " +
                   "catch { $e = $_.Exception; while ($e -and $e -isnot [System.Net.WebException]) { $e = $e.InnerException }; " +
                       "[pscustomobject]@{ Answered = [bool]($e -and $e.Response); Text = '' } } }; " +
                   "$dns = $true; try { $null = [System.Net.Dns]::GetHostAddresses('" + ProbeHost + "') } catch { $dns = $false }; " +
                   "if (!$dns) { 'INTERNET=NO_DNS'; return }; " +
                   "foreach ($probe in @(@('" + ProbeUrl + "', '" + ProbeReply + "'), @('" + FallbackUrl + "', '" + FallbackReply + "'))) { " +
                       "$reply = Get-Reply $probe[0]; if ($reply.Text -eq $probe[1]) { 'INTERNET=ONLINE'; return }; " +
                       "if ($reply.Answered) { 'INTERNET=SIGN_IN'; return } }; " +
                   "'INTERNET=OFFLINE'";
        }

        // Linux: curl's own %{http_code} distinguishes an answer from silence, with wget as the fallback.
        internal static string BuildLinuxCommand()
        {
            // The DNS step runs only where getent exists. curl's -w appends a newline plus the
            // status code: tail keeps the code and sed '$d' strips it to leave the body. A 302
            // from a gate yields code 302, which means answered, and SIGN_IN follows. With wget,
            // an empty body leaves code 000 and counts as silence. With neither tool, both probes
            // stay silent and the result is OFFLINE.
            return "sh -c " + RemoteUpdateCommands.QuoteLinux(
                "if command -v getent >/dev/null 2>&1 && ! getent hosts " + ProbeHost + " >/dev/null 2>&1; then echo INTERNET=NO_DNS; exit 0; fi; " +
                "answered=no; " +
                "for probe in '" + ProbeUrl + "|" + ProbeReply + "' '" + FallbackUrl + "|" + FallbackReply + "'; do " +
                "url=${probe%%|*}; expected=${probe#*|}; reply=; code=000; " +
                "if command -v curl >/dev/null 2>&1; then out=$(curl -s --max-time 5 -w '\\n%{http_code}' \"$url\" 2>/dev/null); code=$(printf '%s\\n' \"$out\" | tail -n 1); reply=$(printf '%s\\n' \"$out\" | sed '$d'); " +
                "elif command -v wget >/dev/null 2>&1; then reply=$(wget -q --timeout=5 --tries=1 --max-redirect=0 -O - \"$url\" 2>/dev/null); [ -n \"$reply\" ] && code=200; fi; " +
                "if [ \"$reply\" = \"$expected\" ]; then echo INTERNET=ONLINE; exit 0; fi; " +
                "if [ -n \"$code\" ] && [ \"$code\" != 000 ]; then answered=yes; break; fi; done; " +
                "if [ $answered = yes ]; then echo INTERNET=SIGN_IN; else echo INTERNET=OFFLINE; fi");
        }

        /// <summary>
        /// The first recognised marker wins, and trimming absorbs Windows \r\n endings. For
        /// example, "noise\r\nINTERNET=SIGN_IN\r\n" gives SignInRequired; null or marker-free
        /// output gives Unknown.
        /// </summary>
        internal static InternetStatus Parse(string output)
        {
            foreach (string line in (output ?? string.Empty).Split('\n'))
            {
                switch (line.Trim())
                {
                    case "INTERNET=ONLINE":
                        return InternetStatus.Online;
                    case "INTERNET=SIGN_IN":
                        return InternetStatus.SignInRequired;
                    case "INTERNET=NO_DNS":
                        return InternetStatus.NoDns;
                    case "INTERNET=OFFLINE":
                        return InternetStatus.Offline;
                }
            }
            return InternetStatus.Unknown;
        }

        internal static string Describe(InternetStatus status)
        {
            switch (status)
            {
                case InternetStatus.Online:
                    return "Internet: available.";
                case InternetStatus.SignInRequired:
                    return "Internet: not available yet. The network answers, but redirects or blocks web traffic; it probably needs a sign-in page opened in a browser.";
                case InternetStatus.NoDns:
                    return "Internet: not available. The network does not resolve web addresses (DNS).";
                case InternetStatus.Offline:
                    return "Internet: not available. The internet could not be reached through this network.";
                default:
                    return "Internet: could not be checked.";
            }
        }

        // Retries only when the check gave no usable answer (including an error from the run itself)
        // or no DNS yet - online, a sign-in gate and offline are taken as the network's answer.
        internal static async Task<InternetStatus> RunWithRetriesAsync(Func<Task<string>> runCheck, int attempts = 3, TimeSpan? delay = null)
        {
            // When attempts is zero or less, runCheck is never called and Unknown is returned.
            InternetStatus status = InternetStatus.Unknown;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    // A thrown exception is mapped to Unknown, so a failed run is retried like an
                    // unreadable one.
                    status = Parse(await runCheck().ConfigureAwait(false));
                }
                catch (Exception)
                {
                    status = InternetStatus.Unknown;
                }

                if (status != InternetStatus.Unknown
                    && status != InternetStatus.NoDns)
                {
                    break;
                }

                // There is no wait after the last attempt, and the status returned is the last one
                // seen. With the defaults, Unknown, Unknown, NoDns makes three calls with two
                // 3-second waits and returns NoDns.
                if (attempt < attempts)
                {
                    await Task.Delay(delay ?? TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                }
            }

            return status;
        }

        internal static Task<InternetStatus> CheckWindowsAsync(IRemoteShell shell, TimeSpan? delay = null)
        {
            // The script is rebuilt on every attempt, and the attempt count is fixed at three
            // here.
            return RunWithRetriesAsync(
                () => RemoteUpdateCommands.ExecuteWindowsScriptAsync(shell, BuildWindowsScript(), "Checking internet access"),
                3,
                delay);
        }
    }
}
