// Stand-in for the backup server's own settings and its per-device backup profiles (the real
// server keeps them in its database and web console). Both are small XML files read with
// XmlSerializer; see the README for an example of each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging.Info.Machine;

namespace BackupServerStandIn
{
    [XmlRoot("ServerConfig")]
    public class ServerConfig
    {
        /// <summary>TCP port of the client link (the service's MachineServiceDefaultPort).</summary>
        public int Port = 7788;
        /// <summary>Port of the device sign-in listener (the service's WebServerHost names it).</summary>
        public int HttpPort = 7789;
        /// <summary>Folder for registered devices, backed-up file keys and machine data; relative to the config file.</summary>
        public string DataFolder = "data";
        /// <summary>Profile file sent as the service configuration; relative to the config file. Read again on every request.</summary>
        public string ProfilesFile = "profiles.xml";
        public S3Settings S3 = new S3Settings();
        /// <summary>Update package sent in answer to an update check; none when empty.</summary>
        public string UpdatePackage = "";
        /// <summary>Version of the update package; clients at this version or later get "no update". Empty: always send.</summary>
        public string UpdateVersion = "";
        [XmlArrayItem("Organisation")]
        public List<Organisation> Organisations = new List<Organisation>();
        [XmlArrayItem("User")]
        public List<User> Users = new List<User>();
        /// <summary>Devices known before any sign-in; the data folder's devices are added to them.</summary>
        [XmlArrayItem("Device")]
        public List<Device> Devices = new List<Device>();

        [XmlIgnore]
        public string BaseFolder = "";

        public static ServerConfig Load(string path)
        {
            ServerConfig cfg;
            using (FileStream fs = File.OpenRead(path))
                cfg = (ServerConfig)new XmlSerializer(typeof(ServerConfig)).Deserialize(fs);
            cfg.BaseFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            return cfg;
        }

        public string Resolve(string path)
        {
            return Path.IsPathRooted(path) ? path : Path.Combine(BaseFolder, path);
        }
    }

    public class S3Settings
    {
        public string Url = "http://127.0.0.1:4568";
        public string AccessKey = "S3RVER";
        public string SecretKey = "S3RVER";
        public string Region = "us-east-1";
        public bool UseHttp = true;
        public bool ForcePathStyle = true;
        public string Bucket = "meltalio-backup";
    }

    public class Organisation
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public string Name;
        /// <summary>The value a silent install gives for this organisation (devicesetup "val").</summary>
        [XmlAttribute] public string InstallerValue = "";
    }

    public class User
    {
        [XmlAttribute] public string Name;
        /// <summary>SHA-256 of the password, lower-case hex, as the Connect program sends it.</summary>
        [XmlAttribute] public string PasswordSha256;
        /// <summary>Comma list of organisation ids the user may register devices in.</summary>
        [XmlAttribute] public string Orgs = "";

        public bool InOrg(long orgId)
        {
            foreach (string s in Orgs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(s.Trim(), out long id) && id == orgId)
                    return true;
            return false;
        }
    }

    public class Device
    {
        [XmlAttribute] public long MachineId;
        [XmlAttribute] public string Name = "";
        [XmlAttribute] public long OrgId;
        /// <summary>The 32-byte AES account key, base64.</summary>
        [XmlAttribute] public string Key;
    }

    /// <summary>
    /// The profile file: the service configuration every device gets (MachineRetServiceConfig).
    /// </summary>
    [XmlRoot("Profiles")]
    public class ProfileFile
    {
        [XmlAttribute] public string Name = "Backup server stand-in";
        [XmlAttribute] public bool QueueSyncs;
        [XmlElement("Setting")]
        public List<ConfigSetting> Settings = new List<ConfigSetting>();
        [XmlElement("Profile")]
        public List<ProfileEntry> Profiles = new List<ProfileEntry>();

        public static ProfileFile Load(string path)
        {
            if (!File.Exists(path))
                return new ProfileFile();
            using (FileStream fs = File.OpenRead(path))
                return (ProfileFile)new XmlSerializer(typeof(ProfileFile)).Deserialize(fs);
        }

        public ProfileEntry Find(long id)
        {
            return Profiles.Find(p => p.Id == id);
        }
    }

    public class ConfigSetting
    {
        [XmlAttribute] public string Key;
        [XmlAttribute] public string Value;
    }

    public class ProfileEntry
    {
        [XmlAttribute] public long Id;
        [XmlAttribute] public string Name = "";
        [XmlAttribute] public bool Enabled = true;
        [XmlAttribute] public EnumSyncType SyncType = EnumSyncType.File;
        [XmlAttribute] public bool IncludeSystemState;
        public ScheduleEntry Schedule = new ScheduleEntry();
        [XmlElement("Path")]
        public List<PathEntry> Paths = new List<PathEntry>();
        [XmlElement("FileFilter")]
        public List<string> FileFilters = new List<string>();
        [XmlElement("FolderFilter")]
        public List<string> FolderFilters = new List<string>();
    }

    public class ScheduleEntry
    {
        [XmlAttribute] public EnumScheduleType Type = EnumScheduleType.OneTime;
        /// <summary>Local time of the first run.</summary>
        [XmlAttribute] public DateTime Start = new DateTime(2100, 1, 1);
        [XmlAttribute] public int TimeupPeriod;
        [XmlAttribute] public int RecurDays;
        [XmlAttribute] public int RecurWeeks;
        [XmlAttribute] public byte DaysOfWeek;
    }

    public class PathEntry
    {
        /// <summary>UTC ticks of the last run of this path; the server's own record after a backup takes its place.</summary>
        [XmlAttribute] public long LastSyncTime;
        [XmlText] public string Value;
    }
}
