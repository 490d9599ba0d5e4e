// Stand-in for the backup server's database: registered devices with their account keys, the
// storage key of every backed-up file version, the last backup time of each profile path, and
// the machine data the devices report. Kept as XML files in the data folder.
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

    [XmlRoot("Backups")]
    public class BackupRecords
    {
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
