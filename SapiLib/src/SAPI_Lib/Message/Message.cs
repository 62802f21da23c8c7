/*
 * Defines the command codes and small payload structs of the message protocol. Codes are built
 * from flag bits: 0x0100 marks a command, 0x0080 a reply and 0x0040 an empty one, with the low
 * bits numbering the message within its group. For example StatusRequest 0x0141 is Command | Empty
 * | 1, Data 0x0082 is Reply | 2, and ScriptAck works out to 0x00C1.
 */
namespace SAPI_Lib.Message
{
    public enum CommandType : int
    {
        Unknown = 0x0000,
        Command = 0x0100,
        Reply   = 0x0080,
        Empty   = 0x0040,
        EmptyCommand = Command | Empty,
        StatusRequest = 0x0141,
        ScriptFileRequest = 0x0142,
        Shutdown = 0x0143,
        StopProduction = 0x0145,
        ModelRequest = 0x0146,
        ProjectRequest = 0x0147,

        ScriptFile = 0x0101,
        ScriptFileName = 0x0102,
        Start = 0x0103,
        Stop = 0x0104,
        Info = 0x0105,
        TxParameters = 0x0106,
        StartProduction = 0x0107,
        SelectProject = 0x0108,
        AlarmEnabled = 0x0109,
        AlarmSet = 0x010A,
        SetInstrumentType = 0x010B,

        Status = 0x0081,
        Data = 0x0082,
        ScriptFileList = 0x0083,
        Error = 0x0084,
        Models = 0x0085,
        ProjectsList = 0x0086,

        EmptyReply = Reply | Empty,
        ScriptAck = Reply | Empty | 0x0001,
        ShutdownAck = Reply | Empty | 0x0002,
        SelectProjectAck = Reply | Empty | 0x0003, 
        InstrumentTypeAck = Reply | Empty | 0x0004,
    };


    public struct ProjectNameStruct
    {
        public string ProjectName;
        public bool? DepthSounderConnected;
    }
    public struct ScriptFileNameStruct
    {
        public string Name;
    }
    public struct ScriptFileStruct
    {
        public string Script;
    }
}
