// Stand-in for the backup server's database: registered devices with their account keys, the
// storage key of every backed-up file version, the last backup time of each profile path, the
// ids of the archive items, and the machine data the devices report. Kept as XML files in the
// data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Licence;

namespace BackupServerStandIn
{
    public class BackedUpFile
    {
        /// <summary>Id of this version; the item API shows the older versions of a file as its archives.</summary>
        [XmlAttribute] public long Id;
        [XmlAttribute] public long MachineId;
        [XmlAttribute] public string BasePath;
        [XmlAttribute] public string FullPath;
        [XmlAttribute] public string Key;
        [XmlAttribute] public DateTime ModifiedDate;
        [XmlAttribute] public long Size;
        /// <summary>UTC time the upload was confirmed.</summary>
        [XmlAttribute] public DateTime BackedUp;
    }

    public class LastSync
    {
        [XmlAttribute] public long MachineId;
        [XmlAttribute] public long ProfileId;
        [XmlAttribute] public string Path;
        [XmlAttribute] public long Ticks;
    }

    /// <summary>
    /// A file or folder of a device's archive as the item API (DataItem) names it: it gets its id
    /// the first time it is listed or made, and keeps it through renames and moves.
    /// </summary>
    public class ArchiveItem
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public long MachineId;
        [XmlAttribute] public string Path;
        [XmlAttribute] public bool IsFolder;
        [XmlAttribute] public DateTime Created;
    }

    [XmlRoot("Backups")]
    public class BackupRecords
    {
        /// <summary>The next id for a file version or an archive item.</summary>
        [XmlAttribute] public long NextId = 1;
        [XmlElement("Item")] public List<ArchiveItem> Items = new List<ArchiveItem>();
        [XmlElement("File")] public List<BackedUpFile> Files = new List<BackedUpFile>();
        [XmlElement("LastSync")] public List<LastSync> LastSyncs = new List<LastSync>();
    }

    [XmlRoot("Devices")]
    public class DeviceRecords
    {
        [XmlElement("Device")] public List<Device> Devices = new List<Device>();
    }

    public class Store
    {
        private readonly object gLock = new object();
        private readonly string gFolder;
        private readonly List<Device> gConfigDevices;
        private DeviceRecords gDevices;
        private BackupRecords gBackups;

        public Store(string folder, List<Device> configDevices)
        {
            gFolder = folder;
            Directory.CreateDirectory(folder);
            gConfigDevices = configDevices;
            gDevices = load<DeviceRecords>("devices.xml") ?? new DeviceRecords();
            gBackups = load<BackupRecords>("backups.xml") ?? new BackupRecords();
        }

        public string Folder => gFolder;

        public Device FindDevice(long machineId)
        {
            lock (gLock)
                return gDevices.Devices.Find(d => d.MachineId == machineId) ?? gConfigDevices.Find(d => d.MachineId == machineId);
        }

        public List<Device> DevicesOfOrg(long orgId)
        {
            lock (gLock)
            {
                var all = new List<Device>(gDevices.Devices);
                all.AddRange(gConfigDevices.Where(c => !all.Any(d => d.MachineId == c.MachineId)));
                return all.Where(d => d.OrgId == orgId).OrderBy(d => d.MachineId).ToList();
            }
        }

        /// <summary>
        /// A new device (machineId below 1) gets the next free id from 1001 on; either way the
        /// device gets a new AES key, which is saved and returned as its licence code.
        /// </summary>
        public LicenceCode Register(long machineId, string name, long orgId)
        {
            lock (gLock)
            {
                Device dev = null;
                if (machineId > 0)
                {
                    Device known = FindDevice(machineId);
                    dev = gDevices.Devices.Find(d => d.MachineId == machineId);
                    if (dev == null && known != null)
                    {
                        dev = new Device { MachineId = known.MachineId, Name = known.Name, OrgId = known.OrgId };
                        gDevices.Devices.Add(dev);
                    }
                }
                if (dev == null)
                {
                    long next = 1001;
                    foreach (Device d in gDevices.Devices.Concat(gConfigDevices))
                        next = Math.Max(next, d.MachineId + 1);
                    dev = new Device { MachineId = next, Name = name ?? "", OrgId = orgId };
                    gDevices.Devices.Add(dev);
                }
                LicenceCode code = new LicenceCode(dev.MachineId);
                dev.Key = Convert.ToBase64String(code.AesKey);
                save("devices.xml", gDevices);
                return code;
            }
        }

        public void AddBackedUpFile(BackedUpFile f)
        {
            lock (gLock)
            {
                f.Id = gBackups.NextId++;
                gBackups.Files.Add(f);
                save("backups.xml", gBackups);
            }
        }

        /// <summary>
        /// The newest version of each file of the machine under basePath that was backed up at or
        /// before the restore point.
        /// </summary>
        public List<BackedUpFile> LatestVersions(long machineId, string basePath, DateTime restorePoint)
        {
            lock (gLock)
            {
                return gBackups.Files
                    .Where(f => f.MachineId == machineId && f.BasePath == basePath && f.BackedUp <= restorePoint)
                    .GroupBy(f => f.FullPath)
                    .Select(g => g.OrderBy(f => f.BackedUp).Last())
                    .ToList();
            }
        }

        public void SetLastSync(long machineId, long profileId, string path, long ticks)
        {
            lock (gLock)
            {
                LastSync ls = gBackups.LastSyncs.Find(l => l.MachineId == machineId && l.ProfileId == profileId && l.Path == path);
                if (ls == null)
                {
                    ls = new LastSync { MachineId = machineId, ProfileId = profileId, Path = path };
                    gBackups.LastSyncs.Add(ls);
                }
                ls.Ticks = ticks;
                save("backups.xml", gBackups);
            }
        }

        public long GetLastSync(long machineId, long profileId, string path)
        {
            lock (gLock)
            {
                LastSync ls = gBackups.LastSyncs.Find(l => l.MachineId == machineId && l.ProfileId == profileId && l.Path == path);
                return ls == null ? 0 : ls.Ticks;
            }
        }

        #region Archive items

        private static readonly char[] Seps = { '/', '\\' };

        /// <summary>
        /// The items right below a folder of the device: what its backups hold there and the
        /// folders made through the item API. The top ("") holds the backed-up base paths.
        /// </summary>
        public List<ArchiveItem> ItemsIn(long machineId, string folder)
        {
            lock (gLock)
            {
                var found = new SortedDictionary<string, bool>(StringComparer.Ordinal);
                foreach (BackedUpFile f in gBackups.Files.Where(x => x.MachineId == machineId))
                {
                    if (folder == "")
                    {
                        if (f.BasePath != "")
                            found[f.BasePath] = true;
                    }
                    else if (below(f.FullPath, folder))
                    {
                        int cut = f.FullPath.IndexOfAny(Seps, folder.Length + 1);
                        found[cut < 0 ? f.FullPath : f.FullPath.Substring(0, cut)] = cut >= 0;
                    }
                }
                foreach (ArchiveItem i in gBackups.Items.Where(x => x.MachineId == machineId && x.IsFolder && ParentOf(x.Path) == folder))
                    found[i.Path] = true;
                List<ArchiveItem> items = found.Select(p => item(machineId, p.Key, p.Value)).ToList();
                save("backups.xml", gBackups);
                return items;
            }
        }

        /// <summary>
        /// The item at the path; a path it does not know yet gets its id now.
        /// </summary>
        public ArchiveItem Item(long machineId, string path, bool isFolder)
        {
            lock (gLock)
            {
                ArchiveItem i = item(machineId, path, isFolder);
                save("backups.xml", gBackups);
                return i;
            }
        }

        public ArchiveItem FindItem(long machineId, long id)
        {
            lock (gLock)
                return gBackups.Items.Find(i => i.MachineId == machineId && i.Id == id);
        }

        /// <summary>The stored versions of a file, the newest first.</summary>
        public List<BackedUpFile> Versions(long machineId, string path)
        {
            lock (gLock)
                return gBackups.Files.Where(f => f.MachineId == machineId && f.FullPath == path).OrderByDescending(f => f.BackedUp).ToList();
        }

        /// <summary>
        /// A new folder (or empty file) item; null when something is stored at the path already.
        /// </summary>
        public ArchiveItem NewItem(long machineId, string path, bool isFolder)
        {
            lock (gLock)
                return taken(machineId, path) ? null : Item(machineId, path, isFolder);
        }

        /// <summary>
        /// archive: the one stored version with that id goes; otherwise the item at the path goes
        /// with every version and item at or below it. False when nothing matched.
        /// </summary>
        public bool DeleteItem(long machineId, long versionId, string path, bool archive)
        {
            lock (gLock)
            {
                int n = archive
                    ? gBackups.Files.RemoveAll(f => f.MachineId == machineId && f.Id == versionId)
                    : gBackups.Files.RemoveAll(f => f.MachineId == machineId && atOrBelow(f.FullPath, path))
                      + gBackups.Items.RemoveAll(i => i.MachineId == machineId && atOrBelow(i.Path, path));
                save("backups.xml", gBackups);
                return n > 0;
            }
        }

        /// <summary>
        /// Rename or move: every version and item at or below from goes to the same place below
        /// to. False when nothing is at from or something is at to already.
        /// </summary>
        public bool MoveItem(long machineId, string from, string to)
        {
            lock (gLock)
            {
                if (taken(machineId, to))
                    return false;
                int n = 0;
                foreach (BackedUpFile f in gBackups.Files.Where(x => x.MachineId == machineId && atOrBelow(x.FullPath, from)))
                {
                    f.FullPath = to + f.FullPath.Substring(from.Length);
                    n++;
                }
                foreach (ArchiveItem i in gBackups.Items.Where(x => x.MachineId == machineId && atOrBelow(x.Path, from)))
                {
                    i.Path = to + i.Path.Substring(from.Length);
                    n++;
                }
                save("backups.xml", gBackups);
                return n > 0;
            }
        }

        /// <summary>
        /// Each file at or below the path whose newest version is later than the restore point gets
        /// the version it had then back as its newest one (same storage key). Returns the number
        /// of files rolled back.
        /// </summary>
        public int Rollback(long machineId, string path, DateTime restorePoint)
        {
            lock (gLock)
            {
                int n = 0;
                foreach (var file in gBackups.Files.Where(f => f.MachineId == machineId && atOrBelow(f.FullPath, path)).GroupBy(f => f.FullPath).ToList())
                {
                    BackedUpFile then = file.Where(f => f.BackedUp <= restorePoint).OrderBy(f => f.BackedUp).LastOrDefault();
                    if (then == null || then == file.OrderBy(f => f.BackedUp).Last())
                        continue;
                    gBackups.Files.Add(new BackedUpFile
                    {
                        Id = gBackups.NextId++, MachineId = machineId, BasePath = then.BasePath, FullPath = then.FullPath,
                        Key = then.Key, ModifiedDate = then.ModifiedDate, Size = then.Size, BackedUp = DateTime.UtcNow,
                    });
                    n++;
                }
                save("backups.xml", gBackups);
                return n;
            }
        }

        public static string ParentOf(string path)
        {
            int i = path.LastIndexOfAny(Seps);
            return i < 0 ? "" : path.Substring(0, i);
        }

        private ArchiveItem item(long machineId, string path, bool isFolder)
        {
            ArchiveItem i = gBackups.Items.Find(x => x.MachineId == machineId && x.Path == path);
            if (i == null)
            {
                i = new ArchiveItem { Id = gBackups.NextId++, MachineId = machineId, Path = path, IsFolder = isFolder, Created = DateTime.UtcNow };
                gBackups.Items.Add(i);
            }
            return i;
        }

        private bool taken(long machineId, string path)
        {
            return gBackups.Files.Any(f => f.MachineId == machineId && atOrBelow(f.FullPath, path)) ||
                   gBackups.Items.Any(i => i.MachineId == machineId && atOrBelow(i.Path, path));
        }

        private static bool below(string path, string folder)
        {
            return path.Length > folder.Length + 1 && path.StartsWith(folder, StringComparison.Ordinal) && Seps.Contains(path[folder.Length]);
        }

        private static bool atOrBelow(string path, string folder)
        {
            return path == folder || below(path, folder);
        }

        #endregion

        /// <summary>
        /// Writes the latest machine data of a device (key=value lines) and the time it was seen.
        /// </summary>
        public void SaveMachineData(long machineId, KeyValueList stats, string kind)
        {
            lock (gLock)
            {
                string path = Path.Combine(gFolder, "machinedata-" + machineId + ".txt");
                var lines = new SortedDictionary<string, string>();
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) lines[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                }
                foreach (KeyValue kv in stats)
                    lines[kv.Key] = kv.Value;
                lines["Last" + kind] = DateTime.UtcNow.ToString("o");
                File.WriteAllLines(path, lines.Select(p => p.Key + "=" + p.Value));
            }
        }

        private T load<T>(string name) where T : class
        {
            string path = Path.Combine(gFolder, name);
            if (!File.Exists(path))
                return null;
            using (FileStream fs = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
        }

        private void save(string name, object value)
        {
            string path = Path.Combine(gFolder, name);
            string tmp = path + ".tmp";
            using (FileStream fs = File.Create(tmp))
                new XmlSerializer(value.GetType()).Serialize(fs, value);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
