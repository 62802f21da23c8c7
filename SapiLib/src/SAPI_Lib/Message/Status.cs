/*
 * Holds the instrument status snapshot and the message that carries it under the Status command
 * type. StatusStruct mixes GPS start and stop readings, battery levels, identity strings, limit
 * lists and timestamps. Its ToString and Equals walk the public fields by reflection, printing and
 * comparing list contents element by element and everything else through default formatting and
 * Object.Equals. List<int> and List<double> are the two list types given this special handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SAPI_Lib.Message
{
    public struct StatusStruct
    {
        public ushort BoxID;
        public ushort GPSModeStart;
        public ushort GPSModeStop;
        public ushort GPSNumSat;
        public ushort GPSQuality;
        public int LineNo;
        public int StationNo;

        public bool GPSLockStart, GPSLockStop, InversionAllowed, InversionEnabled;
        public char TxRx;

        public double RxBatteryVolt, RxBatteryCharge, TxBatteryCharge;
        public double GPSSpeedStart, GPSCOGStart, GPSLatitudeStart, GPSLongitudeStart, GPSAltitudeStart;
        public double GPSSpeedStop, GPSCOGStop, GPSLatitudeStop, GPSLongitudeStop, GPSAltitudeStop;
        
        public string LoadedScript;
        public string ProjectName;
        public string InstrumentType, DisplayType;
        public string FirmwareVersion;
        public string SAPIVersion;

        public List<double> LMCurrLimits, HMCurrLimits;
        public List<int> TempLimits;
        public List<double> MeasTimeValues;

        public DateTime GPSTimeStart, GPSTimeStop, LicenseExpiration;

        /// <summary>
        /// Appends "Name: value; " per public field; TempLimits holding 10 and 60 gives
        /// "TempLimits: 10,60; ", a null list gives "[null]", and a null string prints nothing
        /// after the colon.
        /// </summary>
        public override string ToString()
        {
            var tostring = "";
            var fields = GetType().GetFields();
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(List<int>))
                {
                    var value = field.GetValue(this);
                    if (value == null)
                        tostring += $"{field.Name}: [null]; ";
                    else {
                        var vallist = value as List<int>;
                        tostring += $"{field.Name}: {string.Join(",", vallist.ToArray())}; ";
                    }
                    
                } else if (field.FieldType == typeof(List<double>))
                {
                    var value = field.GetValue(this);
                    if (value == null)
                        tostring += $"{field.Name}: [null]; ";
                    else {
                        var vallist = value as List<double>;
                        tostring += $"{field.Name}: {string.Join(",", vallist.ToArray())}; ";
                    }
                }
                else
                {
                    // Doubles and DateTimes are formatted with the current culture, so the text
                    // can differ between machines.
                    tostring += $"{field.Name}: {field.GetValue(this)}; ";
                }
            }
            return tostring;
        }

        public static bool Equals(StatusStruct s1, StatusStruct s2)
        {
            return s1.Equals(s2);
        }

        /// <summary>
        /// Returns false for null or for any object that isn't a StatusStruct.
        /// </summary>
        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if(obj is StatusStruct)
            {
                var other = (StatusStruct)obj;
                return this.Equals(other);
            }
            return false;
        }

        /// <summary>
        /// Field-by-field value equality that stops at the first difference.
        /// </summary>
        public bool Equals(StatusStruct other)
        {
            foreach(System.Reflection.FieldInfo field in typeof(StatusStruct).GetFields())
            {
                if (field.FieldType == typeof(List<int>))
                {
                    var thisval = field.GetValue(this) as List<int>;
                    var otherval = field.GetValue(other) as List<int>;
                    // Null matches only null; two non-null lists must hold the same elements in
                    // the same order.
                    if (thisval == null || otherval == null)
                    {
                        if (thisval != otherval)
                            return false;
                    }
                    else if (!Enumerable.SequenceEqual(thisval, otherval))
                        return false;
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var thisval = field.GetValue(this) as List<double>;
                    var otherval = field.GetValue(other) as List<double>;
                    if (thisval == null || otherval == null)
                    {
                        if (thisval != otherval)
                            return false;
                    }
                    else if (!Enumerable.SequenceEqual(thisval, otherval))
                        return false;
                }
                else
                {
                    // Strings compare by content and DateTimes by ticks, so a differing
                    // DateTimeKind alone does not make two values unequal.
                    if (!Object.Equals(field.GetValue(this), field.GetValue(other)))
                        return false;
                }
            }
            return true;
        }
    }

    public class StatusMsg : SapiMessage {
        public StatusStruct Status;

        public StatusMsg() : base(CommandType.Status) { }

        /// <summary>
        /// Only the status struct's text is shown.
        /// </summary>
        public override string ToString()
        {
            return Status.ToString();
        }
    }
}
