/*
 * Records the outcome of protocol reads. A ProtocolMessage is a success, an option error, a
 * section error or a validation warning, and converts to bool as success. The collection keeps a
 * flag for every added result but stores only unsuccessful messages. That lets readers drop the
 * latest failure, test recent results and turn the errors into one ProtocolLoadException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeLio.Protocol
{
    public class ProtocolMessage
    {
        /// <summary>
        /// The public parameterless form is the success result that Empty also returns.
        /// </summary>
        public ProtocolMessage()
        {
            MessageType = Type.Success;
            Section = "";
            Option = "";
            Message = "";
        }
        
        public string Section, Option, Message;
        private enum Type
        {
            Success,
            OptionError,
            SectionError,
            ValidationWarning
        }

        private Type MessageType;

        private ProtocolMessage(string section, string option, string message, Type type)
        {
            MessageType = type;
            Section = section;
            Option = option;
            Message = message;
        }

        /// <summary>
        /// A success formats as an empty string because no case matches it.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            switch (MessageType)
            {
                case Type.ValidationWarning:
                    str = @$"Warning - Validation failed in {Section}.{Option}: {Message}";
                    break;
                case Type.OptionError:
                    str = @$"Error - Reading failed in {Section}.{Option}: {Message}";
                    break;
                case Type.SectionError:
                    str = @"Error - Section missing '" + Section + "'";
                    break;
            }
            return str;
        }

        /// <summary>
        /// These operators let a message stand in a condition; only a success is true, so a warning
        /// counts as false.
        /// </summary>
        public static bool operator true(ProtocolMessage m) => m.IsSuccess();
        public static bool operator false(ProtocolMessage m) => !m.IsSuccess();
        public static implicit operator bool(ProtocolMessage m) => m.IsSuccess();
        public bool IsWarning() => MessageType == Type.ValidationWarning;
        public bool IsError() => MessageType == Type.OptionError || MessageType == Type.SectionError;
        public bool IsSuccess() => MessageType == Type.Success;
        public static ProtocolMessage Empty() => new ProtocolMessage();

        public static ProtocolMessage OptionError(string section, string option, string message) => new ProtocolMessage(section, option, message, Type.OptionError);
        /// <summary>
        /// The option stays empty; ToString for this type prints only the section name.
        /// </summary>
        public static ProtocolMessage SectionError(string section) => new ProtocolMessage(section, "", "Missing section " + section, Type.SectionError);
        public static ProtocolMessage ValidationWarning(string section, string option, string message) => new ProtocolMessage(section, option, message, Type.ValidationWarning);
    }
    public class ProtocolMessageCollection : IEnumerable<ProtocolMessage>
    {
        private List<ProtocolMessage> _Messages;
        /// <summary>
        /// Gets one entry per Add call, successes included, so it can be longer than _Messages.
        /// </summary>
        private List<bool> _Sucess;

        /// <summary>
        /// True when the latest number_of_sucesses results all succeeded; with fewer results, all
        /// are checked, and an empty collection gives true.
        /// </summary>
        public bool LastSucceeded(int number_of_sucesses = 1)
        {
            return _Sucess.TakeLast(number_of_sucesses).All(m => m);
        }
        /// <summary>
        /// Looks only at the latest result; if it failed, its message is necessarily the last
        /// stored one, so both lists shrink together. On an empty collection, Last() throws.
        /// </summary>
        public void RemoveLastIfError() {
            if(!_Sucess.Last())
            {
                _Sucess.RemoveAt(_Sucess.Count - 1);
                _Messages.RemoveAt(_Messages.Count - 1);
            }
        }
        public ProtocolMessageCollection()
        {
            _Messages = new List<ProtocolMessage>();
            _Sucess = new List<bool>();
        }

        /// <summary>
        /// Joins the ToString of each error with " and "; warnings are left out, so warnings alone
        /// give an empty string and no exception in ThrowErrros.
        /// </summary>
        public string GetErrorString()
        {
            if (GetErrors().Any())
                return "Error(s) occoured: " + string.Join(" and ", GetErrors());
            return "";
        }

        public void ThrowErrros()
        {
            var err = GetErrorString();
            if (err != "")
                throw new ProtocolLoadException(err);
        }

        public void Clear()
        {
            _Sucess.Clear();
            _Messages.Clear();
        }

        public void Add(ProtocolMessage message)
        {
            // The flag comes from the implicit bool conversion, so it is true only for a success.
            _Sucess.Add(message);
            if(!message.IsSuccess())
            {
                _Messages.Add(message);
            }
        }

        /// <summary>
        /// This write-only property lets a read be recorded by assignment, as in messages.Message =
        /// reader.TryGet(...).
        /// </summary>
        public ProtocolMessage Message { set => Add(value); }

        /// <summary>
        /// Enumeration yields the stored errors and warnings, never successes.
        /// </summary>
        public IEnumerator<ProtocolMessage> GetEnumerator() => _Messages.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerable<ProtocolMessage> GetErrors() => _Messages.Where(m => m.IsError());
        public IEnumerable<ProtocolMessage> GetWarnings() => _Messages.Where(m => m.IsWarning());
        public IEnumerable<ProtocolMessage> Errors => GetErrors();
        public IEnumerable<ProtocolMessage> Warnings => GetWarnings();
    }

}
