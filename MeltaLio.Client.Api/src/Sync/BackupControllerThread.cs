/*
 * Runs one backup or restore sync as a message loop on its own thread. The constructor makes a
 * private Connection and an event queue. Start logs on, and the logon handler queues a SyncGo
 * message once the connection is authenticated. Start then waits on three handles: the queue, the
 * shared sync state's abort event and a user event. It handles progress, abort and done messages
 * itself and hands every other message type to the subclass's processXDSMessages. However the loop
 * ends, the finally block reports an unfinished sync as failed, calls the subclass's final, and
 * closes the private connection.
 */
using System;
using System.Threading;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Constants;
using MeltaLio.Common.Exceptions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using MeltaLio.Common.Functions;
using System.Security.Cryptography;
namespace MeltaLio.Client.Api.Sync
{
	public abstract class BackupControllerThread : SyncOperationThread
	{
        #region Fields
        /// <summary>
        /// Logon failures before the sync has started are counted in gCommRetries; the 101st
        /// failure shuts the queue down, which ends Start's loop.
        /// </summary>
        private const int cMaxCommRetries = 100;
		/// <summary>
		/// Set once the sync reaches a final state; if still false when Start exits, the finally
		/// block sends SyncFailed and marks the state done with errors.
		/// </summary>
		private bool gSyncDone;
        /// <summary>
        /// Outer connection passed in by the caller; Logon goes through it, and so do messages sent
        /// while the private gConn is not authenticated.
        /// </summary>
        private Connection gCommsChanel;
        private int gCommRetries;
        /// <summary>
        /// Makes sure SyncGo is queued only on the first successful logon, not again on later
        /// re-authentications.
        /// </summary>
        private bool gStarted;
		private string gThreadName;
        protected SyncState.Sync gSyncState;
        protected AutoResetEvent gUserEvent;
        public SyncStart gInfo;

        #endregion

        #region Properties
        protected bool IsS3BucketCreated { get; set; }
        #endregion

        #region Abstract Declarations
        protected abstract void processXDSMessages(SMsgTransport m);
		protected abstract void final();

        #endregion

        #region Constructor
        /// <summary>
        /// Passes null so the base constructor builds no queue; this class creates its own named
        /// Connection and a queue on that connection's ThreadsMessageQ, keyed by the managed ID of
        /// the thread running the constructor. Handlers are attached here, before Start calls
        /// Logon.
        /// </summary>
        public BackupControllerThread(Connection exChanel, SyncStart info, string threadName) : base(null)
		{
            gInfo = info;
            gCommsChanel = exChanel;
			gThreadName = threadName;
            gConn = new Connection(gThreadName, false);
            eventQ = new ThreadEventQ(Thread.CurrentThread.ManagedThreadId, gConn.ThreadsMessageQ);
            gConn.AutoRetryConnect = true;
            gConn.ConnectionLogonStateChanged += gConn_LogonStateChanged;
            gConn.AbortSync += gConn_AbortSync;
		}
        #endregion

