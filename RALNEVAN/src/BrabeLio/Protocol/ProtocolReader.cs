/*
 * Parses INI-style protocol text into a dictionary of sections, each mapping option names to raw
 * strings, and offers typed lookups over it. Each lookup has a throwing Get form and a Try form
 * that returns a ProtocolMessage instead. The section views (Aux, Timing, Gate and the others) are
 * built lazily on first access and share the Messages collection, so errors from all of them
 * gather in one place. Loading new text clears those cached views. Version checks use the version
 * passed to a constructor or SetFileVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using BrabeLio.Protocol;
using System.Security.Cryptography;
using System.Numerics;

namespace BrabeLio.Protocol
{
    public partial class ProtocolReader
    {
        string _ProtocolText;
        Dictionary<string, Dictionary<string, string>> _ProtocolDict;
        /// <summary>
        /// A line counts as a header if it contains bracketed text anywhere; the greedy group takes
        /// everything between the first '[' and the last ']'.
        /// </summary>
        string _SectionRegex = @"\[(?<header>.+)\]";
        /// <summary>
        /// The lazy option group stops at the first '=' or ':', so "Offset = a:b" gives option
        /// "Offset" and value "a:b". Spaces around the separator are dropped, but a trailing '\r'
        /// stays in the value.
        /// </summary>
        string _OptionRegex = @"(?<option>.*?)\s*(?<vi>=|:)\s*(?<value>.*)$";
        /// <summary>
        /// Used by GetDouble and TryGetDouble; the integer methods parse without it, under the
        /// current culture.
        /// </summary>
        IFormatProvider _Format = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// The default file version is 4.4; a passed collection is shared with the section views
        /// and the caller.
        /// </summary>
        public ProtocolReader(int major_file_version = 4, int minor_file_version = 4, ProtocolMessageCollection messages = null)
        {
            if (messages != null)
                Messages = messages;
            else
                Messages = new ProtocolMessageCollection();

            _FileVersionMajor = major_file_version;
            _FileVersionMinor = minor_file_version;
            _ProtocolText = "";
            _ProtocolDict = new Dictionary<string, Dictionary<string, string>>();
        }
        public ProtocolReader(IFormatProvider format, int major_file_version = 4, int minor_file_version = 4) : this(major_file_version, minor_file_version)
        {
            _Format = format;
        }

        public void SetFormat(IFormatProvider format)
        {
            _Format = format;
        }

        public void SetFileVersion(int major_file_version, int minor_file_version)
        {
            _FileVersionMajor = major_file_version;
            _FileVersionMinor = minor_file_version;
        }

        /// <summary>
        /// Reads and parses the file at once; file and parse exceptions propagate out of the
        /// constructor.
        /// </summary>
        public ProtocolReader(string file_name, int major_file_version = 4, int minor_file_version = 4) : this(major_file_version, minor_file_version)
        {
            Load(file_name);
        }

        public bool IsLoaded
        {
            // False before loading, and also when the loaded text has no section header.
            get { return _ProtocolDict.Any(); }
        }
        public bool HasSection(string section)
        {
            return _ProtocolDict.ContainsKey(section);
        }

        public bool AnyErrors()
        {
            return Messages.GetErrors().Any();
        }

        public void ClearMessages()
        {
            Messages.Clear();
        }

        public void Load(string file_name)
        {
            _ProtocolText = "";
            _ProtocolDict = new Dictionary<string, Dictionary<string, string>>();
            _ProtocolText = System.IO.File.ReadAllText(file_name);
            LoadAsDict();
        }

        public void Loads(string protocol_text)
        {
            _ProtocolText = "";
            _ProtocolDict = new Dictionary<string, Dictionary<string, string>>();
            _ProtocolText = protocol_text;
            LoadAsDict();
        }

        public string ComputeHash()
        {
            // Splitting on both line-ending forms and rejoining with "\r\n" makes the hash the
            // same for LF and CRLF text.
            string[] protocol_lines = _ProtocolText.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < protocol_lines.Length; i++)
            {
                // Matching lines are blanked rather than removed, so the line count still counts;
                // lines indented before these keys are not matched.
                if (protocol_lines[i].StartsWith("RxCoil_XYZPos"))
                {
                    protocol_lines[i] = @"";
                }
                else if (protocol_lines[i].StartsWith("TxLoop_XYZPos"))
                {
                    protocol_lines[i] = @"";
                }
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                // Gives 64 upper-case hex digits, because BitConverter.ToString writes
                // dash-separated byte pairs and the dashes are stripped.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\r\n",protocol_lines)))).Replace("-", "");
            }
        }
        private void LoadAsDict()
        {
            // Cached section views are dropped so each is rebuilt from the new text on its next
            // access.
            _Aux = null;
            _Gate = null;
            _Meta = null;
            _InstrumentInfo = null;
            _ProcessedGateTimes = null;
            _Processing = null;
            _RxTxSpecs = null;
            _Tapering = null;
            _Timing = null;

            string? header = null;
            if (_ProtocolText == "")
            {
                throw new ProtocolLoadException("No text was loaded");
            }
            // Splitting only on '\n' leaves a '\r' at the end of CRLF lines; the header regex
            // excludes it and Get trims it from values.
            foreach (string l in _ProtocolText.Split('\n').ToList())
            {
                // A line whose first non-blank character is ';' is a comment.
                if (l.TrimStart().StartsWith(';')) continue;
                Match section_match = Regex.Match(l, _SectionRegex);
                if (section_match.Success)
                {
                    header = section_match.Groups["header"].Value;
                    // A repeated section header makes Dictionary.Add throw ArgumentException,
                    // which aborts the load.
                    _ProtocolDict.Add(header, new Dictionary<string, string>());
                }
                else
                {
                    if (header == null) continue;
                    Match option_match = Regex.Match(l, _OptionRegex);
                    if (option_match.Success)
                    {
                        var option = option_match.Groups["option"].Value;
                        var value = option_match.Groups["value"].Value;
                        // A repeated option in one section also throws; lines without '=' or ':'
                        // and lines before the first header are skipped.
                        _ProtocolDict[header].Add(option, value);
                    }
                }
            }
        }

        public bool TryLoad(string file_name, out Exception error)
        {
            error = new NotImplementedException();
            return false;
        }

        public bool TryLoads(string protocol_text, out Exception error)
        {
            error = new NotImplementedException();
            return false;
        }

        public string Get(string section, string key, string default_value = "")
        {
            try
            {
                return _ProtocolDict[section][key].Trim();
            }
            catch (Exception e)
            {
                // An empty default means none was given, so the lookup failure is rethrown; a
                // caller therefore cannot default to "". Example: Get("Aux", "ActiveMoment",
                // "LMHM") returns "LMHM" when the key is absent.
                if (default_value != "") return default_value;
                throw;
            }
        }

        /// <summary>
        /// On failure the value is "" and the OptionError carries the exception text, so callers
        /// must check the message, not the value.
        /// </summary>
        public ProtocolMessage TryGet(string section, string key, out string value)
        {
            try
            {
                value = Get(section, key).Trim();
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                value = "";
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }

        /// <summary>
        /// On failure the value is a fresh T(), which is why T needs a parameterless constructor.
        /// </summary>
        public ProtocolMessage TryGet<T>(string section, string key, out T value) where T : IParsable<T>, new()
        {
            try
            {
                value = Get<T>(section, key);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                value = new T();
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }

        public double GetDouble(string section, string key, double default_value = double.NaN)
        {
            try
            {
                // Parses the raw, untrimmed value with _Format; under the default en-US provider
                // ',' is a group separator, so "1,5" parses as 15.
                return double.Parse(_ProtocolDict[section][key], _Format); 
            }
            catch (Exception e)
            {
                if(default_value != double.NaN) return default_value;
                throw;
            }
        }
        public ProtocolMessage TryGetDouble(string section, string key, out double value)
        {
            try
            {
                value = double.Parse(_ProtocolDict[section][key], _Format);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                // NaN marks a failed read, which sets it apart from a stored zero.
                value = double.NaN;
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }

        public int GetInteger(string section, string key, int default_value = int.MinValue)
        {
            try
            {
                // int.Parse accepts surrounding whitespace, including the trailing '\r' from CRLF
                // lines.
                return int.Parse(_ProtocolDict[section][key]);
            }
            catch (Exception e)
            {
                // int.MinValue is the no-default sentinel. GetInteger("Meta", "Version_Major", 1)
                // yields 1 for a missing key, but int.MinValue itself can never serve as a
                // default.
                if (default_value != int.MinValue) return default_value;
                throw;
            }
        }
        public ProtocolMessage TryGetInteger(string section, string key, out int value)
        {
            try
            {
                value = int.Parse(_ProtocolDict[section][key]);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                // Zero on failure, which only the returned message tells apart from a stored 0.
                value = 0;
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }
        public T[] GetArray<T>(string section, string key) where T: IParsable<T>
        {
            // Splits on ',' and converts each piece with Get<T>; a missing key throws
            // KeyNotFoundException, and one bad element fails the whole array.
            return _ProtocolDict[section][key].Split(',').Select(Get<T>).ToArray();
        }

        public string[] GetArray(string section, string key)
        {
            // Pieces are trimmed, so "a, b" gives ["a", "b"] and an empty value gives one empty
            // string.
            return _ProtocolDict[section][key].Split(',').Select(s => s.Trim()).ToArray();
        }

        public ProtocolMessage TryGetArray<T>(string section, string key, out T[] values) where T : IParsable<T>
        {
            try
            {
                values = GetArray<T>(section, key);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                values = Array.Empty<T>();
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }
        public ProtocolMessage TryGetArray(string section, string key, out string[] values)
        {
            try
            {
                values = GetArray(section, key);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                values = Array.Empty<string>();
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }

        public Vector3 GetVector3(string section, string key)
        {
            // Needs at least three comma-separated floats; the Vector3 span constructor throws for
            // fewer and uses only the first three.
            var f = GetArray<float>(section, key);
            return new Vector3(f);
        }
        public ProtocolMessage TryGetVector3(string section, string key, out Vector3 value)
        {
            try
            {
                var f = GetArray<float>(section, key);
                value = new Vector3(f);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                // Vector3.Zero is what ProtocolAux keeps when it drops errors for old file
                // versions.
                value = Vector3.Zero;
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }

        public Vector2 GetVector2(string section, string key)
        {
            var f = GetArray<float>(section, key);
            return new Vector2(f);
        }
        public ProtocolMessage TryGetVector2(string section, string key, out Vector2 value)
        {
            try
            {
                var f = GetArray<float>(section, key);
                value = new Vector2(f);
                return ProtocolMessage.Empty();
            }
            catch (Exception e)
            {
                value = Vector2.Zero;
                return ProtocolMessage.OptionError(section, key, e.Message);
            }
        }
        private void LoadProtocol()
        {

        }

        private int _FileVersionMajor;
        private int _FileVersionMinor;
        private ProtocolMeta? _Meta;
        /// <summary>
        /// Inclusive: with file version 4.4, VersionNewerThan(4, 4) is true, while
        /// VersionNewerThan(4, 5) and VersionNewerThan(5) are false.
        /// </summary>
        public bool VersionNewerThan(int major_check, int minor_check=0)
        {
            if (_FileVersionMajor < major_check)
                return false;
            if(_FileVersionMajor == major_check)
            {
                if (_FileVersionMinor < minor_check)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The exact negation of VersionNewerThan: with file version 4.4, VersionOlderThan(4, 3) is
        /// false and VersionOlderThan(4, 5) is true.
        /// </summary>
        public bool VersionOlderThan(int major_check, int minor_check = 0)
        {
            if (_FileVersionMajor < major_check)
                return true;
            if (_FileVersionMajor == major_check)
            {
                if (_FileVersionMinor < minor_check)
                    return true;
            }
            return false;
        }

        public ProtocolMeta Meta
        {
            get
            {
                // Built once; both reads have defaults, so this never throws for missing values
                // and adds no messages.
                if (_Meta == null)
                    _Meta = new ProtocolMeta(this);
                return _Meta.Value;
            }
        }

        ProtocolAux? _Aux;
        public ProtocolAux Aux
        {
            get
            {
                // If construction throws, for example on a missing Aux section, nothing is cached;
                // the next access tries again and adds its messages again.
                if (_Aux == null)
                    _Aux = new ProtocolAux(this, Messages);
                return _Aux;
            }
        }
        ProtocolTiming? _Timing;
        public ProtocolTiming Timing
        {
            get
            {
                if (_Timing == null)
                    _Timing = new ProtocolTiming(this, Messages);
                return _Timing;
            }
        }
        ProtocolGate? _Gate;
        public ProtocolGate Gate
        {
            get
            {
                if (_Gate == null)
                    _Gate = new ProtocolGate(this, Messages);
                return _Gate;
            }
        }
        ProtocolTapering? _Tapering;
        public ProtocolTapering Tapering
        {
            get
            {
                if (_Tapering == null)
                    _Tapering = new ProtocolTapering(this, Messages);
                return _Tapering;
            }
        }
        ProtocolRxTxSpecs? _RxTxSpecs;
        public ProtocolRxTxSpecs RxTxSpecs
        {
            get
            {
                if (_RxTxSpecs == null)
                    _RxTxSpecs = new ProtocolRxTxSpecs(this, Messages);
                return _RxTxSpecs;
            }
        }
        ProtocolProcessing? _Processing;
        public ProtocolProcessing Processing
        {
            get
            {
                if (_Processing == null)
                    _Processing = new ProtocolProcessing(this, Messages);
                return _Processing;
            }
        }
        ProtocolProcessedGateTimes? _ProcessedGateTimes;
        public ProtocolProcessedGateTimes ProcessedGateTimes
        {
            get
            {
                if (_ProcessedGateTimes == null)
                    _ProcessedGateTimes = new ProtocolProcessedGateTimes(this, Messages);
                return _ProcessedGateTimes;
            }
        }
        ProtocolInstrumentInfo? _InstrumentInfo;
        public ProtocolInstrumentInfo InstrumentInfo
        {
            get
            {
                if (_InstrumentInfo == null)
                {
                    _InstrumentInfo = new ProtocolInstrumentInfo(this, Messages);
                }
                return _InstrumentInfo;
            }
        }
        /// <summary>
        /// Shared by every section view built here and emptied only by ClearMessages; loading new
        /// text keeps earlier messages.
        /// </summary>
        public ProtocolMessageCollection Messages;
    }



}
