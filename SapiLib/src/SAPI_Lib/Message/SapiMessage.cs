/*
 * Defines the message types exchanged with the SAPI server. Each subclass passes a fixed
 * CommandType to SapiMessage and holds one public field whose name becomes the top-level JSON
 * property, because Type itself is excluded from serialization. For example, ScriptFileNameMsg
 * serializes to {"ScriptFileName":{"Name":...}}. The Decoder reads that first property name back
 * into a CommandType, so a field's name has to match its enum member for round trips to work.
 * Equality is checked field by field through reflection, and the ToString overrides produce text
 * for logs and event listeners.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace SAPI_Lib.Message
{

    /// <summary>
    /// Treats CommandType values as bit masks, so one value can be tested against a group value
    /// that shares its bits.
    /// </summary>
    public static class CommandTypeExt
    {
        // Bitwise comparison
        public static bool Is(this CommandType commandType, CommandType otherType)
        {
            // True only when every bit of otherType is also set in commandType. With masks 0b0110
            // and 0b0100, 0b0110.Is(0b0100) is true, but 0b0100.Is(0b0110) is false, so argument
            // order matters. A zero otherType makes this true for any commandType.
            return (commandType & otherType) == otherType;
        }

        /// <summary>
        /// Plain negation of Is, so it also inherits Is's argument order.
        /// </summary>
        public static bool IsNot(this CommandType commandType, CommandType otherType)
        {
            return Is(commandType, otherType) == false;
        }
    }

    /// <summary>Base class for a message that can be sent or recieved</summary>
    /// <remarks>This class is also use for streamlining the equivalence checks between sent and
    /// received messages. It could also simplify encoding and decoding message objects for all
    /// inheritors.</remarks>
    public class SapiMessage
    {
        /// <summary>The type of the message</summary>
        /// <remarks>This field is readonly and has to be set when building the message in the constructor.
        /// DO NOT serialize this field!</remarks>
        [JsonIgnore()]
        public readonly CommandType Type;

        /// <summary>
        /// Every subclass constructor passes its own fixed CommandType here. Any instance,
        /// including one built by the JSON deserializer, therefore gets its Type from its class and
        /// not from the JSON.
        /// </summary>
        public SapiMessage(CommandType type)
        {
            Type = type;
        }

        /// <summary>
        /// Value equality across all public fields of the runtime type, including the inherited
        /// Type field. GetHashCode is not overridden alongside it.
        /// </summary>
        public override bool Equals(object? other)
        {
            if (other is not SapiMessage)
                return false;

            // Requires the exact same runtime type, so a base SapiMessage never equals a subclass
            // instance even when their shared fields match.
            if (other.GetType() != this.GetType())
                return false;

            // Iterate through all fields comparing their equality
            foreach (var field in this.GetType().GetFields())
            {
                // The FieldInfo comes from this object's type, and the check above guarantees
                // other has that same type.
                var leftValue = field.GetValue(this);
                var rightValue = field.GetValue(other);

                if (leftValue is null && rightValue is null)
                {
                    continue;
                }

                // Exactly one side is null here, because the case where both are null was skipped
                // above.
                if (rightValue is null)
                {
                    return false;
                }

                // When Equals fails, falls back to comparing JSON text, which matters for fields
                // holding lists that Equals compares by reference. Two ScriptFileListStruct values
                // with separate List instances holding ["a"] fail Equals but serialize
                // identically, so they count as equal.
                if (leftValue is null || (leftValue.Equals(rightValue) == false
                    && JsonConvert.SerializeObject(leftValue) != JsonConvert.SerializeObject(rightValue)))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Wraps a script file name under the JSON key ScriptFileName.
    /// </summary>
    public class ScriptFileNameMsg : SapiMessage
    {
        public ScriptFileNameStruct ScriptFileName;

        public ScriptFileNameMsg(string name) : base(CommandType.ScriptFileName)
        {
            ScriptFileName.Name = name;
        }
    }

    public class ScriptFileMsg : SapiMessage
    {
        public ScriptFileStruct ScriptFile;

        public ScriptFileMsg(string script) : base(CommandType.ScriptFile)
        {
            ScriptFile.Script = script;
        }
    }

    /// <summary>
    /// The field is named SelectProject so that it serializes under the SelectProject key, matching
    /// the CommandType used by the Decoder.
    /// </summary>
    public class ProjectNameMsg : SapiMessage
    {
        public ProjectNameStruct SelectProject;

        /// <summary>
        /// When depthSounderConnected is left null, the Encoder's NullValueHandling.Ignore leaves
        /// the property out of the sent JSON.
        /// </summary>
        public ProjectNameMsg(string name, bool? depthSounderConnected = null) : base(CommandType.SelectProject)
        {
            SelectProject.ProjectName = name;
            SelectProject.DepthSounderConnected = depthSounderConnected;
        }

    }

    /// <summary>
    /// Payload of the SetInstrumentType command, serialized as {"Type":"..."} inside the
    /// SetInstrumentType object.
    /// </summary>
    public struct SetInstrumentTypeStruct
    {
        public string Type;

        public SetInstrumentTypeStruct(string type)
        {
            Type = type;
        }

        public override string ToString() => $"SetInstrumentType with type: {Type}";
    }

    public class SetInstrumentTypeMsg : SapiMessage
    {
        public SetInstrumentTypeStruct SetInstrumentType;

        public SetInstrumentTypeMsg(string type) : base(CommandType.SetInstrumentType)
        {
            SetInstrumentType = new SetInstrumentTypeStruct(type);
        }

        public override string? ToString() => SetInstrumentType.ToString();
    }

    /// <summary>Datastructure for the TxParameters sent in a TxParameters command message</summary>
    public struct TxParametersStruct
    {
        /// <summary>
        /// Both values travel as JSON numbers and default to zero when the constructor arguments
        /// are omitted.
        /// </summary>
        public double HMCurrent;
        public double LMCurrent;

        public override string ToString() => $"HMCurrent: {HMCurrent}, LMCurrent: {LMCurrent};";
    }

    /// <summary>Implements a SapiMessage for setting the Tx parameters</summary>
    public class TxParametersMsg : SapiMessage
    {
        public TxParametersStruct TxParameters;

        /// <summary>Constructor for the TxParameters command message</summary>
        /// <param name="HMCurrent">*unknown*</param>
        /// <param name="LMCurrent">*unknown*</param>
        public TxParametersMsg(double HMCurrent = 0, double LMCurrent = 0) : base(CommandType.TxParameters)
        {
            TxParameters.HMCurrent = HMCurrent;
            TxParameters.LMCurrent = LMCurrent;
        }

        public override string? ToString() => TxParameters.ToString();
    }

    /// <summary>Datastructure for the Start TEM survey command</summary>
    public struct StartStruct
    {
        /// <summary>
        /// Nullable fields that are left null are omitted from JSON produced by the Encoder. The
        /// lower-case lineNo and stationNo appear with that exact casing in the JSON.
        /// </summary>
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public float? MeasurementTime;
        public bool? CalibrationSignal;
        public bool RunWithoutGPS;
        public string ControllerVersion;
        public string TerminalId;
        public string Project;
        public int lineNo;
        public int stationNo;
        public float? RxCoilHeight;
        public float? TxCoilHeight;

        /// <summary>
        /// The Id parameter fills TerminalId. All parameters are optional, but a bare new
        /// StartStruct() does not call this constructor.
        /// </summary>
        public StartStruct(
            ushort hour = 0,
            ushort minute = 0, 
            ushort second = 0, 
            float? measurementTime = null, 
            bool? calibrationSignal = null, 
            bool runWithoutGPS = false,
            string controllerVersion = "", 
            string Id = "", 
            string project = "", 
            int lineNo = 0, 
            int stationNo = 0, 
            float? rxCoilHeight = null, 
            float? txCoilHeight = null)
        {
            Hour = hour;
            Minute = minute;
            Second = second;
            MeasurementTime = measurementTime;
            CalibrationSignal = calibrationSignal;
            RunWithoutGPS = runWithoutGPS;
            ControllerVersion = controllerVersion;
            TerminalId = Id;
            Project = project;
            this.lineNo = lineNo;
            this.stationNo = stationNo;
            RxCoilHeight = rxCoilHeight;
            TxCoilHeight = txCoilHeight;
        }

        /// <summary>
        /// Builds "Name: value; " pairs by reflection over the public fields. Null nullable fields
        /// print as an empty value, e.g. "MeasurementTime: ; ".
        /// </summary>
        public override string ToString()
        {
            var result = "";
            foreach (FieldInfo field in this.GetType().GetFields())
            {
                result += $"{field.Name}: {field.GetValue(this)}; ";
            }
            return result;
        }
    }

    /// <summary>Implements a SapiMessage for starting a TEM survey</summary>
    public class StartMsg : SapiMessage
    {
        public StartStruct Start;

        /// <summary>
        /// Omitting start yields an empty Start payload.
        /// </summary>
        public StartMsg(StartStruct? start = null) : base(CommandType.Start)
        {
            if (start.HasValue)
            {
                Start = start.Value;
            }
            else
            {
                // For a struct without a declared parameterless constructor, new StartStruct() is
                // the zeroed default and not the optional-parameter constructor.
                // ControllerVersion, TerminalId and Project are therefore null here rather than
                // empty strings, and the Encoder omits them.
                Start = new StartStruct();
            }
        }

        public override string? ToString() => Start.ToString();
    }

    /// <summary>Datastructure for the Info struct in the Info and Stop messages</summary>
    /// <remarks>If project, notes or id are null when constructing instances of the struct, then the
    /// default value is string.Empty.</remarks>
    public struct InfoStruct
    {
        public string Project;
        public int lineNo;
        public int stationNo;
        public double latitude;
        public double longitude;
        public double elevation;
        public double heading;
        public string notes;
        public string TerminalId;

        /// <summary>
        /// A declared parameterless constructor, so new InfoStruct() produces empty strings instead
        /// of nulls. default(InfoStruct) and array elements still skip it and hold null strings.
        /// </summary>
        public InfoStruct() : this(0, 0, 0, 0, 0, null, null, null) { }

        /// <summary>
        /// The positional order puts heading before the three strings and elevation last, so
        /// positional callers have to follow this order, not the field order.
        /// </summary>
        public InfoStruct(int lineNo = 0, int stationNo = 0, double latitude = 0, double longitude = 0, double heading = 0, string? project = null, string? notes = null, string? Id = null, double elevation = 0)
        {
            this.lineNo = lineNo;
            this.stationNo = stationNo;
            this.latitude = latitude;
            this.longitude = longitude;
            this.elevation = elevation;
            this.heading = heading;

            // Null strings are normalized to string.Empty so that ToString and serialization see a
            // value rather than null.
            if (project is not null)
                Project = project;
            else Project = string.Empty;

            if (notes is not null)
                this.notes = notes;
            else this.notes = string.Empty;

            if (Id is not null)
                TerminalId = Id;
            else TerminalId = string.Empty;
        }

        public override string ToString()
        {
            var result = "";
            foreach (FieldInfo field in this.GetType().GetFields())
            {
                result += $"{field.Name}: {field.GetValue(this)}; ";
            }
            return result;
        }
    }

    /// <summary>Implements a SapiMessage with info for the survey</summary>
    public class InfoMsg : SapiMessage
    {
        /// <summary>
        /// Serialized under the Info key. StopMsg carries the same struct under the Stop key.
        /// </summary>
        public InfoStruct Info;

        public InfoMsg(InfoStruct info) : base(CommandType.Info)
        {
            Info = info;
        }

        public override string? ToString() => Info.ToString();
    }

    /// <summary>Datastructure for the individual model objects in the <c>ModelsMsg</c> defined below</summary>
    public class ModelsStruct
    {
        /// <summary>
        /// A class, so each entry in ModelsMsg.Models is a reference. List fields stay null when
        /// the received JSON omits them.
        /// </summary>
        public List<double>? Resistivity;
        public List<double>? Thickness;
        public double DataFit;
        public double DOI;
        public List<double>? LocationXYZ;
        public double ProfileCoordinate;
        public int StationNumber;
        public int LineNumber;
        public int ColumnWidth;
    }

    /// <summary>Implements the parameter for the Model command as a struct</summary>
    public struct ModelRequestStruct
    {
        public int LineNumber;
        public ModelRequestStruct(int line_number)
        {
            LineNumber = line_number;
        }
        public override string? ToString() => $"ModelRequest with line_number: {LineNumber}";
    }

    /// <summary>Implements a SapiMessage for sending the Model request</summary>
    public class ModelRequestMsg : SapiMessage
    {
        /// <summary>
        /// The Decoder returns null instead of this message when the received ModelRequest object
        /// has no values.
        /// </summary>
        public ModelRequestStruct ModelRequest;
        public ModelRequestMsg(int line_number = 0) : base(CommandType.ModelRequest)
        {
            ModelRequest = new ModelRequestStruct(line_number);
        }
        public override string? ToString() => ModelRequest.ToString();

    }

    /// <summary>Implements a SapiMessage for receiving the response to a Model command as a list of models</summary>
    public class ModelsMsg : SapiMessage
    {
        /// <summary>
        /// Null until filled by deserialization; the parameterless constructor does not create a
        /// list.
        /// </summary>
        public List<ModelsStruct>? Models;

        /// <summary>Implements the constructor for the response to a Model Command</summary>
        public ModelsMsg() : base(CommandType.Models) { }

        /// <summary>
        /// Formats every public field, including the inherited Type. Fields of type List&lt;int&gt;
        /// or List&lt;double&gt; are joined with commas, or shown as "[null]". Any other field uses
        /// its default string form.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            foreach (var field in this.GetType().GetFields())
            {
                if (field.FieldType == typeof(List<int>))
                {
                    var value = field.GetValue(this);
                    if (value is null)
                    {
                        result += field.Name + ": [null]; ";
                    }
                    else
                    {
                        var casted = value as List<int>;
                        result += field.Name + ": " + string.Join(",", casted.ToArray()) + "; ";
                    }
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var value = field.GetValue(this);
                    if (value is null)
                    {
                        result += field.Name + ": [null]; ";
                    }
                    else
                    {
                        var casted = value as List<double>;
                        result += field.Name + ": " + string.Join(",", casted.ToArray()) + "; ";
                    }
                }
                else
                {
                    result += $"{field.Name}: {field.GetValue(this)}; ";
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Implements a SapiMessage for the stop command
    /// </summary> 
    /// <remarks>The struct Info is reused for describing parameters for the Stop command.</remarks>
    public class StopMsg : SapiMessage
    {
        public InfoStruct Stop;

        public StopMsg(InfoStruct info) : base(CommandType.Stop)
        {
            Stop = info;
        }

        public override string? ToString() => Stop.ToString();
    }

    /// <summary>
    /// Datastructure for the ScriptFileList message
    /// </summary> 
    public struct ScriptFileListStruct
    {
        public List<string> Filenames;
        /// <summary>
        /// Expects Filenames to be set, as it is after a received list is deserialized. ["a","b"]
        /// gives "Filenames: a, b".
        /// </summary>
        public override string? ToString() => $"Filenames: " + string.Join(", ", Filenames.ToArray());

    }

    /// <summary>Implements a SapiMessage for recieving the list of available scripts</summary>
    public class ScriptFileListMsg : SapiMessage
    {

        public ScriptFileListStruct ScriptFileList;
        public ScriptFileListMsg() : base(CommandType.ScriptFileList)
        {
        }

        public override string? ToString() => ScriptFileList.ToString();
    }


    /// <summary>
    /// Error payload with a numeric code, a sub code and a text message.
    /// </summary>
    public struct ErrorStruct
    {
        public string Message;
        public int Code;
        public int SubCode;

        public ErrorStruct(string msg, int code, int sub_code)
        {
            Message = msg;
            Code = code;
            SubCode = sub_code;
        }

        public override string ToString() => $"Error with code: {Code}, sub code: {SubCode} and message: {Message}";
    }

    /// <summary>SapiMessage for error messages</summary>
    public class ErrorMsg : SapiMessage
    {

        public ErrorStruct Error;

        /// <summary>
        /// All arguments are optional, so new ErrorMsg() carries an empty message with code 0 and
        /// sub code 0.
        /// </summary>
        public ErrorMsg(string msg = "", int code = 0, int sub_code = 0) : base(CommandType.Error)
        {
            Error = new ErrorStruct(msg, code, sub_code);
        }

        /// <summary>
        /// Produces the same text as ErrorStruct.ToString.
        /// </summary>
        public override string? ToString() => $"Error with code: {Error.Code}, sub code: {Error.SubCode} and message: {Error.Message}";
    }

    /// <summary>Implements the parameters sent for the StartProductionStruct as a struct</summary>
    public struct StartProductionStruct
    {
        public int LineNumber;
        public StartProductionStruct(int line_number)
        {
            LineNumber = line_number;
        }


        public override string ToString() => $"StartProduction with line_number: {LineNumber}";
    }

    /// <summary>Implements a SapiMessage for sending the Start Production command</summary>
    public class StartProductionMsg : SapiMessage
    {
        public StartProductionStruct StartProduction;
        /// <summary>
        /// The line number defaults to 0 when omitted.
        /// </summary>
        public StartProductionMsg(int line_number = 0) : base(CommandType.StartProduction)
        {
            StartProduction = new StartProductionStruct(line_number);
        }


        public override string? ToString() => StartProduction.ToString();
    }
}
