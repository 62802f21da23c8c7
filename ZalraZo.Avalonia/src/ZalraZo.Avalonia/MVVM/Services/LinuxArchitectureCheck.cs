using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Pure helpers for the "Check payload" Linux architecture check: the commands that
    /// inspect a payload folder and its binary, and the parsers that interpret their
    /// output. Kept free of SSH state and UI.
    /// </summary>
    internal static class LinuxArchitectureCheck
    {
        /// <summary>
        /// The architecture-suffix convention: aside from the base-named executable,
        /// each architecture ships its own binary named "{base}_{Architecture}".
        /// </summary>
        internal const string Arm64Suffix = "_Arm64";

        /// <summary>ELF e_machine values the check understands.</summary>
        private const int ElfMachineX64 = 62;
        private const int ElfMachineArm64 = 183;
        private const int ElfMachineX86 = 3;
        private const int ElfMachineArm32 = 40;

        /// <summary>Command that reports the connected host's architecture via uname.</summary>
        internal static string BuildDetectArchitectureCommand()
        {
            return "uname -m";
        }

        /// <summary>
        /// Command that, for every candidate binary of the payload (the base-named
        /// executable and every suffixed variant), prints "&lt;name&gt; &lt;identity&gt;" where
        /// identity is read from the ELF header (see BuildReadElfIdentityCommand). The
        /// output is parsed client-side by ParseCandidates.
        /// </summary>
        internal static string BuildListArchitectureCandidatesCommand(string payloadPath, string baseName)
        {
            var directory = payloadPath.TrimEnd('/');
            var baseBinary = RemoteUpdateCommands.QuoteLinux(directory + "/" + baseName);
            // The trailing `*` is appended outside the quotes so the shell still expands it while
            // the directory part stays quoted. With no match the literal pattern survives, which
            // the `-f` test in the loop filters out.
            var variantPattern = RemoteUpdateCommands.QuoteLinux(directory + "/" + baseName + "_");

            // 4-byte magic → class byte (offset 4) → little-endian machine halfword
            // (offset 18).
            return RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"for f in {baseBinary} {variantPattern}*; do " +
                "if [ ! -f \"$f\" ]; then continue; fi; " +
                "n=${f##*/}; " +
                "magic=$(od -An -tx1 -j0 -N4 \"$f\" | tr -d ' \\n'); " +
                "if [ \"$magic\" != \"7f454c46\" ]; then echo \"$n NOTELF\"; continue; fi; " +
                "cls=$(od -An -tx1 -j4 -N1 \"$f\" | tr -d ' \\n'); " +
                "mach=$(od -An -tx1 -j18 -N2 \"$f\" | tr -d ' \\n'); " +
                "echo \"$n ELF $cls $mach\"; " +
                "done");
        }

        /// <summary>
        /// Command that prints the ELF identity of one binary as "ELF &lt;class hex&gt;
        /// &lt;machine hex&gt;" — e.g. "ELF 02 3e00" for a 64-bit x86-64 executable — or
        /// "MISSING" / "NOTELF". Reads the 4-byte ELF magic, then the class byte at
        /// offset 4 and the little-endian e_machine halfword at offset 18 with `od`.
        /// </summary>
        internal static string BuildReadElfIdentityCommand(string binaryPath)
        {
            // Exiting 0 makes MISSING and NOTELF ordinary output that the parsers read, not a
            // command failure.
            return RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"f={RemoteUpdateCommands.QuoteLinux(binaryPath)}; " +
                "if [ ! -f \"$f\" ]; then echo MISSING; exit 0; fi; " +
                "magic=$(od -An -tx1 -j0 -N4 \"$f\" | tr -d ' \\n'); " +
                "if [ \"$magic\" != \"7f454c46\" ]; then echo NOTELF; exit 0; fi; " +
                "cls=$(od -An -tx1 -j4 -N1 \"$f\" | tr -d ' \\n'); " +
                "mach=$(od -An -tx1 -j18 -N2 \"$f\" | tr -d ' \\n'); " +
                "echo \"ELF $cls $mach\"");
        }

        /// <summary>
        /// Command that makes the chosen binary the base-named executable (copying it
        /// over unless it already is that file), then removes every suffixed variant
        /// so only the base-named executable remains in the payload.
        /// </summary>
        internal static string BuildInstallChosenBinaryCommand(string payloadPath, string baseName, string chosenFileName)
        {
            // Trimming the trailing slash avoids "dir//name". A payload path of "/" becomes empty,
            // so paths become "/name".
            var directory = payloadPath.TrimEnd('/');
            var baseBinary = RemoteUpdateCommands.QuoteLinux(directory + "/" + baseName);
            var chosen = RemoteUpdateCommands.QuoteLinux(directory + "/" + chosenFileName);
            var variantPattern = RemoteUpdateCommands.QuoteLinux(directory + "/" + baseName + "_");
            // Copying must come before the loop: the chosen file may itself be a suffixed variant
            // that the loop deletes. The test compares quoted path strings, not file identity, so
            // cp is skipped only when the chosen name equals the base name.
            return RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"if [ {chosen} != {baseBinary} ]; then cp -f {chosen} {baseBinary}; fi; " +
                $"for f in {variantPattern}*; do if [ -f \"$f\" ]; then rm -f \"$f\"; fi; done");
        }

        /// <summary>
        /// Command that detects whether a Linux binary links against the GNU Fortran
        /// runtime (libgfortran.so.*). Prefers `readelf -d` and degrades to a raw
        /// `grep libgfortran` on hosts without readelf; prints NEEDS_FORTRAN or
        /// NO_FORTRAN (also for a missing file).
        /// </summary>
        internal static string BuildRequiresFortranRuntimeCommand(string binaryPath)
        {
            // The grep fallback matches the text anywhere in the file, so it can report
            // NEEDS_FORTRAN where readelf would look only at NEEDED entries.
            return RemoteUpdateCommands.BuildLinuxScriptCommand(
                $"f={RemoteUpdateCommands.QuoteLinux(binaryPath)}; " +
                "if [ ! -f \"$f\" ]; then echo NO_FORTRAN; exit 0; fi; " +
                "if command -v readelf >/dev/null 2>&1; then " +
                "if readelf -d \"$f\" 2>/dev/null | grep -q 'NEEDED.*libgfortran'; then echo NEEDS_FORTRAN; else echo NO_FORTRAN; fi; " +
                "elif LC_ALL=C grep -q libgfortran \"$f\" 2>/dev/null; then echo NEEDS_FORTRAN; else echo NO_FORTRAN; fi");
        }

        /// <summary>
        /// Null, blank or any other output counts as not needing the runtime. Surrounding
        /// whitespace and letter case are ignored.
        /// </summary>
        internal static bool RequiresFortranRuntime(string probeOutput)
        {
            return (probeOutput ?? string.Empty).Trim()
                .Equals("NEEDS_FORTRAN", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Maps `uname -m` output to a supported architecture.</summary>
        internal static LinuxArchitecture ParseUnameArchitecture(string unameOutput)
        {
            // Trim also drops the trailing newline from uname. Every other value, including 32-bit
            // ARM or x86 names, maps to Unknown.
            switch ((unameOutput ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "x86_64":
                case "amd64":
                    return LinuxArchitecture.X64;
                case "aarch64":
                case "arm64":
                case "aarch64_be":
                    return LinuxArchitecture.Arm64;
                default:
                    return LinuxArchitecture.Unknown;
            }
        }

        /// <summary>
        /// Maps one binary's ELF identity ("ELF &lt;class hex&gt; &lt;machine hex&gt;",
        /// as printed by BuildReadElfIdentityCommand) to its architecture through the
        /// e_machine field of the ELF header; anything else maps to Unknown.
        /// </summary>
        internal static LinuxArchitecture ParseElfArchitecture(string elfIdentity)
        {
            return ElfMachineToArchitecture(ReadElfMachine(elfIdentity));
        }

        /// <summary>
        /// Parses the candidate listing ("&lt;name&gt; ELF &lt;class hex&gt; &lt;machine
        /// hex&gt;" or "&lt;name&gt; NOTELF" lines, as produced by
        /// BuildListArchitectureCandidatesCommand) into typed candidates. The identity
        /// after the name maps through the same ELF e_machine reading as
        /// ParseElfArchitecture.
        /// </summary>
        internal static IReadOnlyList<PayloadBinaryCandidate> ParseCandidates(string listing)
        {
            var candidates = new List<PayloadBinaryCandidate>();
            // Splitting on '\n' leaves any '\r' behind, which the Trim below removes.
            foreach (var line in (listing ?? string.Empty).Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // Since the line is already trimmed, the index is never 0. A line with no space,
                // meaning no identity after the name, is dropped.
                var separator = trimmed.IndexOf(' ');
                if (separator <= 0)
                {
                    continue;
                }

                var fileName = trimmed.Substring(0, separator);
                // The raw identity is kept on the candidate so DescribeElfIdentity can later name
                // the real architecture.
                var elfIdentity = trimmed.Substring(separator + 1).Trim();
                candidates.Add(new PayloadBinaryCandidate(
                    fileName,
                    ParseElfArchitecture(elfIdentity),
                    elfIdentity));
            }

            return candidates;
        }

        /// <summary>
        /// Human-readable description of an ELF identity — "MISSING"/"NOTELF" map to
        /// fixed texts, "ELF ..." derives the architecture from its e_machine field, so
        /// the mismatch message names reality, never a suffix.
        /// </summary>
        internal static string DescribeElfIdentity(string elfIdentity)
        {
            var trimmed = (elfIdentity ?? string.Empty).Trim();
            if (trimmed.Equals("MISSING", System.StringComparison.OrdinalIgnoreCase))
            {
                return "not present";
            }

            if (trimmed.Equals("NOTELF", System.StringComparison.OrdinalIgnoreCase))
            {
                return "not a Linux executable";
            }

            // ReadElfMachine trims its own input, so the untrimmed identity is fine here.
            var machine = ReadElfMachine(elfIdentity);
            switch (machine)
            {
                case ElfMachineX64:
                    return Describe(LinuxArchitecture.X64);
                case ElfMachineArm64:
                    return Describe(LinuxArchitecture.Arm64);
                case ElfMachineX86:
                    return "32-bit x86";
                case ElfMachineArm32:
                    return "32-bit ARM";
                default:
                    // Null means the identity was not a well-formed "ELF" line. Otherwise the
                    // number is shown in hex, e.g. machine 243 prints "0xF3".
                    return machine == null
                        ? "unreadable"
                        : $"an unsupported architecture (ELF machine 0x{machine:X2})";
            }
        }

        internal static string Describe(LinuxArchitecture architecture)
        {
            switch (architecture)
            {
                case LinuxArchitecture.X64: return "x86-64";
                case LinuxArchitecture.Arm64: return "ARM64";
                default: return "unknown";
            }
        }

        /// <summary>Human-readable summary of the detected binary set, e.g. "ZalraZo is x86-64, ZalraZo_Arm64 is ARM64".</summary>
        internal static string DescribeCandidates(IReadOnlyList<PayloadBinaryCandidate> candidates)
        {
            // An empty listing describes as "none" rather than an empty string.
            if (candidates.Count == 0)
            {
                return "none";
            }

            return string.Join(", ", candidates.Select(
                candidate => $"{candidate.FileName} is {DescribeElfIdentity(candidate.Identity)}"));
        }

        /// <summary>
        /// Parses the e_machine halfword out of an "ELF &lt;class hex&gt; &lt;machine
        /// hex&gt;" identity; null for anything else (MISSING/NOTELF, malformed, or a
        /// hex field that doesn't parse).
        /// </summary>
        private static int? ReadElfMachine(string elfIdentity)
        {
            var tokens = (elfIdentity ?? string.Empty).Trim()
                .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Only the machine token decides the result. The class token (tokens[1]) is required
            // to be present but is never checked.
            if (tokens.Length < 3 || !tokens[0].Equals("ELF", System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // e_machine is 16 bits, read little-endian off disk as the raw bytes
            // "m0 m1" (low byte first).
            var machineHex = tokens[2];
            // od prints the bytes in file order, so the first hex pair is the low byte. Anything
            // other than exactly four hex digits yields null rather than a guessed machine.
            if (machineHex.Length != 4
                || !byte.TryParse(machineHex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lowByte)
                || !byte.TryParse(machineHex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var highByte))
            {
                return null;
            }

            // Combines the two bytes low-first, e.g. "3e00" gives 0x3e | 0x00 << 8 = 62 (x86-64)
            // and "b700" gives 0xb7 = 183 (ARM64).
            return lowByte | (highByte << 8);
        }

        /// <summary>
        /// Only x86-64 and ARM64 count as supported. 32-bit x86 and ARM get their own descriptions
        /// but still map to Unknown here.
        /// </summary>
        private static LinuxArchitecture ElfMachineToArchitecture(int? machine)
        {
            switch (machine)
            {
                case ElfMachineX64:
                    return LinuxArchitecture.X64;
                case ElfMachineArm64:
                    return LinuxArchitecture.Arm64;
                default:
                    return LinuxArchitecture.Unknown;
            }
        }
    }
}