        #region Thread Start
        public override void Start()
		{
			try
			{
                WaitHandle[] waitHandles;
                gUserEvent = new AutoResetEvent(false);
                gCommRetries = 0;
                gStarted = false;
                // This must come before Logon, so that the finally block has gSyncState even when
                // Logon throws, and before the wait array is built, because gSyncState.AbortEvent
                // is read from it.
                syncInit();
                gConn.Logon(gCommsChanel, gInfo.SyncId);
				// This order fixes the WaitAny indexes tested below: 0 is a queued message, 1 an
				// abort request, 2 a user event.
				waitHandles=new WaitHandle[] { eventQ.WaitEvent, gSyncState.AbortEvent, gUserEvent };
                while(eventQ.Running)
				{
					// A 23-hour wait with no signal ends the sync with errors; gSyncDone is set,
					// so the finally block sends no SyncFailed.
					int msgIndex = WaitHandle.WaitAny(waitHandles, new TimeSpan(23, 0, 0));
                    if (msgIndex == WaitHandle.WaitTimeout) //Sync Timeout
					{
                        gSyncDone = true;
						gSyncState.SyncDone("Sync timeout",true);
						break;
					}
                    else if (msgIndex == 1)//abort
					{
						// abortSync returns an array holding only the queue event, so later abort
						// or user signals no longer wake the loop; index 1 is not 2, so it also
						// falls through to the queue drain below.
						waitHandles = abortSync();
					}
					if (msgIndex == 2)//user event
					{
						userEvent();
					}
					else
					{
						Object oMsg=null;

						// Reads until GetNextItem returns null, so all messages queued before this
						// wake-up are handled before the next wait.
						do
						{
							oMsg=eventQ.GetNextItem();

							if (oMsg!=null)
							{
								SMsgTransport oSMsg=oMsg as SMsgTransport;

								switch(oSMsg.MsgType)
								{
								    case EnumMsgType.SyncProcessedBytes :
									    processProcessedBytes(oSMsg);
									break;
								    case EnumMsgType.SyncAbort :
									    processSyncAbort(oSMsg);
									break;
                                    case EnumMsgType.SyncDone:
									    processSyncDone(oSMsg);
									break;
								    default:
									    //process backup and restore messages
									    processXDSMessages(oSMsg);
									break;
								}
							}
						}
						while(oMsg!=null);
					}		
				}

				return;
			}
			catch(Exception e)
			{
				Log.Exception(gThreadName,e);
				return;
			}
			finally
			{
				// The sync counts as unfinished if no final state was reached, for example after
				// an exception or a queue shut down by logon failures; it is reported to the
				// server and marked failed.
				eventQ.Shutdown(true);
				if (!gSyncDone)
				{
					Log.Debug(gThreadName,"Start","Sync incomplete. PID:{0}, Msg:{1}, Abort Msg:{3}, NFiles:{2}, {4}%",gSyncState.ProfileId,gSyncState.Message,gSyncState.NFiles,gSyncState.AbortMsg,gSyncState.PercentProgress);
					RequestAbort("Sync incomplete");
					gSyncState.SyncDone("Sync incomplete",true);
				};
                // final runs after the logon handler is removed and before gConn is closed.
                gConn.ConnectionLogonStateChanged -= gConn_LogonStateChanged;
				final();
                gConn.Close(); 
            }
		}

        #endregion

        #region Comms Event Handlers
        protected virtual void userEvent()
        {
        }
	    /// <summary>
	    /// authenticated has three states: null means the server dropped the connection and aborts
	    /// the sync state; true queues SyncGo once; false either stops a started sync or counts a
	    /// retry.
	    /// </summary>
	    private void gConn_LogonStateChanged(bool? authenticated, string msg)
        {
	        if (authenticated != null)
	        {
		        Log.Debug(gThreadName, "LogonStateChanged", "State Auth:{0}, Msg:{1}", authenticated, msg);
		        if(authenticated.Value)
		        {
			        if(!gStarted)
			        {
				        Log.Debug(gThreadName, "LogonStateChanged", "1-Start Auth:{0}, Msg:{1}", authenticated, msg);
				        SyncGo oGo = new SyncGo();
				        Log.Debug(gThreadName, "LogonStateChanged", "2-Start Auth:{0}, Msg:{1}", authenticated, msg);
				        SMsgTransport oSMsg = new SMsgTransport(oGo.Serialize());
				        Log.Debug(gThreadName, "LogonStateChanged", "3-Start Auth:{0}, Msg:{1}", authenticated, msg);
				        gStarted = true;
				        eventQ.Add(oSMsg);
				        Log.Debug(gThreadName, "LogonStateChanged", "4-Start Auth:{0}, Msg:{1}", authenticated, msg);
			        }
		        }
		        else
                {
                    if (gStarted)
                    {
                        Log.Debug(gThreadName, "LogonStateChanged", "1-Stop Auth:{0}, Msg:{1}", authenticated, msg);
                        // Losing authentication after the sync began ends the loop; Start's
                        // finally block then reports the sync as incomplete unless it was already
                        // done.
                        eventQ.Shutdown(true);
                        Log.Debug(gThreadName, "LogonStateChanged", "1-Stop Auth:{0}, Msg:{1}", authenticated,msg);
                        return;
                    }

                    //retry as not authenticated
                    Log.Debug(gThreadName, "LogonStateChanged", "1-Retry Auth:{0}, Msg:{1} Retry:{2}", authenticated, msg, gCommRetries);
                    gCommRetries++;
                    if (gCommRetries > cMaxCommRetries)
                    {
                        eventQ.Shutdown(true);
                    }
                    Log.Debug(gThreadName, "LogonStateChanged", "1-Retry Auth:{0}, Msg:{1} Retry:{2}", authenticated, msg, gCommRetries);
		        }
	        }
		    else
		    {
		        //server side disconnect
		        Log.Debug(gThreadName, "LogonStateChanged", "State Auth:{0}, Msg:{1}", authenticated, msg);
		        gSyncState.AbortSync("Server Disconnected");
		    }
        }
        private void gConn_ChannelStatusChange(bool connected, string msg)
        {
            if (!connected)
            {
                Console.WriteLine("# Backup controller disconnected. ");
            }
        }
        /// <summary>
        /// Server-requested abort: marks the state done and aborted, if there is one. It sets
        /// gSyncDone so the finally block sends no SyncFailed of its own.
        /// </summary>
        private void gConn_AbortSync()
		{
			if (gSyncState!=null)
			{	
				string s="Sync Abort - Initiated by Server";

                Log.Debug(gThreadName,"gConn_AbortSync","Aborting sync. Msg:{0}",s);
				gSyncState.SyncDone(s,true);
				gSyncState.UpdateSync("Sync Abort...",SyncState.Sync.SyncStatus.SyncAborted);
			}
            gSyncDone = true;
			eventQ.Shutdown(false);
		}
        #endregion

