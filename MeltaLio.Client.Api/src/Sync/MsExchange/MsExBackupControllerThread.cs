/*
 * Drives an Exchange backup sync on top of BackupControllerThread: it starts a scan through the
 * Exchange interface, pulls queued changes in batches and sends each change to the server. The
 * server answers with GetExchangeObjHeader, which either confirms an item, so it is updated or
 * deleted in the local cache, or asks for its full content, streamed as TNEF packets with a
 * running MD5. Once the scan is done and the queue is empty, a master check compares the item
 * count and total MD5 with the server. On a mismatch it pages through the server's checks, removes
 * unchecked items and resumes queue processing. gQueueItems and gExSyncState are shared by these
 * handlers and by the interface callbacks, which wake the thread through gUserEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;


using MeltaLio.Common;

using MeltaLio.Common.Functions;

using MeltaLio.Common.Logging;

using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;

using MeltaLio.Common.Security;




using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Sync.MsExchange.Item;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange
{
   public class MsExBackupControllerThread : BackupControllerThread
   {
      private ExInterface gApi;
      private string gDomain;
      private string gServer;
      /// <summary>
      /// Batch sent to the server and not yet confirmed; it is replaced by checkQueueChanges and
      /// shrinks as processed headers arrive.
      /// </summary>
      private List<QueueItem> gQueueItems = null;
      /// <summary>
      /// Phase of the sync: Scanning while the scan fills the queue, ScanDone after scanDoneEvent,
      /// then CheckOk or CheckFail after the master check. checkQueueChanges uses it to choose the
      /// next step when the queue is empty.
      /// </summary>
      private EnumExSyncStatus gExSyncState = EnumExSyncStatus.Scanning;
      private TimeSpan msgWaitTimeout = new TimeSpan(0, 30, 0);

      public MsExBackupControllerThread(Connection exChanel, ExInterface ex, Common.Messaging.Sync.SyncStart info)
         : base(exChanel, info, "Service MsExchange Backup")
      {
         gApi = ex;
         // BasePath is split on '/': for example "dom/srv" gives domain "dom" and server "srv".
         gDomain = domainFromPath(gInfo.BasePath);
         gServer = serverFromPath(gInfo.BasePath);

         // The interface reports through these delegates: its messages are forwarded to the
         // server, and queue changes and scan completion wake this thread through gUserEvent.
         ex.SendSMessage = exchangeApiSendMessage;
         ex.QueueChangedEvent = exchangeQueueChangedEvent;
         ex.ScanDoneEvent = scanDoneEvent;
      }

      private void exchangeApiSendMessage(SMessage msg)
      {
         // the msg from exchange api is meant for service msexchange
         msg.TargetId = eventQ.QueueId;
         gConn.Send(msg); 
      }

      private void exchangeQueueChangedEvent()
      {
         gUserEvent.Set();
      }

      private void scanDoneEvent()
      {
         // The state is set before waking the thread, so the next empty queue check leads to a
         // master check rather than more waiting.
         gExSyncState = EnumExSyncStatus.ScanDone;
         gUserEvent.Set();
      }

      /// <summary>
      /// Runs when gUserEvent is signalled. A non-empty batch is still waiting for server replies,
      /// so no new batch is fetched until its last item is confirmed.
      /// </summary>
      protected override void userEvent()
      {
         // q empty so request checks
         if (gQueueItems.Count == 0)
            checkQueueChanges();
      }

      /// <summary>
      /// Dispatches server messages by type; any other type is ignored here.
      /// </summary>
      protected override void processXDSMessages(SMsgTransport m)
      {
         switch (m.MsgType)
         {
            case EnumMsgType.SyncGo:
               syncGo();
              break;

            case EnumMsgType.GetExchangeObjHeader:
               processGetExchangeObjHeader(m);
               break;

            case EnumMsgType.ExchangeMasterCheck:
               processExchangeMasterCheck(m);
               break;

            case EnumMsgType.RetExchangeChecks:
               processRetExchangeChecks(m);
               break;
         }
      }

      /// <summary>
      /// Counts checkQueueChanges calls; the count is printed at shutdown.
      /// </summary>
      private long hitCheckQ = 0;

      protected override void final()
      {
         gApi.Shutdown();
         Console.WriteLine(" >> hit q check{0} times", hitCheckQ);
      }

      private void syncGo()
      {
         gSyncState.UpdateSync("Scanning exchange...", SyncState.Sync.SyncStatus.Scanning);
         gExSyncState = EnumExSyncStatus.Scanning;
         // Items the scan finds reach this thread through the queue, announced by
         // QueueChangedEvent.
         gApi.Scan(gInfo.SyncId, gDomain, gServer, gInfo.PathFilters);

         // does this ever happen? if you start syncing a folder that has no files in it of this type
         // then need to check before scan is finished
         checkQueueChanges();
      }

      /// <summary>
      /// Fetches the next batch, passing 1 as the argument, and sends each item. When the batch is
      /// empty, the state decides the next step: Scanning waits for more queue changes, ScanDone
      /// requests a master check, and CheckOk or CheckFail sends sync done. Returns true only when
      /// the batch was empty.
      /// </summary>
      private bool checkQueueChanges()
      {
         hitCheckQ++;
         bool checkNotPassed = false;
         // A null result is kept as an empty batch, the same as an empty queue.
         gQueueItems = gApi.Processing_GetNextQueueItems(1) ?? new List<QueueItem>();
         if (gQueueItems != null && gQueueItems.Count > 0)
         {
            // there is a q
            foreach (QueueItem qitem in gQueueItems.ToArray())
            {
               sendItem(qitem);
            }
         }
         else
         {
            checkNotPassed = true;
            // nothing left to handle - scan done?
            if (gExSyncState == EnumExSyncStatus.Scanning)
            {
               // do nothing - scan is updating Q - its ok
            }
            else if (gExSyncState == EnumExSyncStatus.ScanDone)
            {
               // The server's ExchangeMasterCheck message is handled in
               // processExchangeMasterCheck.
               requestMasterChecks();
            }
            else
            {
               // > sync done and md5 needs to be checked
               sendSyncDone();
            }
         }
         return checkNotPassed;
      }

      /// <summary>
      /// Sends only ids, user, time, type and action. The reply for this ExId comes back as
      /// GetExchangeObjHeader and is matched against gQueueItems.
      /// </summary>
      private void sendItem(QueueItem item)
      {
         RetExchangeCacheItem rItem = new RetExchangeCacheItem();
         rItem.TargetId = eventQ.QueueId;

         rItem.ExId = item.ExId.Bytes;
         rItem.ExParentId = item.ExParentId.Bytes;
         rItem.User = item.User;

         rItem.Modified = item.Modified;
         rItem.ItemType = item.ItemType;
         rItem.Action = item.Action;

         gConn.Send(rItem);
      }

      private void sendSyncDone()
      {
         ExchangeSyncDone doneMsg = new ExchangeSyncDone();
         doneMsg.TargetId = eventQ.QueueId;
         // Carries CheckOk or CheckFail, so the server learns whether a repair pass ran.
         doneMsg.SyncStatus = gExSyncState;
         gConn.Send(doneMsg);
      }

      private void requestMasterChecks()
      {
         ExchangeMasterCheck cm = new ExchangeMasterCheck();
         cm.TargetId = eventQ.QueueId;
         gConn.Send(cm);
      }

      /// <summary>
      /// Compares the local item count and total MD5, computed with the server's page size, against
      /// the server's values. Any mismatch sets CheckFail, calls Check_CreateCopy and starts
      /// fetching server checks from page 0. A match sets CheckOk and resumes queue processing,
      /// which then ends in sync done once the queue is empty.
      /// </summary>
      private void processExchangeMasterCheck(SMsgTransport m)
      {
         ExchangeMasterCheck mst = new ExchangeMasterCheck(m);

         if ((int)gApi.Check_GetItemCount() != mst.ItemsCount ||
            !MeltaLio.Common.Functions.Compare.Equals(mst.Md5, gApi.Check_GetTotalMd5(mst.PageSize)))
         {
            gExSyncState = EnumExSyncStatus.CheckFail;
            Console.WriteLine(" >> Check failed");
            gApi.Check_CreateCopy();
            requestChecks(gInfo.SyncId, 0);
         }
         else
         {
            // check good
            gExSyncState = EnumExSyncStatus.CheckOk;
            Console.WriteLine(" >> Check passed");
            checkQueueChanges();//add q to loop
         }

      }

      /// <summary>
      /// Asks for one page of server checks, 250 items per page.
      /// </summary>
      private void requestChecks(long syncId, int page)
      {
         GetExchangeChecks msg = new GetExchangeChecks();
         msg.TargetId = eventQ.QueueId;
         msg.Page = page;
         msg.Limit = 250;
         gConn.Send(msg);
      }

      /// <summary>
      /// Passes each returned item's ids and MD5 to Check_ItemMd5, then asks for the next page. An
      /// empty page ends the loop: for example, pages 0 to 2 with items and an empty page 3 make
      /// four requests, followed by Check_RemoveUnchecked and a new queue check. That queue check
      /// sends any changes the repair produced.
      /// </summary>
      private void processRetExchangeChecks(SMsgTransport m)
      {
         RetExchangeChecks crets = new RetExchangeChecks(m);
         foreach (ExchangeCheckItem cret in crets.Items)
         {
            gApi.Check_ItemMd5(gInfo.SyncId,
               new ExId(cret.ExId),
               new ExId(cret.ExParentId),
               cret.Md5);
         }

         //> request more checks?
         if (crets.Items.Count != 0)
         {
            requestChecks(gInfo.SyncId, crets.Page + 1);
         }
         else
         {
            // check finished - remove unchecked
            gApi.Check_RemoveUnchecked();
            checkQueueChanges();
         }
      }
      
      /// <summary>
      /// Handles the server's reply for one sent item, matched by ExId in the current batch. A
      /// processed reply updates or deletes the cache entry and drops it from the batch, and
      /// dropping the last one fetches the next batch. Otherwise the full item is fetched and sent
      /// as TNEF data packets followed by a header.
      /// </summary>
      private void processGetExchangeObjHeader(SMsgTransport m)
      {
         GetExchangeObjHeader msg = new GetExchangeObjHeader(m);

         // got item from removable q? get item that request is for
         QueueItem qitem =
             gQueueItems.Find(i => { return i.ExId.Equals(msg.ExId); });

         if (qitem == null) 
         { 
             // was returned item that was not in q? (could happen if ids changed)
             Console.WriteLine(" >> Item returned that was no in q ");
             return; 
         }

         if (msg.Processed)
         {
             //> update or remove item in exchange cache
             if (qitem.Action == EnumQueueAction.Delete)
             {
                 gApi.Processing_DeleteItem(qitem);
             }
             else
             {
                 // Only a changed item must carry an MD5; NoChange replies may omit it. The
                 // exception is thrown before Remove, so the item stays in the batch.
                 if (!msg.NoChange && (msg.Md5 == null || msg.Md5.Length == 0))
                 {
                     throw new Exception("MD5 is empty");
                 }

                 gApi.Processing_UpdateItem(msg.StoreId, msg.ParentStoreId, qitem.ExId, qitem.ExParentId,
                    qitem.ItemType, qitem.Modified, msg.Size, msg.Md5);
             }

             // > processed so can be removed from q
             gQueueItems.Remove(qitem);

             // > request nxt q changes if this packet was last
             if (gQueueItems.Count == 0)
             {
                 checkQueueChanges();
             }
         }
         else
         {
            //> get full item

            // > create return header // item query failed
            RetExchangeObjHeader retHeader = new RetExchangeObjHeader();
            retHeader.TargetId = eventQ.QueueId;
            retHeader.StoreId = msg.StoreId;
            retHeader.ExId = msg.ExId;
            retHeader.Modified = qitem.Modified;
            retHeader.Size = 0; // size added when tnef packets are loaded;
            retHeader.Message = qitem.Action.ToString(); // could be changed if exception is thrown
            retHeader.Parameters = new Dictionary<string, string>();
            // Path is added first, and Dictionary.Add throws on a duplicate key, so metadata with
            // a "Path" key ends in the catch and is sent as an error header.
            retHeader.Parameters.Add("Path", qitem.Path);

            try
            {
               // > get full item
               FullItem fItem = gApi.Processing_GetFullItem(gDomain, gServer, msg.User, qitem);

               // A reported error is raised so that the catch below sends it as an error header.
               if (fItem.Error != null && fItem.Error != "")
               {
                  throw new Exception(fItem.Error);
               }

               // > build header
               foreach (var meta in fItem.Meta)
               {
                  retHeader.Parameters.Add(meta.Key, meta.Value);
               }
               // The hash covers the TNEF bytes first, then whatever AppendMd5 adds from the
               // header, and is finalised with an empty block.
               MD5 md5Hasher = MD5.Create();
               if (fItem.TnefPath != null && fItem.TnefPath != "")
               {
                  retHeader.Size = sendTnef(fItem.TnefPath, msg.StoreId, md5Hasher);
               }
               retHeader.AppendMd5(md5Hasher);
               md5Hasher.TransformFinalBlock(new byte[] { }, 0, 0);
               retHeader.Md5 = md5Hasher.Hash;
            }
            catch (Exception e)
            {
               // > we got an error ;-( but we shouldnt kill the backupserver instead just log the error - happens when an item is removed by user while backingup so the error is
               // not really an error
               retHeader.HaveError = true;
               retHeader.Message = "Client: " + e.Message;
            }

            // The header goes out after every data packet of the item, and it is also sent in the
            // error case.
            gConn.Send(retHeader);
            Console.WriteLine(">> sent item {0}", new ExId(msg.ExId).HexString);
         }
      }

      /// <summary>
      /// Streams the file in packets of at most PacketLen bytes, each sent as RetExchangeObjData
      /// with the store id and fed to the MD5. For example, a 450000-byte file goes out as 200000,
      /// 200000 and 50000 bytes. An empty file still sends one empty packet, because the loop body
      /// runs once. Sending stops early on abort. The file is deleted afterwards in every case, and
      /// an IOException is rethrown after cleanup. Returns the file length.
      /// </summary>
      private long sendTnef(string path, long storeId, MD5 md5Hasher)
      {
         FileStream stream = null;
         long length = 0;
         Exception exc = null;
         try
         {
            stream = System.IO.File.OpenRead(path);
            RetExchangeObjData retData = new RetExchangeObjData();
            retData.TargetId = eventQ.QueueId;
            retData.StoreId = storeId;

            long bytesSent = 0;
            length = stream.Length;
            do
            {
               // The minimum never exceeds PacketLen, so it fits in an int.
               int readAmount = (int)Math.Min(FullItem.PacketLen, length - bytesSent);
               byte[] buff = new byte[readAmount];
               stream.Read(buff, 0, readAmount);
               retData.Data = buff;
               md5Hasher.TransformBlock(buff, 0, buff.Length, null, 0);
               bytesSent += readAmount;

               gConn.Send(retData);
            }
            while (!gSyncState.Abort && bytesSent < length);

         }
         catch (IOException e) { exc = e; }
         finally
         {
            if (stream != null)
            {
               stream.Close();
            }
            if (System.IO.File.Exists(path))
            {
               // The file is removed whether the send worked or not.
               System.IO.File.Delete(path);
            }
         }

         if (exc != null)
         {
            // Rethrown after cleanup so that processGetExchangeObjHeader reports it as an error
            // header.
            throw exc;
         }

         return length;
      }

      /// <summary>
      /// Takes the part before the first '/'. A path without '/' gives the whole path as the domain
      /// and makes serverFromPath throw IndexOutOfRangeException.
      /// </summary>
      private string domainFromPath(string path)
      {
         return path.Split('/')[0];
      }

      private string serverFromPath(string path)
      {
         return path.Split('/')[1];
      }
   }
}
