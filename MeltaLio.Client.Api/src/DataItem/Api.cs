/*
 * Gives a client a request/reply interface for listing, deleting, creating, renaming, moving and
 * rolling back stored items over a shared Connection. Each request method sends one IMsgAes
 * message, and only while the connection is authenticated. Its result is only whether the send
 * happened, because the server's answer arrives later through IMessageArrived. The incoming
 * handler switches on the message type, deserializes the payload into the matching reply type and
 * raises one event. The Api therefore has to be created before requests are made and disposed when
 * it is no longer needed, so the connection stops calling into it.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Security.DataEncryption;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Client.Api;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;
using static MeltaLio.Client.Api.Sync.SyncState;
using MeltaLio.Common.Machine;

namespace MeltaLio.Client.Api.DataItem
{
    public class Api : IDisposable
    {
        /// <summary>
        /// This connection is used to send every request, and its IMessageArrived event feeds every
        /// reply handled here.
        /// </summary>
        private Connection gConn;

        public event MeltaLio.Client.Api.Sync.SyncState.ItemChangedHandler ItemsDataArrived;
        public event ItemActionDelegate ItemDeleted;
        public event ItemActionDelegate ItemCreated;
        public event ItemActionDelegate ItemMoved;
        public event ItemActionDelegate ItemRenamed;
        public event ItemActionDelegate ItemRollingBack;
        public event ItemActionDelegate ItemRollingBackProgress;
        /// <summary>
        /// For the acknowledgement events, done and progress are fixed at true and 1.0. Rollback
        /// start passes progress 0 instead, and the two rollback events pass a sync ID rather than
        /// an item ID.
        /// </summary>
        public delegate void ItemActionDelegate(long itemId, bool ok, string msg, bool done, float progress);

        public Api(Connection c)
        {
            gConn = c;
            gConn.IMessageArrived += new Connection.IMessageArrivedHandler(gConn_IMessageArrived);      
        }
        
        public void Dispose()
        {
            // A new delegate instance removes the handler because delegate equality compares the
            // target and the method.
            gConn.IMessageArrived -= new Connection.IMessageArrivedHandler(gConn_IMessageArrived);
           
        }

        void gConn_IMessageArrived(IMsgTransport msg)
        {
            // Every incoming message is logged, including types that the switch below ignores.
            MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.In);

            // It is a bit tedious to copy all the params out, would be easier to refer to the msgtransport directly
            switch (msg.MsgType)
            {
                    case IMsgType.MachineRetItemsData:  
                    processRetItemsData(msg);
                    break;

                case IMsgType.MachineItemDeleteAck:
                    processItemDeleteAck(msg);
                    break;

                 case IMsgType.MachineItemNewAck:
                    processItemNewAck(msg);
                    break;

                 case IMsgType.MachineItemRenameAck:
                    processItemRenameAck(msg);
                    break;

                 case IMsgType.MachineItemMoveAck:
                    processItemMoveAck(msg);
                    break;

                 case IMsgType.MachineItemRollbackStartAck:
                    processItemRollbackStartAck(msg);
                    break;

                 case IMsgType.MachineItemRetRollbackProgress:
                    processItemRetRollbackProgress(msg);
                    break;
            }
        }

        /// <summary>
        /// When the connection is not authenticated, nothing is sent and the caller gets no signal.
        /// A sent request is answered by MachineRetItemsData, which raises ItemsDataArrived.
        /// </summary>
        public void GetDataItems(long Id)
        {
            if (this.gConn.Authenticated)
            {
                GetItemsData gm = new GetItemsData();
                gm.Id = Id;

                gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }
        }

        /// <summary>
        /// Only Path is set here, so the request's Id keeps its default value.
        /// </summary>
        public void GetDataItems(string folder)
        {            
            if (this.gConn.Authenticated)
            {
                GetItemsData gm = new GetItemsData();
                gm.Path = folder;

                gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }
        }


        /// <summary>
        /// Returns the result of Send, or false when not authenticated. The server's outcome comes
        /// later through ItemDeleted.
        /// </summary>
        public bool Delete(long itemId, string fullPath, bool archive)
        {
            if (this.gConn.Authenticated)
            {
                ItemDelete gm = new ItemDelete();
                gm.ItemId = itemId;
                gm.Archive = archive;
                gm.FullPath = fullPath;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }
            return false;
        }

        /// <summary>
        /// The server's outcome comes later through ItemCreated.
        /// </summary>
        public bool New(long parentId, string parentPath, MeltaLio.Common.Machine.EnumDataItemType itemType, string newName)
        {
            if (this.gConn.Authenticated)
            {
                ItemNew gm = new ItemNew();
                gm.ParentId = parentId;
                gm.Name = newName;
                gm.ItemType = itemType;
                gm.ParentPath = parentPath;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
                
            }

            return false;
        }

        /// <summary>
        /// The server's outcome comes later through ItemRenamed.
        /// </summary>
        public bool Rename(long itemId, long parentId, string existFullPath, string newName)
        {
            if (this.gConn.Authenticated)
            {
                ItemRename gm = new ItemRename();
                gm.ItemId = itemId;
                gm.NewName = newName;
                gm.ItemPath = existFullPath;
                gm.ParentId = parentId;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }

            return false;
        }
        
        /// <summary>
        /// The server's outcome comes later through ItemMoved.
        /// </summary>
        public bool Move(long itemId, string existFullPath, long newParentId, string newParentPath)
        {
            if (this.gConn.Authenticated)
            {
                ItemMove gm = new ItemMove();
                gm.ItemId = itemId;
                gm.NewParentId = newParentId;
                gm.ItemPath = existFullPath;
                gm.NewParentPath = newParentPath;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }

            return false;
        }

        /// <summary>
        /// The acknowledgement raises ItemRollingBack with a SyncId in the item ID slot. That
        /// SyncId is the value to pass to GetRollbackProgress.
        /// </summary>
        public bool Rollback(long itemId, string itemPath, DateTime restorePoint)
        {
            if (this.gConn.Authenticated)
            {
                ItemRollbackStart gm = new ItemRollbackStart();
                gm.ItemId = itemId;
                gm.ItemPath = itemPath;
                gm.RestorePoint = restorePoint;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }

            return false;

        }

        /// <summary>
        /// Each progress reply raises ItemRollingBackProgress with the server's own Done and
        /// Progress values.
        /// </summary>
        public bool GetRollbackProgress(long syncId)
        {
            if (this.gConn.Authenticated)
            {
                ItemGetRollbackProgress gm = new ItemGetRollbackProgress();
                gm.SyncId = syncId;

                return gConn.Send(DataHeader.DataType.IMsgAes, gm);
            }

            return false;

        }

        /// <summary>
        /// Builds a tree one level deep from the reply: a parent node for m.Id, with one child per
        /// returned object.
        /// </summary>
        private void processRetItemsData(IMsgTransport msg)
        {
            // Deserialise
            RetItemsData m = new RetItemsData();
            m.Deserialize(msg.Payload);

            // create a new DataItem at once
            MeltaLio.Client.Api.Sync.SyncState.DataItem myDataItem = new MeltaLio.Client.Api.Sync.SyncState.DataItem(m.Id, -1);

            // create sub items
            myDataItem.SubItems = new List<MeltaLio.Client.Api.Sync.SyncState.DataItem>();
            foreach (ObjectData o in m.Objects)
            {
                MeltaLio.Client.Api.Sync.SyncState.DataItem subItem = new MeltaLio.Client.Api.Sync.SyncState.DataItem(o.Id, m.Id);
                subItem.Name = o.Name;
                subItem.ObjType = o.ObjectType;
                subItem.Size = o.Size;
                subItem.Created = o.FirstSynced;
                subItem.Modified = o.Modified;
                subItem.Deleted = o.Deleted;
                subItem.Archives = new List<DataItemArchive>();

                // Add a new base archive
                DataItemArchive baseArchive = new DataItemArchive();
                baseArchive.Id = 0;
                baseArchive.ItemSize = subItem.Size;
                baseArchive.Modified = subItem.Modified;
                baseArchive.PatchSize = subItem.Size;
                baseArchive.ItemDeleted = subItem.Deleted;
                subItem.Archives.Add(baseArchive);
                foreach (ObjectArchive a in o.Archives)
                {
                    // deserialise archive
                    DataItemArchive archiveData = new DataItemArchive();
                    archiveData.Id = a.Id;
                    archiveData.ItemSize = a.ItemSize;
                    archiveData.Modified = a.Modified;
                    archiveData.PatchSize = a.PatchSize;
                    archiveData.ItemDeleted = a.Deleted;

                    subItem.Archives.Add(archiveData);
                }

                // The event below is raised only after every child has been added, so handlers
                // receive the complete tree.
                myDataItem.SubItems.Add(subItem);
            }

            // Return      
            if (ItemsDataArrived != null) ItemsDataArrived(myDataItem);
        }

        private void processItemDeleteAck(IMsgTransport m)
        {
            ItemDeleteAck im = new ItemDeleteAck();
            im.Deserialize(m.Payload);

            // Done and progress are reported as finished even when Ok is false. A failure is
            // carried only by Ok and Message.
            if (ItemDeleted != null) ItemDeleted(im.ItemId, im.Ok, im.Message, true, 1.0f);

        }

        private void processItemNewAck(IMsgTransport m)
        {
            ItemNewAck im = new ItemNewAck();
            im.Deserialize(m.Payload);

            if (ItemCreated != null) ItemCreated(im.ItemId, im.Ok, im.Message, true, 1.0f);
        }

        private void processItemRenameAck(IMsgTransport m)
        {
            ItemRenameAck im = new ItemRenameAck();
            im.Deserialize(m.Payload);

            if (ItemRenamed != null) ItemRenamed(im.ItemId, im.Ok, im.Message, true, 1.0f);
        }

        private void processItemMoveAck(IMsgTransport m)
        {
            ItemMoveAck im = new ItemMoveAck();
            im.Deserialize(m.Payload);

            if (ItemMoved != null) ItemMoved(im.ItemId, im.Ok, im.Message, true, 1.0f);
        }

        private void processItemRollbackStartAck(IMsgTransport m)
        {
            ItemRollbackStartAck im = new ItemRollbackStartAck();
            im.Deserialize(m.Payload);

            // The SyncId goes in the item ID slot and progress is 0. Further progress comes only
            // through GetRollbackProgress requests.
            if (ItemRollingBack != null) ItemRollingBack(im.SyncId, im.Ok, im.Message, true, 0);
        }

        private void processItemRetRollbackProgress(IMsgTransport m)
        {
            ItemRetRollbackProgress im = new ItemRetRollbackProgress();
            im.Deserialize(m.Payload);

            // This is the only event that passes through the server's own Done flag and Progress
            // value.
            if (ItemRollingBackProgress != null) ItemRollingBackProgress(im.SyncId, im.Ok, im.Message, im.Done, im.Progress);
        }

    }
}