        #region Message Requests
        /// <summary>
        /// Called only from Start's finally block; the SyncFailed goes through the outer channel,
        /// which Start does not close.
        /// </summary>
        private void RequestAbort(string msg)
        {
            Log.Debug(gThreadName,"RequestAbort","Requesting sync abort SID:{0}, Msg:{1}",gInfo.SyncId,msg);
            SyncFailed oMsg = new SyncFailed();
            oMsg.SyncID=gInfo.SyncId;
            oMsg.Message=msg;
            gCommsChanel.Send(oMsg);
        }
        #endregion

        #region Message Handlers
        /// <summary>
        /// Reuses the entry that SyncApi.startSync added under the same base path before the server
        /// replied, and adds one only if none exists; both byte totals are set from TotalFileBytes.
        /// </summary>
        private void syncInit()
        {
            gSyncState = SyncState.Instance.GetSyncByPath(gInfo.BasePath);
            if (gSyncState==null)
            {
                gSyncState = SyncState.Instance.AddSync(gInfo.ProfileId, gInfo.SyncType, gInfo.SyncAction == EnumSyncAction.Restore, gInfo.BasePath, gInfo.AltRootPath);
            }
            gSyncState.Connection = gConn;
            gSyncState.TotalFileBytes = gInfo.TotalFileBytes;
            gSyncState.TotalBytes = gInfo.TotalFileBytes;
            gSyncState.NFiles = gInfo.NumFiles;
            gSyncState.OrgName = gInfo.OrgName;
        }
        /// <summary>
        /// Every progress message also sets the status to Transfer, so the first one moves the sync
        /// into the transfer phase.
        /// </summary>
        private void processProcessedBytes(SMsgTransport m)
        {
            SyncProcessedBytes sMsg = new SyncProcessedBytes();
            sMsg.Deserialize(m.Payload);
            gSyncState.SetProcessedBytes(sMsg.BytesProcessed);
            gSyncState.UpdateSync("Starting file transfer...", SyncState.Sync.SyncStatus.Transfer);
        }
        private void processSyncAbort(SMsgTransport m)
        {
            SyncAbort sMsg = new SyncAbort();
            sMsg.Deserialize(m.Payload);
            gSyncState.AbortSync(sMsg.Message);
        }
        private void processSyncDone(SMsgTransport m)
        {
            SyncDone sMsg = new SyncDone();
            sMsg.Deserialize(m.Payload);
            gSyncState.SyncDone(sMsg.Message, sMsg.Errors);
            gSyncDone = true;

            // if we weren't aborted, it's safe to disconnect our comms thread(s)
            // when aborted, we need to keep our comms connection thread alive... keep talking to the server; otherwise, the client will stop reporting file transfer status.
            if (!gSyncState.Abort)
            {
                eventQ.Shutdown(false);
            }
            else
            {
                gConn.ShutdownAllThreads();
            }
        }

