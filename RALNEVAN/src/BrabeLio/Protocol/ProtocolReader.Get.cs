/*
 * Parses protocol values into any IParsable type: the section/key overload looks up the raw string
 * in _ProtocolDict, and both trim it before parsing it with _Format.
 */
using System;

namespace BrabeLio.Protocol
{
    public partial class ProtocolReader
    {
        public T Get<T>(string section, string key) where T : IParsable<T>
        {
            return Get<T>(_ProtocolDict[section][key]);
        }

        public T Get<T>(string value) where T : IParsable<T>
        {
            return T.Parse(value.Trim(), _Format);
        }
    }
}
