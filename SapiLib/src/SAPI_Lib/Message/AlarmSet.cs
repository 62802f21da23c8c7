/*
 * Carries an alarm setting, a too-far flag plus an integer volume, inside a message tagged with
 * the AlarmSet command type.
 */
using SAPI_Lib.Message;

namespace SAPI_Lib.Message {
    public struct AlarmSetStruct {
        public bool TooFar;
        public int Volume;

        public AlarmSetStruct(bool too_far, int volume) {
            this.TooFar = too_far;
            this.Volume = volume;
        }
    }

    public class AlarmSetMsg : SapiMessage {
        public AlarmSetStruct AlarmSet;

        public AlarmSetMsg() : base(CommandType.AlarmSet) { }
    }
}
