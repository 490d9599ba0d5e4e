/*
 * Defines the Exchange cache-item, object-header and object-data messages. Each class writes its
 * fields in serialize and reads them back in deserialize in exactly the same order and with the
 * same widths, so a field added to one method must be added at the same place in the other. The
 * parameterless constructors fix the message type, while the stream and transport constructors
 * fill the object by deserializing instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Common.Messaging.Sync {
    /// <summary>
    /// Item making the Client think it's a new item.
    /// </summary>
    public class RetExchangeCacheItem : SMessage {
        public string User;
        public byte[] ExId;
        public byte[] ExParentId;
        public DateTime Modified;
        public EnumCacheItemType ItemType;
        public EnumQueueAction Action;

        public RetExchangeCacheItem() {
            MsgType = 411;
        }

        public RetExchangeCacheItem(MemoryStream stream) {
            Deserialize(stream);
        }

        protected override void serialize(iStream payload) {
            payload.Add(User);
            payload.Add(ExId);
            payload.Add(ExParentId);
            payload.Add(Modified);
            // ItemType travels as one byte and Action as a ushort, so only enum values that fit
            // those widths round-trip.
            payload.Add((byte)ItemType);
            payload.Add((ushort)Action);
        }

        protected override void deserialize(iStream payload) {
            User = payload.ToString();
            ExId = payload.ToBytes();
            ExParentId = payload.ToBytes();
            Modified = payload.ToDateTime();
            ItemType = (EnumCacheItemType)payload.ToByte();
            Action = (EnumQueueAction)payload.ToUInt16();
        }
    }

    /// <summary>
    /// Get Message header/info from client, if item it's user folder, it will contain it all as it is fast anyway.
    /// 
    /// We expect client to reply with RetExchangeObjHeader
    /// </summary>
    public class GetExchangeObjHeader : SMessage {
        // outlook properties retrieved via MAPI
        public byte[] ExId;
        public string User;
        public bool Processed;
        public bool NoChange;

        // some additional data
        public long StoreId;
        public long ParentStoreId;

        public long Size;

        public byte[] Md5;

        public GetExchangeObjHeader() {
            // Unlike its neighbours, this type comes from EnumMsgType rather than from a literal
            // number.
            MsgType = EnumMsgType.GetExchangeObjHeader;
        }

        /// <summary>
        /// Only the transport's Payload stream is used; the header fields the transport parses are
        /// not consulted.
        /// </summary>
        public GetExchangeObjHeader(SMsgTransport t) {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload) {
            payload.Add(ExId);
            payload.Add(User);
            payload.Add(Processed);
            payload.Add(NoChange);

            // some additional data
            payload.Add(StoreId);
            payload.Add(ParentStoreId);

            payload.Add(Size);
            payload.Add(Md5);
        }

        protected override void deserialize(iStream payload) {
            ExId = payload.ToBytes();
            User = payload.ToString();
            Processed = payload.ToBool();
            NoChange = payload.ToBool();

            // some additional data
            StoreId = payload.ToInt64();
            ParentStoreId = payload.ToInt64();

            Size = payload.ToInt64();
            Md5 = payload.ToBytes();
        }
    }

    public class RetExchangeObjHeader : SMessage {
        public long StoreId;
        public byte[] ExId;
        public Dictionary<string, string> Parameters;
        public DateTime Modified;
        public long Size;
        public byte[] Md5;
        public bool HaveError;
        /// <summary>
        /// Message defaults to an empty string rather than null on newly built replies.
        /// </summary>
        public string Message = "";

        public RetExchangeObjHeader() {
            MsgType = 413;
        }

        public RetExchangeObjHeader(MemoryStream stream) {
            Deserialize(stream);
        }

        protected override void serialize(iStream payload) {
            payload.Add(StoreId);
            payload.Add(ExId);
            // A null dictionary is written as count -1 so the reader can tell it apart from an
            // empty one, which is written as 0.
            if (Parameters == null) {
                payload.Add(-1);
            } else {
                payload.Add(Parameters.Count);
                foreach (KeyValuePair<string, string> kvp in Parameters) {
                    payload.Add(kvp.Key);
                    payload.Add(kvp.Value);
                }
            }
            payload.Add(Modified);
            payload.Add(Size);
            payload.Add(Md5);
            payload.Add(HaveError);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload) {
            StoreId = payload.ToInt64();
            ExId = payload.ToBytes();

            int count = payload.ToInt32();
            // Count 0 yields an empty dictionary; -1, or any lower value, leaves Parameters
            // untouched, which is null on a freshly constructed message.
            if (count > -1) {
                Parameters = new Dictionary<string, string>();
                for (int i = 0; i < count; i++) {
                    // C# evaluates arguments left to right, so the key is read before the value; a
                    // repeated key in the stream makes Add throw.
                    Parameters.Add(payload.ToString(), payload.ToString());
                }
            }

            Modified = payload.ToDateTime();
            Size = payload.ToInt64();
            Md5 = payload.ToBytes();

            HaveError = payload.ToBool();
            Message = payload.ToString();
        }

        /// <summary>
        /// Feeds ExId, Parameters, Modified and Size into a running MD5, encoded the same way
        /// serialize writes them, so StoreId, the stored Md5, HaveError and Message do not affect
        /// the hash.
        /// </summary>
        public void AppendMd5(System.Security.Cryptography.MD5 hasher) {

            var payload = new iStream();
            payload.Add(ExId);

            if (Parameters == null) {
                payload.Add(-1);
            } else {
                payload.Add(Parameters.Count);
                foreach (KeyValuePair<string, string> kvp in Parameters) {
                    payload.Add(kvp.Key);
                    payload.Add(kvp.Value);
                }
            }

            payload.Add(Modified);
            payload.Add(Size);

            var data = payload.ExportToBytes();
            // TransformBlock only appends, so several headers can be folded into one digest; the
            // caller must call TransformFinalBlock on the hasher before reading its Hash.
            hasher.TransformBlock(data, 0, data.Length, null, 0);
        }
    }

    /// <summary>
    /// Send objs data to client.
    /// </summary>
    public class RetExchangeObjData : SMessage {
        public long StoreId;
        public byte[] Data;

        public RetExchangeObjData() {
            MsgType = 415;
        }

        public RetExchangeObjData(MemoryStream stream) {
            Deserialize(stream);
        }

        protected override void serialize(iStream payload) {
            payload.Add(StoreId);
            payload.Add(Data);
        }

        protected override void deserialize(iStream payload) {
            StoreId = payload.ToInt64();
            Data = payload.ToBytes();
        }
    }
}
