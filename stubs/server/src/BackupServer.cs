// Stand-in for the backup server that the client service works for: it accepts the service's
// TCP connections on 127.0.0.1, logs devices on with their account keys, answers the periodic
// traffic (machine data, keep-alives, service configuration, update check), runs backup and
// restore jobs through S3 storage, answers the archive item requests (list, delete, rename, new,
// move, rollback) from its store, passes its operator's commands to a device and prints every
// reply that comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Messaging.Sync;
using MachineSyncStart = MeltaLio.Common.Messaging.Info.Machine.SyncStart;
using StreamSyncStart = MeltaLio.Common.Messaging.Sync.SyncStart;
using ObjectData = MeltaLio.Common.Messaging.Info.Machine.ObjectData;
using ObjectArchive = MeltaLio.Common.Messaging.Info.Machine.ObjectArchive;

namespace BackupServerStandIn
{
    public class BackupServer
    {
        private const int UpdateChunkSize = 512 * 1024;

        private readonly TextWriter gOut;
        private readonly object gLock = new object();
        private readonly List<Session> gSessions = new List<Session>();
        private readonly Dictionary<long, SyncJob> gJobs = new Dictionary<long, SyncJob>();
        private readonly Dictionary<long, string[]> gLogDownloads = new Dictionary<long, string[]>();
        private readonly Dictionary<long, string> gRollbacks = new Dictionary<long, string>();
        private readonly Dictionary<ushort, Type> gMessageTypes = new Dictionary<ushort, Type>();
        private TcpListener gListener;
        private SignIn gSignIn;
        private long gSelected;

        public ServerConfig Config { get; }
        public Store Store { get; }
        /// <summary>The TCP port in use (the configured one, or the one picked for port 0).</summary>
        public int Port { get; private set; }

        public BackupServer(ServerConfig config, TextWriter output)
        {
            Config = config;
            gOut = output;
            Store = new Store(config.Resolve(config.DataFolder), config.Devices);
            foreach (Type t in typeof(IMessage).Assembly.GetTypes())
            {
                if (!typeof(IMessage).IsAssignableFrom(t) || t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null || t.GetCustomAttribute<ObsoleteAttribute>() != null)
                    continue;
                IMessage m;
                try { m = (IMessage)Activator.CreateInstance(t); }
                catch (TargetInvocationException) { continue; }
                if (!gMessageTypes.ContainsKey(m.MsgType))
                    gMessageTypes[m.MsgType] = t;
            }
        }

        public void Start()
        {
            gListener = new TcpListener(IPAddress.Loopback, Config.Port);
            gListener.Start();
            Port = ((IPEndPoint)gListener.LocalEndpoint).Port;
            new Thread(acceptLoop) { IsBackground = true, Name = "accept" }.Start();
            gSignIn = new SignIn(this);
            gSignIn.Start(Config.HttpPort);
            Print("listening on 127.0.0.1:{0}, device sign-in on http://127.0.0.1:{1}/, data in {2}", Port, Config.HttpPort, Store.Folder);
        }

        public void Stop()
        {
            gListener?.Stop();
            gSignIn?.Stop();
            lock (gLock)
            {
                foreach (Session s in gSessions.ToList())
                    s.Close();
            }
        }

