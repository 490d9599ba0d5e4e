/*
 * Sends requests to the helper service over a named pipe and turns its asynchronous replies into
 * blocking calls. Before a request is written, waitForMessage registers a MsgQueueItem in gQueue
 * under the message's MsgId. The pipe's read thread delivers every incoming message to
 * gPipe_MessageArrived, which matches a reply to its waiter by id, stores it and wakes the caller.
 * Notifications are passed on through the public delegate fields instead. Calls that expect no
 * reply go through sendMessage. Writing connects on demand and starts the service executable when
 * its mutex cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;

using MeltaLio.Common.Logging;

using MeltaLio.Common.Security;
using MeltaLio.Common.Functions;

using MeltaLio.Client.Api.Messaging.Info.ClientMsExchange;
using MeltaLio.Client.Api.Sync.MsExchange.Item;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange
{
   /// <summary>
   /// Client side of the helper service protocol. Request calls block until the reply carrying the
   /// same MsgId arrives.
   /// </summary>
   public class ExInterface
   {
      public delegate void QueueChangedEventDelegate();
      public delegate void ScanDoneEventDelegate();
      public delegate void SendSMessageDelegate(SMessage msg);

      /// <summary>
      /// These run from gPipe_MessageArrived on the pipe's I/O callback thread, not the caller's
      /// thread. While a field is null, its notification is dropped.
      /// </summary>
      public SendSMessageDelegate SendSMessage;
      public ScanDoneEventDelegate ScanDoneEvent;
      public QueueChangedEventDelegate QueueChangedEvent;

      private PipeClient gPipe;
      private Dictionary<long, MsgQueueItem> gQueue;

      public bool IsConnectedToService
      {
         get
         {
            if (gPipe == null)
            {
               return false;
            }
            return gPipe.IsConnected;
         }
      }

      /// <summary>
      /// No member of this class reads or writes this field.
      /// </summary>
      public SyncState.Sync SState;

      public bool ServiceRunning
      {
         // The mutex is probed on every read. The result is not cached.
         get { return exeRunning(); }
      }

      public ExInterface()
      {
         gPipe = new PipeClient();
         // Both the waiting caller and the read thread lock on this dictionary itself.
         gQueue = new Dictionary<long, MsgQueueItem>();

         // A reconnect reuses the same PipeClient, so this single subscription keeps working after
         // the pipe is rebuilt.
         gPipe.MessageArrived += gPipe_MessageArrived;
      }

      private void gPipe_MessageArrived(IMsgTransport msg)
      {
         MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.In);
         switch (msg.MsgType)
         {
            case IMsgType.ClientExLog:
               processClientExLog(msg);
               break;

            case IMsgType.ClientExChangeNotify:
               if (QueueChangedEvent != null)
                  QueueChangedEvent();
               break;

            case IMsgType.ClientExScanDone:
               if (ScanDoneEvent != null)
                  ScanDoneEvent();
               break;

            // A shutdown message is dropped without waking any waiter.
            case IMsgType.ClientExShutdown:
               break;

            // Any other message is taken as a reply. An id that is not in gQueue, such as a late
            // reply after a timeout, is dropped.
            default:
               lock (gQueue)
               {
                  MsgQueueItem qitem;
                  if (gQueue.TryGetValue(msg.MsgId, out qitem))
                  {
                     // Msg is stored before the event is set, so the woken caller finds it filled
                     // in.
                     qitem.Msg = msg;
                     qitem.ArrivedEvent.Set();
                  }
               }
               break;
         }
      }

      public void Shutdown()
      {
         // This goes straight to gPipe rather than through write(), so it never connects or starts
         // the service. When the pipe is down, nothing is sent.
         ClientExShutdown shutdownMsg = new ClientExShutdown();
         MeltalioLogger.log(shutdownMsg, MeltalioLogger.MessageDirection.Out);
         gPipe.Write(shutdownMsg);
      }

      public void SetCachePath(string path)
      {
         ClientExServiceConfig scfg = new ClientExServiceConfig(path);
         // The caller blocks until the service acknowledges. The reply's content is discarded.
         waitForMessage(scfg);
      }

      public bool ExchangeDbExists()
      {
         // CachePath(false) is used so that checking for the directory does not create it.
         return Directory.Exists(PersistConstants.CachePath(false));
      }

      public string Util_Command(string args)
      {
         ClientExUtilCommand wupdate = new ClientExUtilCommand(args);
         // The reply is parsed with the same message type as the request, and its Str field
         // carries the result.
         ClientExUtilCommand ret = new ClientExUtilCommand(waitForMessage(wupdate));
         return ret.Str;
      }

      public void Scan(long syncId, string domain, string server, string pathFilters)
      {
         waitForMessage(new ClientExScan(syncId, domain, server, pathFilters));
      }

      private void processClientExLog(IMsgTransport m)
      {
         ClientExLog l = new ClientExLog(m);
         // Only these four fields are copied into the server-bound message that SendSMessage
         // receives.
         ExchangeLog el = new ExchangeLog();
         el.LogType = l.LogType;
         el.Name = l.Name;
         el.Path = l.Path;
         el.Message = l.Message;

         if (SendSMessage != null)
            SendSMessage(el);
      }

      public List<QueueItem> Processing_GetNextQueueItems(int max)
      {
         ClientExProcessing_GetNextQueueItems gm = new ClientExProcessing_GetNextQueueItems(max);
         ClientExProcessing_GetNextQueueItems ret = new ClientExProcessing_GetNextQueueItems(waitForMessage(gm));
         return ret.Items;
      }

      public FullItem Processing_GetFullItem(string domain, string server, string user, QueueItem qitem)
      {
         ClientExProcessing_GetFullItem gfi = new ClientExProcessing_GetFullItem(domain, server, user, qitem);
         // The request and reply types differ: the reply is parsed as RetFullItem.
         ClientExProcessing_RetFullItem rfi = new ClientExProcessing_RetFullItem(waitForMessage(gfi));
         return rfi.Item;
      }

      public void Processing_UpdateItem(long id, long parentId, ExId exId, ExId exParentId, EnumCacheItemType type,
         DateTime mod, long size, byte[] md5)
      {
         ClientExProcessing_UpdateItem up = new ClientExProcessing_UpdateItem(id, parentId, exId, exParentId, type,
            mod, size, md5);
         // No reply is awaited, so only a failed write raises an exception here.
         sendMessage(up);
      }

      public void Processing_DeleteItem(CacheItem item)
      {
         // The delete request carries only the two Exchange ids. The cache entry's other fields
         // are not sent.
         ClientExProcessing_DeleteItem del = new ClientExProcessing_DeleteItem(item.ExParentId, item.ExId);
         sendMessage(del);
      }

      public ulong Check_GetItemCount()
      {
         // The 0 in the request is a placeholder. Only the Count parsed from the reply is used.
         return new ClientExCheck_GetItemCount(waitForMessage(new ClientExCheck_GetItemCount(0))).Count;
      }

      public byte[] Check_GetTotalMd5(int pageSize)
      {
         // The request carries only the page size, with a null MD5. The total comes back in the
         // reply.
         return new ClientExCheck_GetTotalMd5(waitForMessage(new ClientExCheck_GetTotalMd5(pageSize, null)))
            .Md5;
      }

      public void Check_CreateCopy()
      {
         waitForMessage(new ClientExCheck_CreateCopy());
      }

      public void Check_RemoveUnchecked()
      {
         ClientExCheck_RemoveUnchecked un = new ClientExCheck_RemoveUnchecked();
         waitForMessage(un);
      }

      public void Check_ItemMd5(long syncId, ExId exId, ExId exParent, byte[] md5)
      {
         sendMessage(new ClientExCheck_ItemMd5(syncId, exId, exParent, md5));
      }
      
      // <><> Communication stuff is here

      // sends messages that do have a reply specified by message request and response
      private IMsgTransport waitForMessage(IMessage msg)
      {
         bool fail;
         MsgQueueItem q = new MsgQueueItem();
         // The waiter is registered before writing. If it were added afterwards, a fast reply
         // could arrive first and be dropped, leaving the caller waiting the full hour. A
         // duplicate MsgId makes Add throw.
         lock (gQueue) { gQueue.Add(msg.MsgId, q); }
         fail = !write(msg);
         if (!fail)
         {
            // WaitOne returns false after one hour without a reply, and that counts as a failure.
            fail = !q.ArrivedEvent.WaitOne(new TimeSpan(1, 0, 0));
         }
         // Removed whether or not it succeeded, so a late reply for this id is dropped by the
         // dispatcher.
         lock (gQueue) { gQueue.Remove(msg.MsgId); }
         // The handle is closed only after removal under the lock, so the dispatcher can no longer
         // find it and Set a closed event.
         q.ArrivedEvent.Close();

         if (fail)
         {
            throw new Exception("Could not communicate with ZalsaRia Exchange Service");
         }

         // On success Msg is never null here, because the dispatcher stores it before signalling.
         return q.Msg;
      }

      // sends messages that dont reply
      private void sendMessage(IMessage msg)
      {
         if (!write(msg)) // if we fail to write we must have lost connection to service
         {
            throw new Exception("Could not communicate with ZalsaRia Exchange Service");
         }
      }

      private bool write(IMessage msg)
      {
         // Write is called even when connecting failed. PipeClient.Write then silently does
         // nothing.
         bool ret = gPipe.IsConnected;
         if (!ret)
         {
            ret = connect();
         }
         MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.Out);
         gPipe.Write(msg);
         return ret;
      }

      private bool connect()
      {
         bool made = false;
         int max = 5;
         // At most five attempts, spaced one second apart. The tries >= max check can never be
         // true inside the loop.
         for (int tries = 0; !made && tries < max; tries++)
         {
            if (!exeRunning()) // to save timeout wait
            {
               ProcessStartInfo startInfo =
                  new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase),
                  "ZalsaRia.Client.MsExchange32.exe").Remove(0, 6));

               startInfo.RedirectStandardError = false;
               startInfo.RedirectStandardInput = false;
               startInfo.RedirectStandardOutput = false;
               // With UseShellExecute off, the executable is started directly as a child process
               // rather than through the shell.
               startInfo.UseShellExecute = false;

               Process.Start(startInfo);
               Thread.Sleep(500); // wait for service to startup - saves namedpipe timeout time
            }
            // PipeClient.Connect returns false on a timeout or IOException. It rethrows only
            // PlatformNotSupportedException, which escapes this loop.
            made = gPipe.Connect();
            if (!made)
            {
               if (tries >= max)
               {
                  break;
               }
               Thread.Sleep(1000);
            }
         }
         return made;
      }

      private class MsgQueueItem
      {
         public IMsgTransport Msg = null;
         /// <summary>
         /// Created unsignalled. Once set, it stays set, and each request owns its own instance.
         /// </summary>
         public ManualResetEvent ArrivedEvent = new ManualResetEvent(false);
      }

      private bool exeRunning()
      {
         bool runs = false;
         try
         {
            // The helper service holds this named mutex while it runs. If it cannot be opened, the
            // service is treated as not running.
            Mutex.OpenExisting(@"Local\ZalsaRia.Client.Exchange").Close();
            runs = true;
         }
         catch (WaitHandleCannotBeOpenedException)
         {
         }

         return runs;
      }
   }

}
