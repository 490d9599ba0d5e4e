/*
 * Defines the ClientMsExchange group of messages, covering cache path configuration, change
 * notices, consistency checks, log entries, queue processing, item updates and deletes, scans,
 * shutdown and utility commands. Every class derives from IMessage. Most have two constructors:
 * one sets MsgType and the fields for sending, and the other rebuilds the fields from a received
 * transport's Payload through Deserialize. serialize writes the fields to an iStream one after
 * another, and deserialize reads them back in exactly that order, so the two must always change
 * together. Messages without fields send an empty payload, so only their type carries meaning.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Machine.Messaging;

namespace MeltaLio.Client.Api.Messaging.Info.ClientMsExchange
{
    #region MsExchange Messages 
    #region ClientExServiceConfig

    /// <summary>
    /// Carries a single string, CachePath, as its whole payload.
    /// </summary>
    public class ClientExServiceConfig : IMessage
    {
        public string CachePath;

        public ClientExServiceConfig(string path)
        {
            MsgType = 705;
            CachePath = path;
        }

        /// <summary>
        /// Builds the message from a received transport; CachePath comes only from the payload.
        /// </summary>
        public ClientExServiceConfig(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(CachePath);
        }

        protected override void deserialize(iStream payload)
        {
            // Reads the one string serialize wrote, because the payload holds nothing else.
            CachePath = payload.ToString();
        }
    }

    #endregion
    #region ClientExChangeNotify

    /// <summary>
    /// Has no fields and no transport constructor, so the message type alone tells the receiver
    /// what happened.
    /// </summary>
    public class ClientExChangeNotify : IMessage
    {
        public ClientExChangeNotify()
        {
            MsgType = 704;
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }

    #endregion
    #region ClientExCheck

    /// <summary>
    /// Carries only Count, an unsigned 64-bit value.
    /// </summary>
    public class ClientExCheck_GetItemCount : IMessage
    {
        public ulong Count;

        public ClientExCheck_GetItemCount(ulong count)
        {
            MsgType = 730;
            Count = count;
        }

        public ClientExCheck_GetItemCount(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Count);
        }

        protected override void deserialize(iStream payload)
        {
            // Must read with ToUInt64 to match the ulong written by serialize; a different width
            // would shift the payload.
            Count = payload.ToUInt64();
        }
    }
    /// <summary>
    /// Pairs a page size with an Md5 byte array. PageSize is written first and must also be read
    /// first.
    /// </summary>
    public class ClientExCheck_GetTotalMd5 : IMessage
    {
        public int PageSize;
        public byte[] Md5;

        public ClientExCheck_GetTotalMd5(int pageSize, byte[] md5)
        {
            MsgType = 731;
            PageSize = pageSize;
            Md5 = md5;
        }

        public ClientExCheck_GetTotalMd5(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(PageSize);
            payload.Add(Md5);
        }

        protected override void deserialize(iStream payload)
        {
            PageSize = payload.ToInt32();
            Md5 = payload.ToBytes();
        }
    }
    /// <summary>
    /// Has no fields, so its payload is empty in both directions.
    /// </summary>
    public class ClientExCheck_CreateCopy : IMessage
    {
        public ClientExCheck_CreateCopy()
        {
            MsgType = 732;
        }

        public ClientExCheck_CreateCopy(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }
    /// <summary>
    /// Has no fields, so the payload is empty and only the message type is meaningful.
    /// </summary>
    public class ClientExCheck_RemoveUnchecked : IMessage
    {
        public ClientExCheck_RemoveUnchecked()
        {
            MsgType = 733;
        }

        public ClientExCheck_RemoveUnchecked(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }

    /// <summary>
    /// Sends a sync id, the item's ExId, its parent's ExId and an Md5 array. Both ids travel as raw
    /// byte arrays taken from ExId.Bytes.
    /// </summary>
    public class ClientExCheck_ItemMd5 : IMessage
    {
        public long SyncId;
        public Common.Machine.DataInterfaces.MsExchange.ExId ExId;
        public Common.Machine.DataInterfaces.MsExchange.ExId ExParentId;
        public byte[] Md5;

        public ClientExCheck_ItemMd5(long syncId, Common.Machine.DataInterfaces.MsExchange.ExId exId, Common.Machine.DataInterfaces.MsExchange.ExId exParent, byte[] md5)
        {
            MsgType = 734;
            SyncId = syncId;
            ExId = exId;
            ExParentId = exParent;
            Md5 = md5;
        }

        public ClientExCheck_ItemMd5(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
            // ExId and ExParentId must both be set before serializing, because their Bytes are
            // read here without a null check.
            payload.Add(ExId.Bytes);
            payload.Add(ExParentId.Bytes);
            payload.Add(Md5);
        }

        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
            // Each ExId is rebuilt from the byte array in the same position serialize wrote it:
            // item first, then parent.
            ExId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            ExParentId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            Md5 = payload.ToBytes();
        }
    }
    #endregion
    #region ClientExLog

    /// <summary>
    /// The sending constructor sets only the type, so the caller fills SyncId, LogType, Name, Path
    /// and Message before the message is sent.
    /// </summary>
    public class ClientExLog : IMessage
    {
        public long SyncId;
        public Common.Logging.EnumLogType LogType;
        public string Name;
        public string Path;
        public string Message;

        public ClientExLog()
        {
            MsgType = 702;
        }

        public ClientExLog(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
            // LogType travels as an int and is cast back on receipt, so both ends must use the
            // same EnumLogType values.
            payload.Add((int)LogType);
            payload.Add(Name);
            payload.Add(Path);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
            LogType = (Common.Logging.EnumLogType)payload.ToInt32();
            Name = payload.ToString();
            Path = payload.ToString();
            Message = payload.ToString();
        }
    }

    #endregion
    #region ClientExProcessing_GetNextQueueItems

    /// <summary>
    /// Sends the Max count together with an optional list of QueueItems, each packed as one byte
    /// array.
    /// </summary>
    public class ClientExProcessing_GetNextQueueItems : IMessage
    {
        public int Max = 1;
        public List<Client.Api.Sync.MsExchange.Item.QueueItem> Items;
        
        public ClientExProcessing_GetNextQueueItems(int max)
        {
            Max = max;
            MsgType = 720;
        }

        public ClientExProcessing_GetNextQueueItems(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }
            
        protected override void serialize(iStream payload)
        {
            payload.Add(Max);
            // A null list is written as count -1, so the receiver can tell "no list" apart from an
            // empty list, which is written as count 0.
            if (Items == null)
            {
                payload.Add(-1);
            }
            else
            {
                payload.Add(Items.Count);
                // Each item is written as a ToBytes array after the count. For example, three
                // items give Max, then 3, then three arrays.
                foreach (var i in Items)
                {
                    byte[] qi = i.ToBytes();
                    payload.Add(qi);
                }
            }
        }

        protected override void deserialize(iStream payload)
        {
            Max = payload.ToInt32();
            int count = payload.ToInt32();
            // The -1 check mirrors serialize, restoring null rather than an empty list.
            if (count == -1)
            {
                Items = null;
            }
            else
            {                
                Items = new List<Client.Api.Sync.MsExchange.Item.QueueItem>();
                for (int i = 0; i < count; i++)
                {
                    // Each QueueItem is rebuilt from its own byte array, read once per counted
                    // entry.
                    Client.Api.Sync.MsExchange.Item.QueueItem qi = new Client.Api.Sync.MsExchange.Item.QueueItem(payload.ToBytes());
                    Items.Add(qi);
                }
            }
        }
    }

    #endregion
    #region ClientExProcessing_GetFullItem

    /// <summary>
    /// Names the domain, server and user, plus the QueueItem whose full data is wanted.
    /// </summary>
    public class ClientExProcessing_GetFullItem : IMessage
    {
        public string Domain;
        public string Server;
        public string User;
        public Client.Api.Sync.MsExchange.Item.QueueItem QItem;

        public ClientExProcessing_GetFullItem(string domain, string server, string user, Client.Api.Sync.MsExchange.Item.QueueItem item)
        {
            MsgType = 721;
            Domain = domain;
            Server = server;
            User = user;
            QItem = item;
        }

        public ClientExProcessing_GetFullItem(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }
            
        protected override void serialize(iStream payload)
        {
            payload.Add(Domain);
            payload.Add(Server);
            payload.Add(User);
            // QItem must be set before serializing, because it is flattened with ToBytes without a
            // null check.
            payload.Add(QItem.ToBytes());
        }

        protected override void deserialize(iStream payload)
        {
            Domain = payload.ToString();
            Server = payload.ToString();
            User = payload.ToString();
            QItem = new Client.Api.Sync.MsExchange.Item.QueueItem(payload.ToBytes());
        }
    }

    #endregion
    #region ClientExProcessing_RetFullItem

    /// <summary>
    /// Flattens a FullItem field by field, because the item itself is not serialized as one unit.
    /// </summary>
    public class ClientExProcessing_RetFullItem : IMessage
    {
        public Client.Api.Sync.MsExchange.Item.FullItem Item;

        public ClientExProcessing_RetFullItem(Client.Api.Sync.MsExchange.Item.FullItem item)
        {
            MsgType = 722;
            Item = item;
        }

        public ClientExProcessing_RetFullItem(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }
            
        protected override void serialize(iStream payload)
        {
            payload.Add(Item.ExId.Bytes);
            // A missing parent is written as a null array; deserialize turns a null array back
            // into a null ExParentId.
            payload.Add(Item.ExParentId != null ? Item.ExParentId.Bytes : null);
            // ItemType travels as a single byte and is cast back to EnumCacheItemType on receipt.
            payload.Add((byte)Item.ItemType);
            // Meta is written as a count followed by alternating key and value strings. For
            // example, two entries give 2, k1, v1, k2, v2.
            payload.Add(Item.Meta.Count);
            foreach (var kv in Item.Meta)
            {
                payload.Add(kv.Key);
                payload.Add(kv.Value);
            }
            payload.Add(Item.Modified);
            payload.Add(Item.TnefPath);
            payload.Add(Item.Error);
        }

        protected override void deserialize(iStream payload)
        {
            // Builds a fresh FullItem and a fresh Meta dictionary, so no earlier state carries
            // over.
            Item = new Client.Api.Sync.MsExchange.Item.FullItem();
            Item.ExId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            byte[] exParentB = payload.ToBytes();
            Item.ExParentId = exParentB != null ? new Common.Machine.DataInterfaces.MsExchange.ExId(exParentB) : null;
            Item.ItemType = (Common.Machine.DataInterfaces.MsExchange.EnumCacheItemType)payload.ToByte();
            int count = payload.ToInt32();
            Item.Meta = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = payload.ToString();
                string value = payload.ToString();
                // Dictionary.Add throws ArgumentException on a repeated key, so a payload with
                // duplicate keys fails to deserialize.
                Item.Meta.Add(key, value);            
            }
            Item.Modified = payload.ToDateTime();
            Item.TnefPath = payload.ToString();
            Item.Error = payload.ToString();
        }
    }

    #endregion
    #region ClientExProcessing_UpdateItem

    /// <summary>
    /// Carries both the numeric ids and the ExIds of an item and its parent, along with its type,
    /// modification time, size and Md5.
    /// </summary>
    public class ClientExProcessing_UpdateItem : IMessage
    {
        public long Id;
        public long ParentId;        
        public Common.Machine.DataInterfaces.MsExchange.ExId ExId;
        public Common.Machine.DataInterfaces.MsExchange.ExId ExParentId;
        public Common.Machine.DataInterfaces.MsExchange.EnumCacheItemType Type;
        public DateTime Mod;
        public Int64 Size;
        public byte[] Md5;

        public ClientExProcessing_UpdateItem(long id, long parentId, 
            Common.Machine.DataInterfaces.MsExchange.ExId exId, Common.Machine.DataInterfaces.MsExchange.ExId exParentId, 
            Common.Machine.DataInterfaces.MsExchange.EnumCacheItemType type, DateTime mod, long size, byte[] md5)
        {
            MsgType = 723;
            Id = id;
            ParentId =  parentId;
            ExId = exId;
            ExParentId = exParentId;
            Type = type;
            Mod = mod;
            Size = size;
            Md5 = md5;
        }

        public ClientExProcessing_UpdateItem(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Id);
            payload.Add(ParentId);
            payload.Add(ExId.Bytes);
            // ExId and ExParentId must be non-null here; unlike in RetFullItem, a missing parent
            // is not handled.
            payload.Add(ExParentId.Bytes);
            // Type is narrowed to one byte, matching the ToByte read in deserialize.
            payload.Add((byte)Type);
            payload.Add(Mod);
            payload.Add(Size);
            payload.Add(Md5);
        }

        protected override void deserialize(iStream payload)
        {
            Id = payload.ToInt64();
            ParentId = payload.ToInt64();
            ExId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            ExParentId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            Type = (Common.Machine.DataInterfaces.MsExchange.EnumCacheItemType)payload.ToByte();
            Mod = payload.ToDateTime();
            Size = payload.ToInt64();
            Md5 = payload.ToBytes();
        }
    }

    #endregion
    #region ClientExProcessing_DeleteItem

    /// <summary>
    /// Identifies the item to delete by its parent's ExId and its own ExId.
    /// </summary>
    public class ClientExProcessing_DeleteItem : IMessage
    {        
        public Common.Machine.DataInterfaces.MsExchange.ExId ParentId;
        public Common.Machine.DataInterfaces.MsExchange.ExId Id;

        public ClientExProcessing_DeleteItem(Common.Machine.DataInterfaces.MsExchange.ExId parentId, Common.Machine.DataInterfaces.MsExchange.ExId id)
        {
            MsgType = 724;
            ParentId = parentId;
            Id = id;
        }

        public ClientExProcessing_DeleteItem(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            // The parent is written before the item, the same order as the constructor arguments
            // and the reads in deserialize.
            payload.Add(ParentId.Bytes);
            payload.Add(Id.Bytes);
        }

        protected override void deserialize(iStream payload)
        {
            ParentId = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
            Id = new Common.Machine.DataInterfaces.MsExchange.ExId(payload.ToBytes());
        }
    }


    #endregion
    #region ClientExScan

    /// <summary>
    /// Carries a sync id, domain, server and a single PathFilters string, all sent as they are.
    /// </summary>
    public class ClientExScan : IMessage
    {
        public long SyncId;
        public string Domain;
        public string Server;
        public string PathFilters;

        public ClientExScan(long syncId, string domain, string server, string pathFilters)
        {
            MsgType = 703;
            SyncId = syncId;
            Domain = domain;
            Server = server;
            PathFilters = pathFilters;
        }

        public ClientExScan(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
            payload.Add(Domain);
            payload.Add(Server);
            payload.Add(PathFilters);
        }

        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
            Domain = payload.ToString();
            Server = payload.ToString();
            PathFilters = payload.ToString();
        }
    }

    #endregion
    #region ClientExScanDone

    /// <summary>
    /// Has no fields, so the payload is empty and only the type is meaningful.
    /// </summary>
    public class ClientExScanDone : IMessage
    {
        public ClientExScanDone()
        {
            MsgType = 706;
        }

        public ClientExScanDone(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }

    #endregion
    #region ClientExShutdown

    /// <summary>
    /// Has no fields, so the payload is empty and only the type is meaningful.
    /// </summary>
    public class ClientExShutdown : IMessage
    {
        public ClientExShutdown()
        {
            MsgType = 700;
        }

        public ClientExShutdown(IMsgTransport m)
        {
            Deserialize(m.Payload);
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }

    #endregion
    #region ClientExUtilCommand

    /// <summary>
    /// Carries one free-form string, Str, as its whole payload.
    /// </summary>
    public class ClientExUtilCommand : IMessage
    {
        public string Str;

        public ClientExUtilCommand(string str)
        {
            MsgType = 701;
            Str = str;
        }

        public ClientExUtilCommand(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Str);
        }

        protected override void deserialize(iStream payload)
        {
            Str = payload.ToString();
        }
    }
    #endregion
    #endregion
}
