/*
 * Carries an open-ended set of typed attributes keyed by EnumParameter. Each PValue is a tagged
 * value: one type byte, then the value in the width that tag selects, so writer and reader switch
 * on the same tag. Parameter wraps a dictionary whose indexer returns an Int 0 value for a missing
 * key instead of throwing. Besides the normal message path, SerializeInfo and DeserializeInfo pack
 * the message type, version and body into a base64 string and restore them from one.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncExtendedInfo : SMessage
    {
        /// <summary>
        /// Keys are written as UInt16, matching this enum's ushort base type.
        /// </summary>
        public enum EnumParameter : ushort
        {
            FileAttributes = 0x0001,
            FileCreated = 0x0002,

            //XDSStore
            XDSStoreSize = 400
        }

        /// <summary>
        /// Each tag's numeric value is what goes on the wire as a single byte, so changing one
        /// stops earlier payloads from being read correctly.
        /// </summary>
        public enum EnumValueType : byte
        {
            Byte = 0x01,
            Int = 0x0A,
            Long = 0x10,
            Decimal = 0x14,
            String = 0x1E,
            ByteArray = 0x20
        }

        public class PValue
        {
            public EnumValueType ValueType;

            //object types have to be simple as all are converted to binary form.
            object gObj;

            public double Number
            {
                get
                {
                    return Convert.ToDouble(gObj);
                }
            }

            /// <summary>
            /// The as-cast returns null when the stored value is not a string; Bytes behaves the
            /// same way for byte arrays.
            /// </summary>
            public string String
            {
                get
                {
                    return gObj as string;
                }
            }

            public Byte[] Bytes
            {
                get
                {
                    return gObj as byte[];
                }
            }

            /// <summary>
            /// Reads the tag byte, then the value for that tag; an unrecognised tag reads nothing
            /// more and leaves the value null.
            /// </summary>
            public PValue(iStream payload)
            {
                ValueType = (EnumValueType)payload.ToByte();
                switch (ValueType)
                {
                    case EnumValueType.Byte:
                        gObj = payload.ToByte();
                        break;

                    case EnumValueType.Int:
                        gObj = payload.ToInt32();
                        break;

                    case EnumValueType.Long:
                        gObj = payload.ToInt64();
                        break;

                    case EnumValueType.Decimal:
                        gObj = payload.ToDouble();
                        break;

                    case EnumValueType.String:
                        gObj = payload.ToString();
                        break;

                    case EnumValueType.ByteArray:
                        gObj = payload.ToBytes();
                        break;
                }
            }

            /// <summary>
            /// Each typed constructor fixes the tag from the C# type of its argument, so a literal
            /// 0 selects the Int overload.
            /// </summary>
            public PValue(byte v)
            {
                ValueType = EnumValueType.Byte;
                gObj = v;
            }

            public PValue(int v)
            {
                ValueType = EnumValueType.Int;
                gObj = v;
            }

            public PValue(long v)
            {
                ValueType = EnumValueType.Long;
                gObj = v;
            }

            public PValue(double v)
            {
                ValueType = EnumValueType.Decimal;
                gObj = v;
            }

            public PValue(string v)
            {
                ValueType = EnumValueType.String;
                gObj = v;
            }

            public PValue(Byte[] v)
            {
                ValueType = EnumValueType.ByteArray;
                gObj = v;
            }

            /// <summary>
            /// Mirrors the reading constructor: the tag byte first, then the value in the width the
            /// tag selects.
            /// </summary>
            public void Serialize(iStream payload)
            {
                payload.Add((byte)ValueType);
                switch (ValueType)
                {
                    case EnumValueType.Byte:
                        payload.Add((byte)gObj);
                        break;

                    case EnumValueType.Int:
                        payload.Add((int)gObj);
                        break;

                    case EnumValueType.Long:
                        payload.Add((long)gObj);
                        break;

                    case EnumValueType.Decimal:
                        payload.Add((double)gObj);
                        break;

                    case EnumValueType.String:
                        payload.Add((string)gObj);
                        break;

                    case EnumValueType.ByteArray:
                        payload.Add((byte[])gObj);
                        break;
                }
            }
        }

        public class Parameter : Dictionary<EnumParameter, PValue>
        {
            /// <summary>
            /// Hides the base indexer: reading a missing key returns a new Int PValue of 0 without
            /// adding it, so Number gives 0 and String and Bytes give null. Setting adds or
            /// overwrites through the base indexer.
            /// </summary>
            new public PValue this[EnumParameter key]
            {
                get
                { 
                    PValue retVal = null;
                    if (!TryGetValue(key, out retVal))
                    {
                        retVal = new PValue(0);
                    }
                    return retVal;
                }

                set
                {
                    base[key] = value;
                }
            }
        }

        public Parameter Info;

        public SyncExtendedInfo()
        {
            MsgType = EnumMsgType.SyncExtendedInfo;
            Info = new Parameter();
        }

        /// <summary>
        /// A null or empty string leaves Info empty; otherwise DeserializeInfo decodes it and also
        /// overwrites MsgType and MsgVersion.
        /// </summary>
        public SyncExtendedInfo(string base64Str)
        {
            MsgType = EnumMsgType.SyncExtendedInfo;
            Info = new Parameter();
            if ((base64Str != null) && (base64Str != ""))
            {
                DeserializeInfo(base64Str);
            }
        }

        /// <summary>
        /// Writes an Int32 entry count, then for each entry its key as UInt16 followed by its
        /// tagged value; a null Info is sent as a count of 0.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (Info != null)
            {
                payload.Add(Info.Count);
                foreach (KeyValuePair<EnumParameter, PValue> kv in Info)
                {
                    payload.Add((UInt16)kv.Key);
                    kv.Value.Serialize(payload);
                }
            }
            else
            {
                payload.Add(0);
            }
        }

        /// <summary>
        /// Adds to the existing Info without clearing it, and Dictionary.Add throws on a key
        /// already present, so a repeated key in the stream, or a key the instance already holds,
        /// throws.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            int count = payload.ToInt32();
            for (int i = 0; i < count; i++)
            {
                EnumParameter prm = (EnumParameter)payload.ToUInt16();
                Info.Add(prm, new PValue(payload));
            }
        }

        /// <summary>
        /// Packs MsgType, MsgVersion and the body into a fresh stream and returns it as base64;
        /// DeserializeInfo reads the type as UInt16 and the version as a byte, so this header order
        /// must stay the same.
        /// </summary>
        public string SerializeInfo()
        {
            iStream s = new iStream();
            s.Add(MsgType);
            s.Add(MsgVersion);
            serialize(s);
            return s.ExportToBase64String();
        }

        public void DeserializeInfo(string base64Str)
        {
            iStream s = new iStream(base64Str);
            // Rewinds to the start so the header written by SerializeInfo is read before the body.
            s.Position = 0;
            MsgType = s.ToUInt16();
            MsgVersion = s.ToByte();
            deserialize(s);
        }
    }
}
