using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SAPI_Lib.Message
{
    [Serializable]
    public class NoTypeException : Exception
    {
        public NoTypeException(string message) : base(message) { }
        public NoTypeException(string message, Exception inner) : base(message, inner) { }
    }


    [Serializable]
    public class NoObjectRead : Exception
    {
        public NoObjectRead(string message) : base(message) { }
        public NoObjectRead(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Collects incoming text and splits it into JSON objects ended by EndTag. Each object's
    /// command type comes from its first property name.
    /// </summary>
    public class Decoder
    {
        CommandType InternalType;
        public CommandType Type { get { return InternalType; } }
        public string CurrentObject { get { return CurrentObjectString; } }
        private JsonSerializerSettings settings = new JsonSerializerSettings
        {
            MissingMemberHandling =
            MissingMemberHandling.Ignore
        };
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private string EndTag = "[EOJO]";
        private string Buffer = "";
        private string CurrentObjectString = "";
        /// <summary>
        /// The decoder is stateful and holds partial multi-byte sequences between AddBytes calls.
        /// Reset replaces it so those bytes are dropped.
        /// </summary>
        System.Text.Decoder Utf8Decoder =  System.Text.Encoding.UTF8.GetDecoder();

        public Decoder(string? endTag = null)
        {
            // A null endTag keeps "[EOJO]". Encoder always appends "[EOJO]", so the two tags must
            // agree for Encoder output to be split.
            if (endTag != null)
                EndTag = endTag;

        }
        
        /// <summary>
        /// Resets the Type and existing data not yet processed - which is useful when reconnecting
        /// to avoid phantom messages.
        /// </summary>
        public void Reset()
        {
            CurrentObjectString = "";
            InternalType = CommandType.Unknown;
            Buffer = "";
            // A fresh decoder ensures no half-received character from the old connection joins the
            // new data.
            Utf8Decoder = System.Text.Encoding.UTF8.GetDecoder();
        }
       
        public T GetAs<T>() where T : SapiMessage
        {
            // Throws NoObjectRead when no object is current, e.g. after NextObject returned false.
            // Unknown JSON members are ignored.
            if (CurrentObjectString == "")
            {
                throw new NoObjectRead("CurrentObjectString is empty");
            }
            return JsonConvert.DeserializeObject<T>(CurrentObjectString, settings);
        }

        private bool HasContent(CommandType type)
        {
            // Returns true only when the property named after the type is an object with members.
            // {"ModelRequest":{}} gives false. Malformed text throws, and TryGet catches that.
            var parsedObject = JObject.Parse(CurrentObjectString);

            if (parsedObject[type.ToString()] is JObject command && command.HasValues)
                return true;

            return false;
        }

        // Tries to get the correct type, 
        public SapiMessage? TryGet()
        {
            // Returns null for Empty, unlisted or Unknown types, a ModelRequest without content,
            // and any exception, which is logged. Null therefore doesn't tell failure apart from
            // no message.
            try
            {
                // Special case of ModelRequestMsg - which might be null
                if (Type == CommandType.ModelRequest)
                {
                    return HasContent(CommandType.ModelRequest) ? GetAs<ModelRequestMsg>() : null;
                }

                if(Type.Is(CommandType.Empty))
                {
                    return null;
                }

                // Otherwise the default case.
                switch (Type)
                {
                    case CommandType.Status:
                        return GetAs<StatusMsg>();
                    case CommandType.Data:
                        return GetAs<DataMsg>();
                    case CommandType.Error:
                        return GetAs<ErrorMsg>();
                    case CommandType.Start:
                        return GetAs<StartMsg>();
                    case CommandType.Stop:
                        return GetAs<StopMsg>();
                    case CommandType.ScriptFileList:
                        return GetAs<ScriptFileListMsg>();
                    case CommandType.ScriptFileName:
                        return GetAs<ScriptFileNameMsg>();
                    case CommandType.ScriptFile:
                        return GetAs<ScriptFileMsg>();
                    case CommandType.TxParameters:
                        return GetAs<TxParametersMsg>();
                    case CommandType.Info:
                        return GetAs<InfoMsg>();
                    case CommandType.Models:
                        return GetAs<ModelsMsg>();
                    case CommandType.ProjectsList:
                        return GetAs<ProjectsListMsg>();
                    case CommandType.SelectProject:
                        return GetAs<ProjectNameMsg>();
                    case CommandType.StartProduction:
                        return GetAs<StartProductionMsg>();
                    case CommandType.SetInstrumentType:
                        return GetAs<SetInstrumentTypeMsg>();
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Exception occoured while decoding JSON");
                return null;
            }

        }

        public void AddBytes(byte[] bytes, int numberOfBytes)
        {
            // Decode the incoming bytes; incomplete multi-byte characters
            // are kept by the decoder until the next call.
            var buffer = new char[System.Text.Encoding.UTF8.GetMaxCharCount(numberOfBytes)];
            // flush is false so a character split across reads is completed by the next call.
            // GetMaxCharCount sizes the buffer for the worst case.
            var charCount = Utf8Decoder.GetChars(bytes, 0, numberOfBytes, buffer, 0, flush: false);
            this.Buffer += new string(buffer, 0, charCount);
        }
        public void AddString(string msg)
        {
            Buffer += msg;
        }

        public bool NextObject()
        {
            // After a false result, CurrentObject is empty. Type keeps its previous value because
            // the empty text holds no property.
            CurrentObjectString = "";
            bool result = ExtractJSONObject();
            ReadCurrentObjectType();
            return result;
        }

        /// Reads the Type from the current JSON object.
        /// NextObject() has to be run before the current type is correct.
        private void ReadCurrentObjectType()
        {
            // Only the first property name is examined. It is matched case-insensitively against
            // CommandType, and any name that matches nothing gives Unknown.
            JsonTextReader reader = new(new StringReader(CurrentObjectString));
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName && reader.Value is not null)
                {
                    if (Enum.TryParse(reader.Value.ToString(), true, out InternalType))
                    {
                        break;
                    }
                    InternalType = CommandType.Unknown;
                    return;
                }
            }
        }
        private bool ExtractJSONObject()
        {
            if (Buffer.Contains(EndTag))
            {
                // Splits at the first end tag and leaves the rest buffered. For example,
                // {"Start":{}}[EOJO]{"St gives {"Start":{}} and keeps {"St. Each call takes at
                // most one object.
                var tagStart = Buffer.IndexOf(EndTag);
                CurrentObjectString = Buffer.Substring(0, tagStart);
                Buffer = Buffer.Substring(tagStart + EndTag.Length);
                return true;
            }
            return false;
        }
    }

    public class Encoder
    {
        /// <summary>
        /// Null-valued properties are omitted from every message.
        /// </summary>
        static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Returns the JSON object for the provided object type such as {"Start":{}} as a string type.
        /// Useful for sending simple JSON commands in the form of {"ObjectType":{}}
        /// </summary>
        /// <param name="ObjectType">CommandType to encode</param>
        /// <returns></returns>
        public static string EmptyObjectString(CommandType ObjectType)
        {
            return JsonConvert.SerializeObject(new JObject
            {
                { ObjectType.ToString(), new JObject() }
            }, SerializerSettings) + "[EOJO]";
        }
        /// <summary>
        /// Returns the JSON object for the provided object type such as {"Start":{}} as a byte array.
        /// Useful for sending simple JSON commands in the form of {"ObjectType":{}}
        /// </summary>
        /// <param name="ObjectType">CommandType of the JSON object to be encoded.</param>
        /// <returns></returns>
        public static byte[] EmptyObjectBytes(CommandType ObjectType)
        {
            return System.Text.Encoding.UTF8.GetBytes(EmptyObjectString(ObjectType));
        }

        /// <summary>
        /// Returns the JSON string representation of a struct object
        /// </summary>
        /// <param name="Object">Instance of a struct</param>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <returns></returns>
        public static string ToJSON<T>(T Object) where T : SapiMessage
        {
            return JsonConvert.SerializeObject(Object, SerializerSettings) + "[EOJO]";
        }

        /// <summary>
        /// Returns the JSON byte array representation of the a struct object.
        /// </summary>
        /// <param name="Object">Instance of a struct</param>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <returns></returns>
        public static byte[] ToJSONBytes<T>(T Object) where T : SapiMessage
        {
            return System.Text.Encoding.UTF8.GetBytes(ToJSON(Object));
        }

        public static string RemoteProtocolFile(string name)
        {
            // Builds {"ScriptFile":{"Name":name}} followed by the end tag. The serializer escapes
            // the name as JSON.
            var protocol = new JObject();
            var content = new JObject();
            content.Add("Name", name);
            protocol.Add(CommandType.ScriptFile.ToString(), content);
            return JsonConvert.SerializeObject(protocol, SerializerSettings) + "[EOJO]";
        }
    }
}
