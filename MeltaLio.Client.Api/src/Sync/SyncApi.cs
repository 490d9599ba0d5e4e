/*
 * Starts backups and restores and creates a controller thread for each. The public entry points
 * all lead to startSync. It sends a SyncStart and, if the send succeeds, records a SyncState entry
 * and clears the profile from the manual-start tracker. Server replies arrive through the
 * SMessageArrived handler. A SyncStart reply creates the matching BackupControllerThread subclass
 * and runs it on a new thread; a SyncStartFail reply closes the recorded sync with errors.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Web;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Sync.File;
using MeltaLio.Client.Api.Sync.MsExchange;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Sync
{
	public class SyncApi: IDisposable
	{
		protected Connection gConn;

		private FileSystemApi gFileSystem;
		private SystemStateApi gSystemState;
        private ExInterface gMsExchange;

        public SyncApi(Connection c, FileSystemApi fs, SystemStateApi ss)
		{
			gConn=c;
			gConn.SMessageArrived+=new Connection.SMessageArrivedHandler(conn_SMessageArrived);
			gFileSystem=fs;
			gSystemState=ss;
            gMsExchange=new ExInterface();
		}

		public void Dispose()
		{
			// Removing a new delegate instance works because delegates for the same method and
			// target compare equal.
			gConn.SMessageArrived-=new Connection.SMessageArrivedHandler(conn_SMessageArrived);
		}

		private void conn_SMessageArrived(SMsgTransport msg)
		{
			switch (msg.MsgType)
			{
			    case EnumMsgType.SyncStart : 
					processSyncStartMsg(msg);
					break;
                case EnumMsgType.SyncStartFail:
					processSyncStartFail(msg);
					break;
			}
		}

        public bool SyncsDone
		{
			get
			{
                // True when no controller thread is registered in the connection's
                // ThreadsMessageQ.
                return gConn.ThreadsMessageQ.ThreadCount == 0;
			}
		}

		protected void startSync(EnumSyncType synctype,long profileId,string folder,string fileFilters,
		  string pathFilters,EnumDiskReadType readType,string altRootPath, string[] rItems, 
                  DateTime? rDate,long restoreFrmDeviceID)
		{
			// When the connection is not authenticated, nothing is sent, logged or recorded.
			if (gConn.Authenticated)
			{
				// A non-null item list, even an empty one, makes this a restore.
				bool restore=rItems!=null;

				// Paths are taken from Config files. which are not handling trailing version of '/' and '\' properly.
				// this is impacting the logic at file backup where we are tring to convert path into prefix of root path. so removing last '/' and '\' 
				folder = folder.TrimEnd('\\', '/');


				SyncStart oSStart=new SyncStart();
				oSStart.MsgVersion=9;
				oSStart.ProfileId=profileId;
				oSStart.TargetId=0; //npt used - client gen'd sid
				oSStart.BasePath=folder;
                FileSystemApi.FSPath p = gFileSystem.ResolvePath(folder);
                oSStart.BasePathIsFolder = folder.Equals(p.Path, StringComparison.OrdinalIgnoreCase);
				oSStart.FileFilters=fileFilters;
				oSStart.PathFilters=pathFilters;
				oSStart.ReadType=readType;
				oSStart.AltRootPath=altRootPath;
				oSStart.ScanItems=rItems;
				oSStart.SyncAction=rItems==null?EnumSyncAction.Backup:EnumSyncAction.Restore;
				oSStart.SyncType=synctype;
				oSStart.RestoreFromDeviceID=restoreFrmDeviceID;

				if(rDate.HasValue == true)
				{
					// Fix SYS-2642
					oSStart.RestoreDate = rDate.Value;
				}
				else
				{
					// With no restore date, the tick-zero DateTime, equal to DateTime.MinValue, is
					// sent.
					oSStart.RestoreDate= new DateTime(0);
				}

				// State is recorded only after a successful Send; a failed send leaves no
				// SyncState entry and logs nothing.
				if (gConn.Send(oSStart))
				{
					if (!restore)
					{
						Log.Info("Client.API","Backup - START","Backup type: {0}. Profile ID: {1}, Base Folder: {2}",
								Enum.GetName(typeof(EnumSyncType),oSStart.SyncType),oSStart.ProfileId,oSStart.BasePath);						
					}
					else
					{
						Log.Info("Client.API","Restore - START","Restore type: {0}. Profile ID: {1}, Base Folder: {2}, Alternate Restore Location: {3}, Restore Items Count: {4}, Src Device ID: {5}, Dest Device ID: {6}",
								Enum.GetName(typeof(EnumSyncType),oSStart.SyncType),profileId,oSStart.BasePath,oSStart.AltRootPath,oSStart.ScanItems.Length,gConn.MachineId,restoreFrmDeviceID);	
					}

					// BackupControllerThread.syncInit later finds this entry by its base path.
					SyncState.Instance.AddSync(profileId,synctype,restore,folder,altRootPath);

					//SYS-4332
					EnumSyncType enumSyncType = EnumSyncType.Unknown;
					bool status = SyncState.Instance.ManualSyncStartsTracker.TryRemove(profileId, out enumSyncType);
					Log.Info("Client.API", "startSync", "Removing profile from SyncStart tracker for the profile ID: {0}, SyncType: {1}, Removed: {2}", profileId,enumSyncType, status);

				}

			}
		}

		/// <summary>
		/// The queue ID and the registration in ThreadsMessageQ are set before oThread.Start, so
		/// the controller is addressable, and counted by SyncsDone, before its loop runs.
		/// </summary>
		private void processSyncStartMsg(SMsgTransport m)
		{
			SyncStart s=new SyncStart();
            s.Deserialize(m.Payload);
            // If no action or type matches (for example an Exchange restore), thread stays null
            // and the sync ends with errors.
            BackupControllerThread thread = null;
			if (s.SyncAction==EnumSyncAction.Backup)
			{
                if (s.SyncType == EnumSyncType.File)
                {
                    thread = new FileBackupControllerThread(gConn, gFileSystem, s);
                }
                else if (s.SyncType == EnumSyncType.Exchange)
                {
                    thread = new MsExBackupControllerThread(gConn, gMsExchange, s);
                }
                else if (s.SyncType == EnumSyncType.SystemState)
                {
                    thread = new SystemStateBackupControllerThread(gConn, gFileSystem, gSystemState, s);
                }
			}
			else if (s.SyncAction==EnumSyncAction.Restore)
			{
                if (s.SyncType == EnumSyncType.File)
                {
					thread = new FileRestoreControllerThread(gConn,gFileSystem, s);
                }
				else if(s.SyncType == EnumSyncType.SystemState)
				{
					// System-state restores use the same file restore controller as file restores.
					thread = new FileRestoreControllerThread(gConn, gFileSystem, s);
				}
            }
            if (thread == null)
            {
                SyncState.Instance.GetSyncByPath(s.BasePath)?.SyncDone("Sync type not supported", true);
                return;
            }

            Thread oThread = new Thread(thread.Start);
            thread.EventQueue.QueueId = s.SyncControllerId;
            thread.AddMyThreadToConnectionEventQueue(oThread);
            oThread.Start();
		}

        private void processSyncStartFail(SMsgTransport m)
        {
            SyncStartFail s = new SyncStartFail();
            s.Deserialize(m.Payload);

            var syncState = SyncState.Instance.GetSyncByPath(s.BasePath);
            // A failure for a path with no recorded sync changes nothing.
            syncState?.SyncDone(s.Message, true);
            
        }

		public void FilesSync(long profileId,string folder,string fileFilters,string pathFilters,bool usingSnapShot)
		{
			filesStartSync(profileId,EnumSyncType.File,folder,fileFilters,pathFilters,(usingSnapShot) ? 
                           EnumDiskReadType.ShaddowCopy : EnumDiskReadType.Normal,"");
		}

        public void SSSync(long profileId, string folder, string fileFilters, string pathFilters, bool usingSnapShot)
        {
            // Always reads through shadow copy; the usingSnapShot argument does not affect the
            // read type.
            filesStartSync(profileId, EnumSyncType.SystemState, folder, fileFilters, pathFilters, EnumDiskReadType.ShaddowCopy, "");
        }

        public void FilesSync(long profileId, string folder, string fileFilters, string pathFilters, string altRootPath)
        {
            // This overload always reads from altRootPath as an external copy.
            filesStartSync(profileId,EnumSyncType.File,folder,fileFilters,pathFilters,EnumDiskReadType.ExternalCopy,altRootPath);
        }

		public void FilesRestore(string[] restoreItems,DateTime restoreDate,string basePath,string altPath,
		  EnumSyncType dataItemType,long resFromDeviceId)
		{
			// A null or empty altPath restores to the original location.
			EnumDiskReadType readType = string.IsNullOrEmpty(altPath)?EnumDiskReadType.Normal:EnumDiskReadType.ExternalCopy;

			// Restores always carry profile ID 0; the non-null restoreItems make startSync send a
			// Restore action.
			startSync(dataItemType,0,basePath,"","",readType,altPath, restoreItems, restoreDate, resFromDeviceId);
		}

		public void RestoreFiles(string query, EnumSyncType syncType)
		{
			// An empty query starts nothing.
			if (query!=string.Empty)
			{
				try
				{
					// A missing restoreFiles or restorePoint, or a bad number, throws to the
					// caller, so no restore starts.
					NameValueCollection nvc = HttpUtility.ParseQueryString(query);
					string basePath = nvc["basePath"];
					string altPath = nvc["restorePath"];
					string[] restoreItems = nvc["restoreFiles"].Split(',');
					DateTime restoreDate;
					// E.g. restoreFiles=a.txt,b.txt&restorePoint=0 gives items "a.txt" and "b.txt"
					// and, since 0 is not positive, a restore date one year after the current UTC
					// time.
					long ticks = long.Parse(nvc["restorePoint"]);
					if (ticks > 0L)
					{
						restoreDate = new DateTime(ticks);
					}
					else
					{
						restoreDate = DateTime.UtcNow.AddYears(1);
					}
					long resFromDeviceId = 0;
					// A missing or non-numeric device ID leaves 0.
					long.TryParse(nvc["restoreFromDeviceId"], out resFromDeviceId);

					FilesRestore(restoreItems, restoreDate, basePath, altPath, syncType, resFromDeviceId);
				}
				catch(Exception)
				{
					throw;
				}
			}
			
		}

        //some time common to all file based backups/restores
		private void filesStartSync(long profileId,EnumSyncType type,string folder,string fileFilters,string pathFilters,
		   EnumDiskReadType readType,string altRootPath)
		{	
			// Backups pass null items and no date, which startSync turns into a Backup action and
			// a tick-zero RestoreDate.
			startSync(type,profileId,folder,fileFilters,pathFilters,readType,altRootPath, null, null,0);
		}	

		public string MsExchangeUtils(string args)
		{
			// Passes args straight to the Exchange interface and returns its text.
			return gMsExchange.Util_Command(args);
		}

		public void MsExchangeSync(long profileId,string path,string pathFilters)
		{
            startSync(EnumSyncType.Exchange,profileId,path,"",pathFilters,EnumDiskReadType.Normal,"", null, null, 0L);
		}

		public void MsExchangeRestore(string query)
		{}

		#region System State function
		public string[] GetDriveToBackup(long profileId)
		{
			return gSystemState.GetDrives(profileId);
		}

		#endregion


	}
}
