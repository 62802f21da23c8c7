/*
 * Holds one measurement record and its wrapper message, with text output and equality built by
 * walking the struct's public fields through reflection. DataMsg bundles a StatusStruct, a
 * DataStruct and a list of models under the Data command type. Two read-only JSON converters
 * loosen how InProduction and TerminalId are read: unexpected token types become null or plain
 * text instead of going through the serializer's default conversion. Both ToString and Equals
 * treat the list fields specially, so their contents, not their references, are shown and
 * compared.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SAPI_Lib.Message
{
    public struct DataStruct
    {
        public bool HIMO, NoiseOnly;
        public char Channel;
        public double RxCoilArea, TxCoilArea;
        public double OnTime, PeriodTime, GainSwitchTime;
        public double TxRegOutVolt;
        public double TxHPInVolt;
        public double TxLPInVolt;
        public double TxCur;
        public uint NTransients, NGates;
        public uint MsSinceStart;
        public List<ushort> TxTemp;

        public List<double> FGTime;
        public List<double> TransiententAverage;
        public List<double> TransientSTD;
        public List<double> GateCenterTime;
        public List<double> RhoA;
        public double? CoilDistanceBField;
        public double? BFieldGate;

        /// <summary>
        /// Any JSON token other than a boolean leaves InProduction null.
        /// </summary>
        [JsonConverter(typeof(OptionalBoolConverter))]
        public bool? InProduction;

        /// <summary>
        /// Non-string JSON values are kept as text, e.g. the number 42 becomes "42".
        /// </summary>
        [JsonConverter(typeof(OptionalTextConverter))]
        public string TerminalId;

        /// <summary>
        /// Appends "Name: value; " for each public field; lists print as comma-joined elements,
        /// e.g. TxTemp holding 30 and 31 gives "TxTemp: 30,31; ", and a null list gives "[null]".
        /// </summary>
        public override string ToString()
        {
            var tostring = "";
            var fields = GetType().GetFields();
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(List<ushort>))
                {
                    var value = field.GetValue(this);
                    if (value == null)
                        tostring += $"{field.Name}: [null]; ";
                    else
                    {
                        var vallist = value as List<ushort>;
                        tostring += $"{field.Name}: {string.Join(",", vallist.ToArray())}; ";
                    }

                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var value = field.GetValue(this);
                    if (value == null)
                        tostring += $"{field.Name}: [null]; ";
                    else
                    {
                        var vallist = value as List<double>;
                        tostring += $"{field.Name}: {string.Join(",", vallist.ToArray())}; ";
                    }
                }
                else
                {
                    // Scalars use their default string form with current-culture formatting; a
                    // null nullable such as CoilDistanceBField prints nothing after the colon.
                    tostring += $"{field.Name}: {field.GetValue(this)}; ";
                }
            }
            return tostring;
        }

        public static bool Equals(DataStruct s1, DataStruct s2)
        {
            return s1.Equals(s2);
        }

        /// <summary>
        /// Only a boxed DataStruct can match; any other object, null included, returns false.
        /// </summary>
        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is DataStruct)
            {
                var other = (DataStruct)obj;
                return this.Equals(other);
            }
            return false;
        }

        /// <summary>
        /// Compares every public field by value and returns false at the first mismatch.
        /// </summary>
        public bool Equals(DataStruct other)
        {
            foreach (System.Reflection.FieldInfo field in typeof(DataStruct).GetFields())
            {
                if (field.FieldType == typeof(List<ushort>))
                {
                    var thisval = field.GetValue(this) as List<ushort>;
                    var otherval = field.GetValue(other) as List<ushort>;
                    // Two null lists count as equal; one null and one populated list do not; two
                    // non-null lists must hold the same elements in the same order.
                    if(thisval == null || otherval == null)
                    {
                        if (thisval != otherval)
                            return false;
                    } else if (!Enumerable.SequenceEqual(thisval, otherval))
                        { return false; }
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
                    // Other fields are boxed and compared with Object.Equals, so strings compare
                    // by content and two unset nullables are equal.
                    if (!Object.Equals(field.GetValue(this), field.GetValue(other)))
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Data reply carrying both the instrument status and the measurement; Models is not part of
    /// the text form.
    /// </summary>
    public class DataMsg : SapiMessage {
        public StatusStruct Status;
        public DataStruct Data;
        public List<ModelsStruct> Models;

        public DataMsg() : base(CommandType.Data) {
            
        }

        public override string ToString()
        {
            // Status text comes first, then the measurement text, separated by one space.
            return Status.ToString() + " " + Data.ToString();
        }
    }

    /// <summary>
    /// Reads InProduction leniently; CanWrite is false, so the serializer writes the value itself
    /// and WriteJson is not reached.
    /// </summary>
    sealed internal class OptionalBoolConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool?);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Boolean && reader.Value is bool value)
            {
                return value;
            }

            // Skip moves past a whole object or array, so a non-boolean nested value doesn't leave
            // the reader mid-structure; strings, numbers and null all end as null.
            reader.Skip();
            return null;
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException("OptionalBoolConverter is read only.");
        }
    }

    sealed internal class OptionalTextConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Loading the token consumes the full value, nested content included, before its type
            // is inspected.
            var token = JToken.Load(reader);
            switch (token.Type)
            {
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    // Compact JSON with surrounding quotes trimmed: true becomes "true", while
                    // {"a":1} stays {"a":1} because it neither starts nor ends with a quote.
                    return token.ToString(Newtonsoft.Json.Formatting.None).Trim('"');
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException("OptionalTextConverter is read only.");
        }
    }
}
