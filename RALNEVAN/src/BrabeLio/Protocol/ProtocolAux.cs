/*
 * Holds a protocol's auxiliary settings: transmitter and moment sequences, save-stack type, active
 * channel and moment, three GPS positions with a GPS_InUse value, and two auxiliary device
 * positions. The reader constructor takes them from a section named "Aux" or "AUX" and adds each
 * read's result to a message collection. The second constructor assigns every field directly.
 */
using System.Numerics;

namespace BrabeLio.Protocol
{
    public class ProtocolAux
    {
        public int[] TxOnSequence, MomentSequence;
        public int SaveStackType;
        public string ActiveChannel, ActiveMoment;
        public Vector3 GPS0_XYZPos, GPS1_XYZPos, GPS2_XYZPos;
        public int GPS_InUse;
        public Vector3 AuxDevice1_XYZPos, AuxDevice2_XYZPos;
        public ProtocolAux(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            // The mixed-case name is tried first and the all-caps spelling is the fallback;
            // whichever exists is used for every read below.
            string section = "Aux";
            if (messages == null)
                messages = new ProtocolMessageCollection();
            if(!reader.HasSection(section))
            {
                if(reader.HasSection("AUX"))
                {
                    section = "AUX";
                } else
                {
                    messages.Add(ProtocolMessage.SectionError("Aux"));
                    // Throws a ProtocolLoadException here, so no field is read; the text also
                    // carries any errors already in a caller-supplied collection.
                    messages.ThrowErrros();
                }

            }
            messages.Message = reader.TryGetArray<int>(section, "TxOnSequence", out TxOnSequence);
            messages.Message = reader.TryGetArray<int>(section, "MomentSequence", out MomentSequence);
            messages.Message = reader.TryGetInteger(section, "SaveStackType", out SaveStackType);
            messages.Message = reader.TryGet(section, "ActiveChannel", out ActiveChannel);
            // Get returns a non-empty default for a missing key, so an absent ActiveMoment becomes
            // "LMHM" without adding a message.
            ActiveMoment = reader.Get(section, "ActiveMoment", "LMHM");

            // A nonzero default makes GetInteger absorb a missing or unparsable value, so
            // GPS_InUse quietly falls back to 0.
            GPS_InUse = reader.GetInteger(section, "GPS_InUse", 0);
            messages.Message = reader.TryGetVector3(section, "GPS0_XYZPos", out GPS0_XYZPos);
            // Before version 4.3, a failed position read is dropped from the messages, so these
            // positions are optional there and stay Vector3.Zero. The version checked is the
            // reader's configured one, not its Meta section.
            if (reader.VersionOlderThan(4, 3)) { messages.RemoveLastIfError(); }
            messages.Message = reader.TryGetVector3(section, "GPS1_XYZPos", out GPS1_XYZPos);
            if (reader.VersionOlderThan(4, 3)) { messages.RemoveLastIfError(); }
            messages.Message = reader.TryGetVector3(section, "GPS2_XYZPos", out GPS2_XYZPos);
            if (reader.VersionOlderThan(4, 3)) { messages.RemoveLastIfError(); }
            messages.Message = reader.TryGetVector3(section, "AuxDevice1_XYZPos", out AuxDevice1_XYZPos);
            if (reader.VersionOlderThan(4, 3)) { messages.RemoveLastIfError(); }
            messages.Message = reader.TryGetVector3(section, "AuxDevice2_XYZPos", out AuxDevice2_XYZPos);
            if (reader.VersionOlderThan(4, 3)) { messages.RemoveLastIfError(); }
        }

        /// <summary>
        /// Keeps the arguments as given, without checks; the arrays are held by reference.
        /// </summary>
        public ProtocolAux(int[] txOnSequence, int[] momentSequence, int saveStackType, string activeChannel, string activeMoment, Vector3 gPS0_XYZPos, Vector3 gPS1_XYZPos, Vector3 gPS2_XYZPos, int gPS_InUse, Vector3 auxDevice1_XYZPos, Vector3 auxDevice2_XYZPos)
        {
            TxOnSequence = txOnSequence;
            MomentSequence = momentSequence;
            SaveStackType = saveStackType;
            ActiveChannel = activeChannel;
            ActiveMoment = activeMoment;
            GPS0_XYZPos = gPS0_XYZPos;
            GPS1_XYZPos = gPS1_XYZPos;
            GPS2_XYZPos = gPS2_XYZPos;
            GPS_InUse = gPS_InUse;
            AuxDevice1_XYZPos = auxDevice1_XYZPos;
            AuxDevice2_XYZPos = auxDevice2_XYZPos;
        }
    }
}