		#endregion

        #region Requests
		/// <summary>
		/// TargetId is the queue ID that SyncApi sets from SyncControllerId, which routes the abort
		/// to this controller. The message goes through the private connection when it is logged
		/// on, otherwise through the outer channel.
		/// </summary>
		protected WaitHandle[] abortSync()
		{
            SyncAbort oMsg = new SyncAbort();
            oMsg.Message=gSyncState.AbortMsg;
            oMsg.TargetId=eventQ.QueueId;

            Log.Debug(gThreadName, "abortSync", "QID:{0}, Msg:{1}", oMsg.TargetId, oMsg.Message);

            if (gConn.Authenticated)
            {
                gConn.Send(oMsg);
            }
            else
            {
                gCommsChanel.Send(oMsg);
            }
			return new WaitHandle[] {eventQ.WaitEvent};
		}

        /// <summary>
        /// Helper for subclasses: sends a log line tagged with this controller's queue ID over the
        /// private connection, with no check of its logon state.
        /// </summary>
        protected void sendLogMessage(EnumLogType logType, string msg)
		{
			SyncLog gMsgSend = new SyncLog();
            gMsgSend.LogType = logType;
            gMsgSend.Message = msg;
            gMsgSend.IsService = gConn.IsService;
			gMsgSend.TargetId=eventQ.QueueId;
			gConn.Send(gMsgSend);
		}


        /// <summary>
        /// Creates the S3 bucket if not exists.
        /// </summary>
        /// <param name="BucketName">Name of the bucket.</param>
        /// <param name="S3StorageURL">The s3 storage URL.</param>
        /// <param name="S3StorageKey">The s3 storage key.</param>
        /// <param name="S3StorageSecret">The s3 storage secret.</param>
        /// <param name="S3RegionEndPoint">The S3 Region end point.</param>
        /// <param name="S3UseHttp">Should use HttpURL</param>
        /// <param name="S3ForcePathStyle">Should force PathStyle</param>
        protected string CreateS3BucketIfNotExists(string BucketName, string S3StorageURL, string S3StorageKey, string S3StorageSecret, string S3RegionEndPoint, string S3UseHttp, string S3ForcePathStyle)
        {
            // Returns an empty string on success; on a failure the detailed error is only logged,
            // and the caller gets StringConstants.STORAGE_CONNECTION_FAILED instead.
            string errorString = string.Empty;
            try
            {
                bool outUseHttpURL = false;
                // A null or unparsable flag leaves the value false; for example "yes" or "1" both
                // give false.
                bool.TryParse(S3UseHttp, out outUseHttpURL);
                bool outForcePathStyle = false;
                bool.TryParse(S3ForcePathStyle, out outForcePathStyle);

                AmazonS3Api amazonS3Api = new AmazonS3Api(S3StorageURL, S3StorageKey, S3StorageSecret, S3RegionEndPoint, outUseHttpURL, outForcePathStyle);
                if (!amazonS3Api.CreateBucket(BucketName, out errorString))
                {
                    //Check if certificate is not trusted
                    if (errorString.IndexOf("TrustFailure", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // On a certificate trust failure, a second call fetches a fuller reason,
                        // which is appended as ". Reason: ..." to the logged error.
                        string err = amazonS3Api.GetCreateBucketErrorMsg(BucketName);
                        errorString = errorString + ". Reason: " + err;
                    }
                    Log.Error(gThreadName, "CreateS3BucketIfNotExists", "Bucketname: {0}, Storage URL: {1}, Error: {2}", BucketName, S3StorageURL, errorString);
                }
                else
                {
                    IsS3BucketCreated = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception($"CreateS3BucketIfNotExists failed. Bucketname: {BucketName}, Storage URL: {S3StorageURL}",ex);
                errorString = ex.Message;
            }
            if (!string.IsNullOrEmpty(errorString))
            {
                errorString = StringConstants.STORAGE_CONNECTION_FAILED;
            }
            return errorString;
        }
        #endregion
    }

   }