        public void Print(string format, params object[] args)
        {
            lock (gOut)
            {
                gOut.WriteLine(args.Length == 0 ? format : string.Format(format, args));
                gOut.Flush();
            }
        }

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = gListener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var s = new Session(this, client);
                lock (gLock) gSessions.Add(s);
                new Thread(s.Run) { IsBackground = true, Name = "session " + s.Id }.Start();
            }
        }

        public void SessionAuthenticated(Session s)
        {
            if (s.Job != null)
                s.Job.Attach(s);
            else
                lock (gLock) gSelected = s.MachineId;
        }

        public void SessionClosed(Session s, string reason)
        {
            lock (gLock) gSessions.Remove(s);
            Print("{0}: disconnected ({1})", s.Authenticated ? s.Name : s.Id.ToString(), reason);
        }

        public SyncJob FindJob(long syncId)
        {
            lock (gLock)
                return gJobs.TryGetValue(syncId, out SyncJob j) ? j : null;
        }

        public void JobEnded(SyncJob job)
        {
            lock (gLock) gJobs.Remove(job.SyncId);
        }

        private Session mainSession(long machineId)
        {
            lock (gLock)
                return gSessions.LastOrDefault(s => s.Authenticated && s.Job == null && s.MachineId == machineId);
        }

        #region Messages from the client

        public void HandleIMessage(Session s, IMsgTransport m)
        {
            switch (m.MsgType)
            {
                case IMsgType.MachineRetMachineData:
                    var data = new RetMachineData();
                    data.Deserialize(m.Payload);
                    Store.SaveMachineData(s.MachineId, data.Stats, "MachineData");
                    Print("{0}: machine data, {1} values{2}", s.Name, data.Stats.Count, data.Stats.Count > 2 ? " (host " + data.Stats.FindFirst("HW_HName").Value + ", " + data.Stats.FindFirst("HW_OSName").Value + ")" : "");
                    break;
                case IMsgType.MachineKeepAlive:
                    var keep = new MachineKeepAlive();
                    keep.Deserialize(m.Payload);
                    Store.SaveMachineData(s.MachineId, keep.Stats, "KeepAlive");
                    Print("{0}: keep-alive", s.Name);
                    break;
                case IMsgType.MachineGetServiceConfig:
                    MachineRetServiceConfig cfg = serviceConfig(s.MachineId);
                    cfg.MsgId = m.MsgId;
                    s.Send(cfg);
                    Print("{0}: service config requested, sent {1} profiles", s.Name, cfg.Profiles.Count);
                    break;
                case IMsgType.MachineCheckClientUpdate:
                    checkUpdate(s, m);
                    break;
                case IMsgType.ClientRetDownloadZalrovelLogs:
                    logChunk(s, m);
                    break;
                case IMsgType.MachineGetItemsData:
                case IMsgType.MachineItemDelete:
                case IMsgType.MachineItemRename:
                case IMsgType.MachineItemNew:
                case IMsgType.MachineItemMove:
                case IMsgType.MachineItemRollbackStart:
                case IMsgType.MachineItemGetRollbackProgress:
                    itemRequest(s, m);
                    break;
                default:
                    Print("{0}: <- {1}", s.Name, describe(m));
                    break;
            }
        }

        public void HandleSMessage(Session s, SMsgTransport m)
        {
            if (s.Job != null)
            {
                s.Job.Handle(m);
                return;
            }
            if (m.MsgType == EnumMsgType.SyncStart)
            {
                var req = new StreamSyncStart();
                req.Deserialize(m.Payload);
                ProfileEntry p = ProfileFile.Load(Config.Resolve(Config.ProfilesFile)).Find(req.ProfileId);
                var job = new SyncJob(this, s.MachineId, req, p?.Name);
                lock (gLock) gJobs[job.SyncId] = job;
                s.Send(job.Reply());
                Print("{0}: SyncStart {1} {2} profile {3} '{4}' -> sync {5} controller {6}", s.Name, req.SyncAction, req.SyncType, req.ProfileId, req.BasePath, job.SyncId, job.ControllerId);
                return;
            }
            if (m.MsgType == EnumMsgType.SyncFailed)
            {
                var f = new SyncFailed();
                f.Deserialize(m.Payload);
                Print("{0}: SyncFailed sync {1}: {2}", s.Name, f.SyncID, f.Message);
                SyncJob j = FindJob(f.SyncID);
                if (j != null)
                    JobEnded(j);
                return;
            }
            Print("{0}: stream message {1} to {2} not handled", s.Name, m.MsgType, m.TargetId);
        }

        private MachineRetServiceConfig serviceConfig(long machineId)
        {
            ProfileFile pf = ProfileFile.Load(Config.Resolve(Config.ProfilesFile));
            var cfg = new MachineRetServiceConfig { Name = pf.Name };
            long id = 1;
            cfg.Config.Add(id++, 0, "ST_QueueSyncs", pf.QueueSyncs ? "true" : "false");
            foreach (ConfigSetting c in pf.Settings)
                cfg.Config.Add(id++, 0, c.Key, c.Value);
            foreach (ProfileEntry e in pf.Profiles)
            {
                var p = new Profile { Id = e.Id, Name = e.Name, Enabled = e.Enabled, SyncType = e.SyncType, IncludeSystemState = e.IncludeSystemState };
                p.Schedule = new ProfileSchedule
                {
                    ScheduleType = e.Schedule.Type,
                    Start = e.Schedule.Start,
                    TimeupPeriod = e.Schedule.TimeupPeriod,
                    RecurDays = e.Schedule.RecurDays,
                    RecurWeeks = e.Schedule.RecurWeeks,
                    DaysOfWeek = e.Schedule.DaysOfWeek,
                };
                long sid = 1;
                foreach (PathEntry path in e.Paths)
                {
                    long pathId = sid++;
                    p.AddSetting(pathId, 0, "FS_Path", path.Value);
                    long last = Math.Max(path.LastSyncTime, Store.GetLastSync(machineId, e.Id, path.Value.TrimEnd('/', '\\')));
                    if (last > 0)
                        p.AddSetting(sid++, pathId, "LastSyncTime", last.ToString());
                }
                foreach (string f in e.FileFilters)
                    p.AddSetting(sid++, 0, "FS_FileFilter", f);
                foreach (string f in e.FolderFilters)
                    p.AddSetting(sid++, 0, "FS_FolderFilter", f);
                cfg.Profiles.Add(p);
            }
            return cfg;
        }

        /// <summary>
        /// "No update" is the request sent back; an update is the package in ReturnClientUpdate
        /// chunks, the last one marked Done.
        /// </summary>
        private void checkUpdate(Session s, IMsgTransport m)
        {
            var req = new CheckClientUpdate();
            req.Deserialize(m.Payload);
            string package = string.IsNullOrEmpty(Config.UpdatePackage) ? null : Config.Resolve(Config.UpdatePackage);
            bool newer = package != null && File.Exists(package) &&
                (string.IsNullOrEmpty(Config.UpdateVersion) || req.ClientApiVersion == null || req.ClientApiVersion < new Version(Config.UpdateVersion));
            if (!newer)
            {
                var reply = new CheckClientUpdate { ClientApiVersion = req.ClientApiVersion, TargetPlatform = req.TargetPlatform, Os = req.Os };
                reply.MsgId = m.MsgId;
                s.Send(reply);
                Print("{0}: update check (version {1}, platform {2}, {3}): no update", s.Name, req.ClientApiVersion, req.TargetPlatform, req.Os);
                return;
            }
            byte[] bin = File.ReadAllBytes(package);
            int chunks = 0;
            for (int pos = 0; pos < bin.Length || chunks == 0; pos += UpdateChunkSize)
            {
                int len = Math.Min(UpdateChunkSize, bin.Length - pos);
                var chunk = new ReturnClientUpdate { Bin = new byte[len], Done = pos + len >= bin.Length };
                Buffer.BlockCopy(bin, pos, chunk.Bin, 0, len);
                s.Send(chunk);
                chunks++;
            }
            Print("{0}: update check (version {1}): sent {2} ({3} bytes in {4} chunks)", s.Name, req.ClientApiVersion, package, bin.Length, chunks);
        }

        private void logChunk(Session s, IMsgTransport m)
        {
            var ret = new ClientRetDownloadZalrovelLogs();
            ret.Deserialize(m.Payload);
            string[] dl;
            lock (gLock) gLogDownloads.TryGetValue(s.MachineId, out dl);
            int len = ret.Logs == null ? 0 : ret.Logs.Length;
            Print("{0}: <- 689 ClientRetDownloadZalrovelLogs {1} bytes (Totalbytes {2})", s.Name, len, ret.Totalbytes);
            if (dl == null)
                return;
            if (len > 0)
            {
                using (var f = new FileStream(dl[2], FileMode.Append))
                    f.Write(ret.Logs, 0, len);
                int pos = int.Parse(dl[1]) + len;
                dl[1] = pos.ToString();
                s.Send(new ClientGetDownloadZalrovelLogs { Folder = dl[0], Pos = pos });
            }
            else
            {
                lock (gLock) gLogDownloads.Remove(s.MachineId);
                Print("{0}: log download done: {1} ({2} bytes)", s.Name, dl[2], dl[1]);
            }
        }

        /// <summary>
        /// One line: code, class name and the public fields of the message.
        /// </summary>
        private string describe(IMsgTransport m)
        {
            if (!gMessageTypes.TryGetValue(m.MsgType, out Type t))
                return m.MsgType + " (unknown)";
            var msg = (IMessage)Activator.CreateInstance(t);
            try { msg.Deserialize(m.Payload); }
            catch (Exception ex) { return string.Format("{0} {1} (unreadable: {2})", m.MsgType, t.Name, ex.Message); }
            var parts = t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.DeclaringType != typeof(IMessage))
                .Select(f => f.Name + "=" + show(f.GetValue(msg)));
            return string.Format("{0} {1} {{{2}}}", m.MsgType, t.Name, string.Join(", ", parts));
        }

        private static string show(object v)
        {
            if (v == null) return "null";
            if (v is byte[] b) return b.Length + " bytes";
            if (v is string s) return "'" + s + "'";
            if (v is iStream st) return st.Length + " bytes";
            if (v is System.Collections.IEnumerable e)
            {
                var items = e.Cast<object>().ToList();
                return "[" + string.Join("; ", items.Take(20).Select(i => i.GetType().IsPrimitive || i is string ? show(i) : describeObject(i))) + (items.Count > 20 ? "; ..." : "") + "]";
            }
            return v.ToString();
        }

        private static string describeObject(object o)
        {
            var fields = o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            if (fields.Length == 0) return o.ToString();
            return "(" + string.Join(", ", fields.Select(f => f.Name + "=" + show(f.GetValue(o)))) + ")";
        }

        #endregion

        #region Archive items

        /// <summary>
        /// The item API (DataItem) on what the store holds for the device: a folder's items with
        /// their archives, and the changes to that list, each answered with its MsgId. A request
        /// names its item by path, or by id when the path is empty.
        /// </summary>
        private void itemRequest(Session s, IMsgTransport m)
        {
            IMessage reply;
            switch (m.MsgType)
            {
                case IMsgType.MachineGetItemsData:
                {
                    var req = new GetItemsData();
                    req.Deserialize(m.Payload);
                    string folder = itemPath(s.MachineId, req.Id, req.Path) ?? "";
                    var ret = new RetItemsData(1) { Id = folder == "" ? 0 : Store.Item(s.MachineId, folder, true).Id };
                    ret.Objects = Store.ItemsIn(s.MachineId, folder).Select(i => objectData(s.MachineId, i)).ToArray();
                    reply = ret;
                    break;
                }
                case IMsgType.MachineItemDelete:
                {
                    var req = new ItemDelete();
                    req.Deserialize(m.Payload);
                    string path = req.Archive ? null : itemPath(s.MachineId, req.ItemId, req.FullPath);
                    bool ok = (req.Archive || !string.IsNullOrEmpty(path)) && Store.DeleteItem(s.MachineId, req.ItemId, path, req.Archive);
                    reply = new ItemDeleteAck { ItemId = req.ItemId, Ok = ok, Message = ok ? "" : "No such item" };
                    break;
                }
                case IMsgType.MachineItemRename:
                {
                    var req = new ItemRename();
                    req.Deserialize(m.Payload);
                    string from = itemPath(s.MachineId, req.ItemId, req.ItemPath);
                    bool ok = !string.IsNullOrEmpty(from) && Store.MoveItem(s.MachineId, from, join(Store.ParentOf(from), req.NewName));
                    reply = new ItemRenameAck { ItemId = req.ItemId, Ok = ok, Message = ok ? "" : "No such item, or the name is taken" };
                    break;
                }
                case IMsgType.MachineItemNew:
                {
                    var req = new ItemNew();
                    req.Deserialize(m.Payload);
                    string parent = itemPath(s.MachineId, req.ParentId, req.ParentPath) ?? "";
                    ArchiveItem item = req.ItemType == EnumDataItemType.Folder ? Store.NewItem(s.MachineId, join(parent, req.Name), true) : null;
                    reply = new ItemNewAck { ItemId = item?.Id ?? 0, Ok = item != null, Message = item != null ? "" : "Only a folder with a free name can be made" };
                    break;
                }
                case IMsgType.MachineItemMove:
                {
                    var req = new ItemMove();
                    req.Deserialize(m.Payload);
                    string from = itemPath(s.MachineId, req.ItemId, req.ItemPath);
                    string to = itemPath(s.MachineId, req.NewParentId, req.NewParentPath) ?? "";
                    bool ok = !string.IsNullOrEmpty(from) && Store.MoveItem(s.MachineId, from, join(to, from.Substring(Store.ParentOf(from).Length).TrimStart('/', '\\')));
                    reply = new ItemMoveAck { ItemId = req.ItemId, Ok = ok, Message = ok ? "" : "No such item, or the name is taken" };
                    break;
                }
                case IMsgType.MachineItemRollbackStart:
                {
                    var req = new ItemRollbackStart();
                    req.Deserialize(m.Payload);
                    string path = itemPath(s.MachineId, req.ItemId, req.ItemPath);
                    var ack = new ItemRollbackStartAck { ItemId = req.ItemId, SyncId = SyncJob.NewId(), Ok = !string.IsNullOrEmpty(path) };
                    ack.Message = ack.Ok ? string.Format("{0} files rolled back to {1:u}", Store.Rollback(s.MachineId, path, req.RestorePoint), req.RestorePoint) : "No such item";
                    if (ack.Ok)
                        lock (gLock) gRollbacks[ack.SyncId] = ack.Message;
                    reply = ack;
                    break;
                }
                default:
                {
                    // MachineItemGetRollbackProgress: the stand-in rolls back at once, so a known
                    // rollback is always done.
                    var req = new ItemGetRollbackProgress();
                    req.Deserialize(m.Payload);
                    string done;
                    bool known;
                    lock (gLock) known = gRollbacks.TryGetValue(req.SyncId, out done);
                    reply = new ItemRetRollbackProgress { SyncId = req.SyncId, Ok = known, Done = true, Progress = known ? 1 : 0, Message = known ? done : "No such rollback" };
                    break;
                }
            }
            reply.MsgId = m.MsgId;
            s.Send(reply);
            Print("{0}: <- {1} -> {2}", s.Name, describe(m), reply.GetType().Name);
        }

        /// <summary>
        /// A current file shows its older versions as archives; a folder shows when it was first
        /// listed or made.
        /// </summary>
        private ObjectData objectData(long machineId, ArchiveItem item)
        {
            List<BackedUpFile> versions = item.IsFolder ? new List<BackedUpFile>() : Store.Versions(machineId, item.Path);
            return new ObjectData
            {
                Id = item.Id,
                ObjectType = item.IsFolder ? EnumDataItemType.Folder : EnumDataItemType.File,
                Name = item.Path.Substring(Store.ParentOf(item.Path).Length).TrimStart('/', '\\'),
                Modified = versions.Count > 0 ? versions[0].ModifiedDate : item.Created,
                FirstSynced = versions.Count > 0 ? versions[versions.Count - 1].BackedUp : item.Created,
                Size = versions.Count > 0 ? versions[0].Size : 0,
                Archives = versions.Skip(1).Select(v => new ObjectArchive { Id = v.Id, Modified = v.ModifiedDate, PatchSize = v.Size, ItemSize = v.Size }).ToArray(),
            };
        }

        /// <summary>The path a request names (without a trailing separator), or null for an unknown id.</summary>
        private string itemPath(long machineId, long id, string path)
        {
            if (!string.IsNullOrEmpty(path))
                return path.TrimEnd('/', '\\');
            return id > 0 ? Store.FindItem(machineId, id)?.Path : "";
        }

        private static string join(string folder, string name)
        {
            if (folder == "")
                return name;
            char sep = PathUtils.GetPathSeperatorFromRootPath(folder);
            return folder + (sep == '\0' ? '/' : sep) + name;
        }

        #endregion

        #region Operator commands

        public const string Help =
