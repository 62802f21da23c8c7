/*
 * Loads the calibration sections of InstConfig.ini from the instrument over SFTP as Calibration
 * objects and writes an edited set back. LoadAsync downloads the text and passes it to
 * ParseInstConfig. ParseInstConfig splits the text into a header (lines before the first
 * [Calibration_N] section), the parsed profiles, and a trailer (from the first later
 * non-calibration section on). The header goes back to the caller, while the trailer stays in this
 * instance. SaveAsync rebuilds the file from the caller's profiles, the returned header and that
 * stored trailer, so LoadAsync must run on the same instance first or the trailer is written
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Reads, parses, and writes the Calibration_N sections of InstConfig.ini
    /// in the instrument's sapi directory over the live SFTP channel.
    /// </summary>
    public sealed class UpdateCalibrationIdService : IUpdateCalibrationIdService
    {
        private readonly SftpClient _sftpClient;
        private readonly string _sapiDir;

        // Holds any text that appears after the last Calibration_N block
        // so it can be written back verbatim on save.
        private string _trailer = string.Empty;

        public string ServiceName => "Update Calibration ID Service";

        public UpdateCalibrationIdService(SftpClient sftpClient, string sapiDir)
        {
            _sftpClient = sftpClient ?? throw new ArgumentNullException(nameof(sftpClient));
            _sapiDir = sapiDir ?? throw new ArgumentNullException(nameof(sapiDir));
        }

        /// <summary>
        /// Downloads and parses InstConfig.ini into a calibration profile list.
        /// Populates <see cref="_trailer"/> with any content after the last Calibration_N block.
        /// </summary>
        public async Task<(List<Calibration> calibrations, string header)> LoadAsync(
            CancellationToken cancellationToken = default)
        {
            // The connection is checked before any background work starts, so a dropped connection
            // ends the call with this message instead of an SFTP error.
            if (!_sftpClient.IsConnected)
                throw new InvalidOperationException("Instrument is not connected.");

            // The sapi folder is joined with '/' whatever the instrument's OS is.
            string instConfigPath = _sapiDir + "/InstConfig.ini";

            // The SSH.NET calls block, so they run on the thread pool. The token is checked once
            // before the work starts and is not passed to the download, so it does not stop a
            // transfer already in progress.
            string configContent = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A missing file raises FileNotFoundException carrying the remote path, rather
                // than yielding an empty profile list.
                if (!_sftpClient.Exists(instConfigPath))
                    throw new FileNotFoundException("Configuration file not found.", instConfigPath);

                using var stream = new MemoryStream();
                _sftpClient.DownloadFile(instConfigPath, stream);
                // The downloaded bytes are decoded as UTF-8 in one piece.
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }, cancellationToken).ConfigureAwait(false);

            // The trailer is kept on the instance for the next SaveAsync. A later LoadAsync
            // replaces it.
            var calibrations = ParseInstConfig(configContent, out string header, out string trailer);
            _trailer = trailer;
            return (calibrations, header);
        }

        /// <summary>
        /// Writes the edited profile list back to InstConfig.ini over SFTP.
        /// Uses the header preserved from <see cref="LoadAsync"/> and
        /// the trailer loaded alongside the profiles.
        /// </summary>
        public async Task SaveAsync(
            IEnumerable<Calibration> calibrations,
            string header,
            CancellationToken cancellationToken = default)
        {
            if (!_sftpClient.IsConnected)
                throw new InvalidOperationException("Instrument is not connected.");

            string instConfigPath = _sapiDir + "/InstConfig.ini";
            // The trailer comes from the last LoadAsync on this instance, or is empty if none ran.
            string content = WriteInstConfig(calibrations, header, _trailer);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);

            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var stream = new MemoryStream(bytes);
                // canOverride: true replaces the whole remote file with the rebuilt text.
                _sftpClient.UploadFile(stream, instConfigPath, canOverride: true);
            }, cancellationToken).ConfigureAwait(false);
        }

        // -------------------------------------------------------------------------
        // Pure parse / serialise helpers
        // -------------------------------------------------------------------------

        internal static List<Calibration> ParseInstConfig(string configContent, out string header, out string trailer)
        {
            // The parse is a line-by-line state machine. Lines go to the header until the first
            // [Calibration_N] line, then into profiles, and to the trailer from the first other
            // [section] after that. Header and trailer lines are re-joined with "\n".
            List<Calibration> calibrations = new();
            header = string.Empty;
            trailer = string.Empty;

            try
            {
                // pastCalibrations is tested before any calibration check, so a [Calibration_N]
                // section that appears after another section lands in the trailer unparsed.
                bool inCalibrations = false;
                bool pastCalibrations = false;
                Calibration? currentProfile = null;

                // Splitting on '\r' and '\n' with RemoveEmptyEntries handles LF and CRLF files
                // alike, and it also drops every blank line.
                string[] lines = configContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();

                    if (!inCalibrations && !line.StartsWith("[Calibration_", StringComparison.Ordinal))
                    {
                        // Before the first Calibration block – accumulate header.
                        header += rawLine + "\n";
                    }
                    else if (pastCalibrations)
                    {
                        // After the last Calibration block – accumulate trailer.
                        trailer += rawLine + "\n";
                    }
                    else if (inCalibrations && line.StartsWith("[", StringComparison.Ordinal) &&
                             !line.StartsWith("[Calibration_", StringComparison.Ordinal))
                    {
                        // Hit a non-Calibration section header → start trailer.
                        pastCalibrations = true;
                        trailer += rawLine + "\n";
                    }
                    else if (line.StartsWith("[Calibration_", StringComparison.Ordinal))
                    {
                        // The previous profile is committed only when the next calibration header
                        // or the end of input is reached.
                        if (currentProfile != null)
                            calibrations.Add(currentProfile);

                        inCalibrations = true;

                        // The number sits between the 13-character "[Calibration_" prefix and the
                        // closing ']'. For example, "[Calibration_12]" has length 16, so
                        // Substring(13, 2) yields "12".
                        if (int.TryParse(line.Substring(13, line.Length - 14), out int calId))
                        {
                            currentProfile = new Calibration { CalibrationID = calId };
                        }
                    }
                    else if (currentProfile != null && inCalibrations)
                    {
                        if (line.StartsWith("LM_GateTimeShift", StringComparison.Ordinal))
                        {
                            // Only the text between the first and second '=' is parsed, after
                            // trimming.
                            string[] parts = line.Split('=');
                            // Invariant culture with NumberStyles.Float accepts exponents, so the
                            // "2.50e-6" form written by WriteInstConfig reads back as 2.5e-6. An
                            // unparsable value leaves the property unchanged.
                            if (double.TryParse(
                                parts[1].Trim(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double parsedShift))
                            {
                                currentProfile.LM_GateTimeShift = parsedShift;
                            }
                        }
                        else if (line.StartsWith("LM_DataFactor", StringComparison.Ordinal))
                        {
                            string[] parts = line.Split('=');
                            if (double.TryParse(
                                parts[1].Trim(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double parsedFactor))
                            {
                                currentProfile.LM_DataFactor = parsedFactor;
                            }
                        }
                        else if (line.StartsWith("HM_GateTimeShift", StringComparison.Ordinal))
                        {
                            string[] parts = line.Split('=');
                            if (double.TryParse(
                                parts[1].Trim(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double parsedShift))
                            {
                                currentProfile.HM_GateTimeShift = parsedShift;
                            }
                        }
                        else if (line.StartsWith("HM_DataFactor", StringComparison.Ordinal))
                        {
                            string[] parts = line.Split('=');
                            if (double.TryParse(
                                parts[1].Trim(),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double parsedFactor))
                            {
                                currentProfile.HM_DataFactor = parsedFactor;
                            }
                        }
                        else
                        {
                            // Other keys and comments are kept and written back with the profile.
                            currentProfile.OtherLines.Add(rawLine);
                        }
                    }
                }

                // This commits the last profile. It is skipped when an exception ends the loop, so
                // a profile still being built at that point is not returned.
                if (currentProfile != null)
                    calibrations.Add(currentProfile);
            }
            catch
            {
                // Malformed file – return whatever was successfully parsed.
            }

            return calibrations;
        }

        internal static string WriteInstConfig(
            IEnumerable<Calibration> calibrations,
            string header,
            string trailer = "")
        {
            // The output is the header, one blank line, then each profile as a section with a
            // blank line after it, then the trailer.
            StringBuilder sb = new StringBuilder();
            sb.Append(header);
            sb.AppendLine();

            // Profiles are sorted by CalibrationID, so the file order follows the IDs rather than
            // the input order.
            foreach (var profile in calibrations.OrderBy(c => c.CalibrationID).ToList())
            {
                sb.AppendLine($"[Calibration_{profile.CalibrationID}]");
                // Gate time shifts are written in millionths with two decimals plus "e-6". For
                // example, 2.5e-6 becomes 2.5 and prints as "2.50e-6", and 1.234e-6 rounds to
                // "1.23e-6".
                sb.AppendLine($"LM_GateTimeShift={(profile.LM_GateTimeShift * 1_000_000).ToString("0.00", CultureInfo.InvariantCulture)}e-6");
                // Data factors are rounded to three decimals, so 1.23456 is written as "1.235".
                sb.AppendLine($"LM_DataFactor={profile.LM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture)}");
                sb.AppendLine($"HM_GateTimeShift={(profile.HM_GateTimeShift * 1_000_000).ToString("0.00", CultureInfo.InvariantCulture)}e-6");
                sb.AppendLine($"HM_DataFactor={profile.HM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture)}");
                // Unrecognised keys and comments are written after the four known keys, so their
                // place within the section can differ from the file that was loaded.
                foreach (string otherLine in profile.OtherLines)
                    sb.AppendLine(otherLine);
                sb.AppendLine();
            }

            // Each trailer line already ends with "\n", so the trailer is appended without an
            // extra break.
            if (!string.IsNullOrEmpty(trailer))
                sb.Append(trailer);

            return sb.ToString();
        }
    }
}