@"commands (to the selected device; the last one that logged on is selected):
  devices | device <machineId> | jobs
  sync <profileId> | abort <profileId>            MachineSyncStart (464) start / stop
  restore <query>                                 RestoreStart (468), e.g. basePath=/data&restoreFiles=a.txt,sub&restorePoint=0
  notify <type>                                   MachineNotification (901), e.g. 447 uninstall
  eventlogs [logName] [index] [limit]             ClientGetEventLogs (682), logName application (default), system or security
  folders [path]                                  ClientGetFolders (684)
  smbtest <networkDrive> <user> <password>        ClientTestSMBStorageSettings (686)
  logcompress | logprogress <folder> | logdownload <folder>   (690 / 692 / 688)
  serviceinfo                                     ClientGetServiceInfo (680)
  serviceinfo-set restart | local | <user> <password>        ClientRetServiceInfo (681)
  newkey                                          new account key, sent as MachineRetLicence (444)
  quit";

        /// <summary>
        /// Runs one operator command line and prints what it sent.
        /// </summary>
        public void Command(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
                return;
            string arg = line.Trim().Substring(w[0].Length).Trim();
            switch (w[0].ToLowerInvariant())
            {
                case "help": Print(Help); return;
                case "devices":
                    lock (gLock)
                        foreach (Session s in gSessions.Where(x => x.Authenticated))
                            Print("  {0}{1}", s.Name, s.MachineId == gSelected && s.Job == null ? " (selected)" : "");
                    return;
                case "device":
                    lock (gLock) gSelected = long.Parse(arg);
                    Print("device {0} selected", gSelected);
                    return;
                case "jobs":
                    lock (gLock)
                        foreach (SyncJob j in gJobs.Values)
                            Print("  sync {0} machine {1} {2} '{3}'", j.SyncId, j.MachineId, j.IsRestore ? "restore" : "backup", j.BasePath);
                    return;
            }

            long machineId;
            lock (gLock) machineId = gSelected;
            Session main = mainSession(machineId);
            if (main == null)
            {
                Print("no device {0} logged on", machineId);
                return;
            }
            IMessage msg;
            switch (w[0].ToLowerInvariant())
            {
                case "sync":
                case "abort":
                    msg = new MachineSyncStart { MachineId = machineId, ProfileId = long.Parse(w[1]), Start = w[0] == "sync" };
                    break;
                case "restore":
                    msg = new RestoreStart { Start = true, SyncType = EnumSyncType.File, Query = arg };
                    break;
                case "notify":
                    msg = new MachineNotification { MachineId = machineId, NotifyType = ushort.Parse(w[1]), DateStamp = DateTime.UtcNow };
                    break;
                case "eventlogs":
                    msg = new ClientGetEventLogs { LogName = w.Length > 1 ? w[1] : "application", Index = w.Length > 2 ? int.Parse(w[2]) : 0, Limit = w.Length > 3 ? int.Parse(w[3]) : 20 };
                    break;
                case "folders":
                    msg = new ClientGetFolders { Path = arg };
                    break;
                case "smbtest":
                    msg = new ClientTestSMBStorageSettings { NetworkDrive = w[1], Username = w.Length > 2 ? w[2] : "", Password = w.Length > 3 ? w[3] : "" };
                    break;
                case "logcompress":
                    msg = new ClientGetCompressZalrovelLogs();
                    break;
                case "logprogress":
                    msg = new ClientGetProgressZalrovelLogs { Folder = arg };
                    break;
                case "logdownload":
                    string file = Path.Combine(Store.Folder, "logs-" + machineId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".zip");
                    lock (gLock) gLogDownloads[machineId] = new[] { arg, "0", file };
                    msg = new ClientGetDownloadZalrovelLogs { Folder = arg, Pos = 0 };
                    break;
                case "serviceinfo":
                    msg = new ClientGetServiceInfo();
                    break;
                case "serviceinfo-set":
                    var info = new ClientRetServiceInfo { UserName = "", Password = "" };
                    if (w.Length > 1 && w[1] == "restart") info.DoRestart = true;
                    else if (w.Length > 1 && w[1] == "local") info.LocalSystemUser = true;
                    else if (w.Length > 2) { info.UserName = w[1]; info.Password = w[2]; }
                    else { Print("serviceinfo-set restart | local | <user> <password>"); return; }
                    msg = info;
                    break;
                case "newkey":
                    Device dev = Store.FindDevice(machineId);
                    var code = Store.Register(machineId, dev?.Name, dev?.OrgId ?? 0);
                    msg = new MachineRetLicence { Code = code.ToString() };
                    break;
                default:
                    Print("unknown command '{0}' (help lists them)", w[0]);
                    return;
            }
            bool sent = main.Send(msg);
            Print("{0}: -> {1} {2}{3}", main.Name, msg.MsgType, msg.GetType().Name, sent ? "" : " (send failed)");
        }

        #endregion
    }
}
