/*
 * Defines the machine-related messages sent over the messaging layer, together with the small
 * record types they carry. Most classes derive from IMessage: each constructor sets MsgType, and
 * some also set MsgVersion. Each class then overrides serialize and deserialize, which write and
 * read its fields on an iStream in one fixed order. Some fields are written only when MsgVersion
 * passes a threshold, and the reader applies the same test, so both ends must agree on the
 * version. Record types such as MachineBasic, LogicalDrive, ProfileLastSync, ObjectArchive and
 * ObjectData have their own Serialize/Deserialize. The owning message writes a count and then
 * calls those methods once per element, so reading must follow exactly the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using static MeltaLio.Common.Functions.Platform;


namespace MeltaLio.Common.Messaging.Info.Machine
{
    /// <summary>
    /// Obsolete profile message: identity, sync type, archive period, schedule and a list of
    /// key/value settings. The constructor creates the schedule, settings list and archive period,
    /// so the setting helpers and serialize can be used on a new instance without further setup.
    /// </summary>
    [System.Obsolete]
    public class MachineRetProfile : IMessage
    {
        /// <summary>
        /// Sent and read only when MsgVersion is above zero. The constructor sets version 1, so a
        /// newly built message includes it. A message deserialized at version 0 leaves this field
        /// at its existing value, which is 0 on a new instance.
        /// </summary>
        public long MachineId;
        public long Id;
        public string Name;
        public bool Enabled;
        public EnumSyncType SyncType;
        public ArchivePeriod ArchivePeriod;
        public ProfileSchedule Schedule;
        public List<KeyValue> Settings;


        public MachineRetProfile() 
        { 
            // MsgVersion is set to 1 here, which makes serialize emit MachineId unless a caller
            // lowers the version before sending.
            MsgType = IMsgType.MachineRetProfile;
            Schedule = new ProfileSchedule();
            Settings = new List<KeyValue>();
            ArchivePeriod = new ArchivePeriod();
            MsgVersion = 1;
        }

        /// <summary>
        /// Appends without looking for an existing entry, so the same key can appear several times.
        /// FindSettings and ClearSettings are the helpers that deal with every copy.
        /// </summary>
        public void AddSetting(long id, long parent, string key, string value)
        {
            Settings.Add(new KeyValue(id, parent, key, value));
        }

        /// <summary>
        /// Scans Settings in list order and returns the earliest entry whose Key equals the
        /// argument using ordinal string equality. Returns null when nothing matches, including
        /// when the list is empty.
        /// </summary>
        public KeyValue FindFirstSetting(string key)
        {
            foreach (KeyValue val in Settings)
            {
                if (val.Key == key)
                    return val;
            }
            return null;
        }

        /// <summary>
        /// Same scan as FindFirstSetting but returns only the value. A null result therefore looks
        /// the same whether the key is absent or the matching entry holds a null value.
        /// </summary>
        public string FindFirstSettingValue(string key)
        {
            foreach (KeyValue val in Settings)
            {
                if (val.Key == key)
                    return val.Value;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list holding every matching entry in original order. It returns an empty
        /// list, never null, when nothing matches. Adding to or removing from the returned list
        /// does not change Settings, but the KeyValue objects themselves are the same instances.
        /// </summary>
        public List<KeyValue> FindSettings(string key)
        {
            List<KeyValue> data = new List<KeyValue>();
            foreach (KeyValue val in Settings)
            {
                if (val.Key == key)
                    data.Add(val);
            }
            return data;
        }

        /// <summary>
        /// Works in two passes: matches are gathered first and removed afterwards. Calling
        /// Settings.Remove inside the foreach over Settings would invalidate the enumerator and
        /// throw InvalidOperationException.
        /// </summary>
        public void ClearSettings(string key)
        {
            List<KeyValue> data = new List<KeyValue>();
            foreach (KeyValue val in Settings)
            {
                if (val.Key == key)
                    data.Add(val);
            }

            foreach(KeyValue val in data)
                Settings.Remove(val);
        }

        /// <summary>
        /// Wire order: MachineId (version above 0), Id, Name, Enabled, SyncType as Int32,
        /// ArchivePeriod.Days, the schedule, then the settings count followed by each setting.
        /// deserialize reads the same sequence.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (MsgVersion > 0)
                payload.Add(MachineId);

            payload.Add(Id);
            payload.Add(Name);
            payload.Add(Enabled);
            // The enum travels as its Int32 value. On read it is cast straight back, so whatever
            // number arrives becomes the SyncType.
            payload.Add((Int32)SyncType);

            payload.Add(ArchivePeriod.Days);
            Schedule.Serialize(payload);

            // The count is written before the items so the reader knows how many KeyValue records
            // follow.
            int count = Settings.Count;
            payload.Add(count);

            foreach (KeyValue kv in Settings)
                kv.Serialize(payload);


        }
        /// <summary>
        /// MsgVersion is whatever value the message holds when this runs. The MachineId test
        /// therefore only lines up with the payload if it matches the version the sender used.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            if (MsgVersion > 0)
                MachineId = payload.ToInt64();

            Id = payload.ToInt64();
            Name = payload.ToString();
            Enabled = payload.ToBool();
            SyncType = (EnumSyncType)payload.ToInt32();

            // Only Days is read, and it is stored on the ArchivePeriod instance made by the
            // constructor rather than on a new object.
            ArchivePeriod.Days = payload.ToInt32();
            // Schedule and Settings are replaced with new instances before reading, so earlier
            // contents are dropped and the result reflects only the payload.
            Schedule = new ProfileSchedule();
            Schedule.Deserialize(payload);

            int count = payload.ToInt32();
            Settings = new List<KeyValue>();
            for (int i = 0; i < count; i++)
            {
                KeyValue kv = new KeyValue();
                kv.Deserialize(payload);
                Settings.Add(kv);
            }
        }
    }

    /// <summary>
    /// Obsolete request naming a profile by ProfileId. From version 1 it is prefixed with
    /// MachineId, and the constructor sets version 1.
    /// </summary>
    [System.Obsolete]
    public class MachineDeleteProfile : IMessage
    {
        public long MachineId;
        public long ProfileId;

        public MachineDeleteProfile() { MsgType = IMsgType.MachineDeleteProfile; MsgVersion = 1; }

        protected override void serialize(iStream payload)
        {
            if (MsgVersion > 0)
                payload.Add(MachineId);

            payload.Add(ProfileId);
        }

        protected override void deserialize(iStream payload)
        {
            if (MsgVersion > 0)
                MachineId = payload.ToInt64();

            ProfileId = payload.ToInt64();
        }
    }


	/// <summary>
	/// Wire layout: MachineId, MachineName, PhysicalId, IsService, ClientApiVersion and the Data
	/// bytes always, then NewKey from version 1 and DontSwitchNode from version 7. The constructor
	/// does not set MsgVersion, so which optional fields are included depends on the base default
	/// or on the caller.
	/// </summary>
	public class Authenticate : IMessage
    {
		public long 			MachineId;
        public string           MachineName;
        public long             PhysicalId;
        public bool             IsService;
        public Version          ClientApiVersion;
        /// <summary>
        /// Data is copied to and from the stream as a byte array. Its contents are not inspected
        /// anywhere in this class.
        /// </summary>
        public byte[]           Data;
        public bool             NewKey;
        public bool             DontSwitchNode;

        public Authenticate() { MsgType = IMsgType.MachineAthenticate; }

        protected override void serialize(MeltaLio.Common.Functions.iStream payload)
        {
			payload.Add(MachineId);
            payload.Add(MachineName);
            payload.Add(PhysicalId);
            payload.Add(IsService);
            payload.Add(ClientApiVersion);
            payload.Add(Data);

            // The thresholds add up: at version 3, for example, seven fields are written (the six
            // fixed ones plus NewKey), and at version 7 or higher eight are written.
            if (MsgVersion >= 1)
                payload.Add(NewKey);

            if (MsgVersion >= 7)
                payload.Add(DontSwitchNode);

        }
        protected override void deserialize(MeltaLio.Common.Functions.iStream payload)
        {
			MachineId = payload.ToInt64();
            MachineName = payload.ToString();
            PhysicalId = payload.ToInt64();
            IsService = payload.ToBool();
            ClientApiVersion = payload.ToVersion();
           	Data = payload.ToBytes();

            if (MsgVersion >= 1)
                NewKey = payload.ToBool();

            // Must stay after the NewKey read and use the same threshold as serialize, or later
            // fields would be read from the wrong position.
            if (MsgVersion >= 7)
                DontSwitchNode = payload.ToBool();
        }
    }

    /// <summary>
    /// Same shape as Authenticate, but it carries SyncId instead of MachineName and has no
    /// versioned fields. The constructor pins MsgVersion at 0.
    /// </summary>
    public class AuthenticateSync : IMessage
    {
		public long 			MachineId;
        public long             PhysicalId;
        public long             SyncId;
        public bool             IsService;
        public Version          ClientApiVersion;
        public byte[]           Data;

        public AuthenticateSync() { MsgVersion = 0;  MsgType = IMsgType.MachineAthenticateSync; }

        protected override void serialize(MeltaLio.Common.Functions.iStream payload)
        {
			payload.Add(MachineId);
            payload.Add(PhysicalId);
            payload.Add(SyncId);
            payload.Add(IsService);
            payload.Add(ClientApiVersion);
            payload.Add(Data);
        }
        protected override void deserialize(MeltaLio.Common.Functions.iStream payload)
        {
			MachineId = payload.ToInt64();
            PhysicalId = payload.ToInt64();
            SyncId = payload.ToInt64();
            IsService = payload.ToBool();
            ClientApiVersion = payload.ToVersion();
           	Data = payload.ToBytes();
        }
    }

    /// <summary>
    /// The reply always carries MachineId and three flags. The two abort flags need MsgVersion 7 or
    /// more, and SetClientReconnectTimer needs 8 or more. The constructor sets version 0, so unless
    /// the sender raises it only the first four fields go on the wire. At version 7 two booleans
    /// are added; at 8 the long is added as well.
    /// </summary>
    public class AuthenticateAck : IMessage
    {
		public long 			MachineId;
		public bool				Success;
		public bool				Authorised;
		public bool				Secure;
        public bool             AbortSyncAuthRetry;
        public bool             AbortSyncByClient;
        public long             SetClientReconnectTimer;

        public AuthenticateAck() { MsgType = IMsgType.MachineAthenticateAck; MsgVersion = 0; }

        protected override void serialize(MeltaLio.Common.Functions.iStream payload)
        {
			payload.Add(MachineId);
			payload.Add(Success);
			payload.Add(Authorised);
			payload.Add(Secure);

            // Both abort flags use the same "greater than 6" test. They must keep this order,
            // matching deserialize, because the stream has no field names.
            if (MsgVersion > 6)
                payload.Add(AbortSyncAuthRetry);

            if (MsgVersion > 6)
                payload.Add(AbortSyncByClient);

            if (MsgVersion > 7)
                payload.Add(SetClientReconnectTimer);
        }
        protected override void deserialize(MeltaLio.Common.Functions.iStream payload)
        {
            MachineId = payload.ToInt64();
            Success = payload.ToBool();
            Authorised = payload.ToBool();
            Secure = payload.ToBool();

            if (MsgVersion > 6)
                AbortSyncAuthRetry = payload.ToBool();

            if (MsgVersion > 6)
                AbortSyncByClient = payload.ToBool();

            if (MsgVersion > 7)
                SetClientReconnectTimer = payload.ToInt64();
        }
    }

    /// <summary>
    /// Carries a single server address string. The constructor fixes MsgVersion at 0.
    /// </summary>
    public class MachineLoginToAnotherNode : IMessage
    {
        public string ServerAddress;

        public MachineLoginToAnotherNode() { MsgType = IMsgType.MachineLoginToAnotherNode; MsgVersion = 0; }

        protected override void serialize(MeltaLio.Common.Functions.iStream payload)
        {
            payload.Add(ServerAddress);
        }
        protected override void deserialize(MeltaLio.Common.Functions.iStream payload)
        {
            ServerAddress = payload.ToString();
        }
    }

	/// <summary>
	/// Layout is four strings (name, country, zone, server address) followed by the Int32 port. The
	/// constructor leaves MsgVersion untouched because no field here depends on it.
	/// </summary>
	public class SetDetails : IMessage
    {
		public string 			MachineName;
		public string 			Country;
		public string			Zone;
        public string           ServerAddress;
		public Int32			 Port;

        public SetDetails() { MsgType = IMsgType.MachineSetDetails; }

        protected override void serialize(MeltaLio.Common.Functions.iStream payload)
        {
            payload.Add(MachineName);
            payload.Add(Country);
            payload.Add(Zone);
            payload.Add(ServerAddress);
            payload.Add(Port);
        }
        protected override void deserialize(MeltaLio.Common.Functions.iStream payload)
        {
            MachineName = payload.ToString();
            Country = payload.ToString();
            Zone = payload.ToString();
            ServerAddress = payload.ToString();
            Port = payload.ToInt32();
        }
    }

    /// <summary>
    /// A plain id/name pair, not a message itself. RetUnassignedMachines calls its
    /// Serialize/Deserialize once per array element.
    /// </summary>
    public class MachineBasic
    {
        public long MachineId;
        public string MachineName;
        
        public void Serialize(iStream stream)
        {
            stream.Add(MachineId);
            stream.Add(MachineName);
        }

        public void Deserialize(iStream stream)
        {
            MachineId = stream.ToInt64();
            MachineName = stream.ToString();
        }
    };

    /// <summary>
    /// Carries an array of MachineBasic entries as a count followed by each entry.
    /// </summary>
    public class RetUnassignedMachines : IMessage
    {
        public RetUnassignedMachines() { MsgType = IMsgType.MachineRetUnassignedMachines; }

		public MachineBasic[] Machines;

        protected override void serialize(iStream payload)
        {
			// A null Machines array is sent as count 0. The receiver therefore always ends up with
			// a non-null array, possibly empty.
			int count = 0;
			if (Machines != null) count = Machines.Length;
			payload.Add(count);

			for (int i=0; i<count; i++)
            {
				Machines[i].Serialize(payload);
            }
        }
        protected override void deserialize(iStream payload)
        {
			// Entries are collected in a list and turned into an array at the end, so the array
			// length equals the count read.
			int count = payload.ToInt32();
			List<MachineBasic> machines = new List<MachineBasic>();

			for (int i=0; i<count; i++)
            {
                MachineBasic machine = new MachineBasic();
				machine.Deserialize(payload);
                machines.Add(machine);
            }
			Machines = machines.ToArray();
        }

    }

    /// <summary>
    /// Obsolete snapshot of host name, OS, CPU, memory, uptime, IP addresses and logical drives.
    /// </summary>
    [System.Obsolete]
    public class Hardware : IMessage
    {
        public string   HostName;
        public string   OsVersion;
        public int      ProcessorCount;
        public int      ProcessorSpeed;
        
        public TimeSpan Uptime;
        public long     PhysicalRamAvailable;
        public long     PhysicalRamUsed;
        public long     VirtualRamAvaiable;
        public long     VirtualRamUsed;
        
        public string[] IpAddress;  // IP Addresses
        public LogicalDrive[] Drives;
        

        public Hardware() {  MsgType = IMsgType.MachineHardware;   }

        protected override void serialize(iStream payload)
        {
            payload.Add(HostName);
            payload.Add(OsVersion);
            payload.Add(ProcessorCount);
            payload.Add(ProcessorSpeed);

            payload.Add(Uptime);
            payload.Add(PhysicalRamAvailable);
            payload.Add(PhysicalRamUsed);
            payload.Add(VirtualRamAvaiable);
            payload.Add(VirtualRamUsed);

            // The address array goes through the stream's string-array writer and comes back
            // through ToStringArray.
            payload.Add(IpAddress);

            // Drives must be assigned, even if only to an empty array, before serializing, because
            // its Length is read directly.
            Int32 count = Drives.Length;
            payload.Add(count);
            for(int i=0; i<count; i++)
            {
                Drives[i].Serialize(payload);
            }
        }
        protected override void deserialize(iStream payload)
        {
            HostName = payload.ToString();
            OsVersion = payload.ToString();
            ProcessorCount = payload.ToInt32();
            ProcessorSpeed = payload.ToInt32();

            Uptime = payload.ToTimeSpan();
            PhysicalRamAvailable = payload.ToInt64();
            PhysicalRamUsed = payload.ToInt64();
            VirtualRamAvaiable = payload.ToInt64();
            VirtualRamUsed = payload.ToInt64();

            IpAddress = payload.ToStringArray();

            Int32 count = payload.ToInt32();
            List<LogicalDrive> drives = new List<LogicalDrive>();

            for (int i = 0; i < count; i++)
            {
                LogicalDrive drive = new LogicalDrive();
                drive.Deserialize(payload);
                drives.Add(drive);
            }
            Drives = drives.ToArray();
        }
    }

    /// <summary>
    /// Obsolete per-drive record written in field order. DriveType and Format travel as text.
    /// </summary>
    [System.Obsolete]
    public class LogicalDrive
    {
        public string   Name;
        public string   VolumeLabel;
        public string   Format;
        public string   DriveType;
        public long     TotalSize;
        public long     AvailableSpace;
        public bool     Offline;

        public void Serialize(iStream stream)
        {
            stream.Add(Name);
            stream.Add(VolumeLabel);
            stream.Add(Format);
            stream.Add(DriveType);
            stream.Add(TotalSize);
            stream.Add(AvailableSpace);
            stream.Add(Offline);
        }

        public void Deserialize(iStream stream)
        {
            Name = stream.ToString();
            VolumeLabel	=  stream.ToString();
            Format = stream.ToString();
            DriveType = stream.ToString();
            TotalSize = stream.ToInt64();
            AvailableSpace = stream.ToInt64();
            Offline = stream.ToBool();
        }
    };


    /// <summary>
    /// Obsolete message with a subset of the Hardware figures: used physical and virtual memory and
    /// the uptime.
    /// </summary>
    [System.Obsolete]
    public class HardwareUpdate : IMessage
    {
        public long     PhysicalRamUsed;
        public long     VirtualRamUsed;
        public TimeSpan Uptime;

        public HardwareUpdate() { MsgType = IMsgType.MachineHardwareUpdate; }

        protected override void serialize(iStream payload)
        {
            payload.Add(PhysicalRamUsed);
            payload.Add(VirtualRamUsed);
            payload.Add(Uptime);
        }
        protected override void deserialize(iStream payload)
        {
            PhysicalRamUsed = payload.ToInt64();
            VirtualRamUsed = payload.ToInt64();
            Uptime = payload.ToTimeSpan();
        }
    }
    /// <summary>
    /// Obsolete request holding only a ProfileId.
    /// </summary>
    [System.Obsolete]
    public class MachineGetProfileStatus : IMessage
    {
        public long ProfileId;

        public MachineGetProfileStatus() { MsgType = IMsgType.MachineGetProfileStatus; }

        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);
        }

        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();
        }
    }


    /// <summary>
    /// Obsolete message with per-folder last-sync records for one profile and the profile's store
    /// and archive sizes.
    /// </summary>
    [System.Obsolete]
    public class MachineRetProfileStatus : IMessage
    {
        public long ProfileId;
		public List<ProfileLastSync> LastFolderSyncs;
		public long StoreSize;
		public long ArchiveSize;

		/// <summary>
		/// Returns the latest EndTime among LastFolderSyncs, or null when the list is empty.
		/// Example: end times 10:00, 12:30 and 11:15 give 10:00 after the first entry, 12:30 after
		/// the second, and the third is not later, so 12:30 is returned.
		/// </summary>
		public DateTime? EndOfLastSync
		{
			get
			{
				DateTime? result = null;
				foreach (ProfileLastSync sync in LastFolderSyncs)
				{
					// The first entry seeds the result whatever its time, even DateTime.MinValue.
					// continue skips the comparison for that entry.
					if (result == null)
					{
						result = sync.EndTime;
                        continue;
					}

					// Is it the most recent one?
					if (sync.EndTime > result.GetValueOrDefault())
						result = sync.EndTime;
				}

				return result;
			}
		}


        public MachineRetProfileStatus() 
        { 
            MsgType = IMsgType.MachineRetProfileStatus; 
            // The list is created here so EndOfLastSync and serialize work on a new instance.
            LastFolderSyncs = new List<ProfileLastSync>();
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);

			// A null list is replaced with an empty one before counting. Serialize then writes
			// count 0 and leaves the field non-null afterwards.
			if(LastFolderSyncs == null)
				LastFolderSyncs = new List<ProfileLastSync>();

			Int32 count = LastFolderSyncs.Count;
			payload.Add(count);
			for(int i=0; i<count; i++)
			{
				LastFolderSyncs[i].Serialize(payload);
			}

			// The two sizes come after all folder records, so a reader must consume every record
			// before reaching them.
			payload.Add(StoreSize);
			payload.Add(ArchiveSize);
        }
        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();

			Int32 count = payload.ToInt32();
			LastFolderSyncs = new List<ProfileLastSync>();
			for (int i = 0; i < count; i++)
			{
				ProfileLastSync st = new ProfileLastSync();
				st.Deserialize(payload);
				LastFolderSyncs.Add(st);
			}

			StoreSize = payload.ToInt64();
			ArchiveSize = payload.ToInt64();
        }
    }


	/// <summary>
	/// Used to record log information for last actions in a single backup folder.
	/// </summary>
	[System.Obsolete]
	public class ProfileLastSync
	{
		/// <summary>
		/// Record for one folder. MessageType travels as Int32 and is cast back to EnumLogType on
		/// read. The two times are written in StartTime, EndTime order.
		/// </summary>
		public string BasePath;
		public DateTime StartTime;
		public DateTime EndTime;
		public EnumLogType MessageType;
		public string Message;

		public void Serialize(iStream stream)
		{
			stream.Add(BasePath);
			stream.Add(StartTime);
			stream.Add(EndTime);
			stream.Add((Int32)MessageType);
			stream.Add(Message);
		}

		public void Deserialize(iStream stream)
		{
			BasePath = stream.ToString();
			StartTime = stream.ToDateTime();
			EndTime = stream.ToDateTime();
			MessageType = (EnumLogType) stream.ToInt32();
			Message = stream.ToString();
		}
	};



	/// <summary>
	/// Obsolete message sending a machine id, an item id and an array of UInt16 message type codes.
	/// </summary>
	[System.Obsolete]
    public class MachineUpdateNotification : IMessage
    {
        public long MachineId;
        public long Item;
        public UInt16[] MsgTypes;
        
        public MachineUpdateNotification() { MsgType = IMsgType.MachineUpdateNotification; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(Item);
            payload.Add(MsgTypes);
        }
        
		protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            Item = payload.ToInt64();
            MsgTypes = payload.ToUInt16Array();
        }
    }


	/// <summary>
	/// Notification types passable through a MachineNotification.
	/// </summary>
	public class InternalNotifyMsgs
    {
		/// <summary>
		/// These values travel as MachineNotification.NotifyType (UInt16), so sender and receiver
		/// must use the same numbers.
		/// </summary>
		public const UInt16 TrafficLimit	= 1;
        public const UInt16 Authorised		= 2;
	}


    /// <summary>
    /// Wire order is MachineId, NotifyType, DateStamp and then NotifyData, which differs from the
    /// field declaration order. NotifyData is a nested iStream carried as a whole and not parsed
    /// here.
    /// </summary>
    public class MachineNotification : IMessage
    {
		public long MachineId;
		public UInt16 NotifyType;
		public iStream NotifyData = null;

        public DateTime DateStamp;

        public MachineNotification() { MsgType = IMsgType.MachineNotification; }

        protected override void serialize(iStream payload)
        {
			payload.Add(MachineId);
			payload.Add(NotifyType);
			payload.Add(DateStamp);
			payload.Add(NotifyData);
        }    
        protected override void deserialize(iStream payload)
        {
			MachineId = payload.ToInt64();
			NotifyType = payload.ToUInt16();
			DateStamp = payload.ToDateTime();
			NotifyData = payload.ToIStream();
		}
    }




    /// <summary>
    /// Obsolete request holding only a MachineId.
    /// </summary>
    [System.Obsolete]
    public class MachineGetOptions : IMessage
    {
        public long MachineId;

        public MachineGetOptions() { MsgType = IMsgType.MachineGetOptions; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
        }
    }

    /// <summary>
    /// Obsolete reply with authorisation state, client API version and a KeyValueList of settings.
    /// The constructor does not create Settings, so it must be assigned before serialize;
    /// deserialize always creates a fresh list.
    /// </summary>
    [System.Obsolete]
    public class MachineRetOptions : IMessage
    {
        public long MachineId;
        public bool Authorised;
        public Version ClientApiVersion;
        public KeyValueList Settings;

        public MachineRetOptions() { MsgType = IMsgType.MachineRetOptions; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(Authorised);
            payload.Add(ClientApiVersion);
            Settings.Serialize(payload);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            Authorised = payload.ToBool();
            ClientApiVersion = payload.ToVersion();
            Settings = new KeyValueList();
            Settings.Deserialize(payload);
        }
    }

    /// <summary>
    /// Obsolete message holding only a MachineId.
    /// </summary>
    [System.Obsolete]
    public class MachineSetUpdate : IMessage
    {
        public long MachineId;

        public MachineSetUpdate() { MsgType = IMsgType.MachineSetUpdate; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
        }

        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
        }
    }

    /// <summary>
    /// Sends the client API version and target platform string, plus the OS as Int32 from version
    /// 1. The constructor sets version 1, so new messages include the OS.
    /// </summary>
    public class CheckClientUpdate : IMessage
    {
        public Version ClientApiVersion;
        public string TargetPlatform;
        public MeltaLio.Common.Functions.Platform.OS Os = OS.Unknown;

        public CheckClientUpdate() { MsgType = IMsgType.MachineCheckClientUpdate; MsgVersion = 1; }

        protected override void serialize(iStream payload)
        {
            payload.Add(ClientApiVersion);
            payload.Add(TargetPlatform);
            if (MsgVersion > 0)
                payload.Add( (Int32)Os);
        }
        protected override void deserialize(iStream payload)
        {
            ClientApiVersion = payload.ToVersion();
            TargetPlatform = payload.ToString();
            if (MsgVersion > 0)
                Os = (OS)payload.ToInt32();
            else 
                Os = OS.Windows;

        }
    }

    /// <summary>
    /// Carries a completion flag and then a byte array. Nothing here splits or joins the bytes.
    /// </summary>
    public class ReturnClientUpdate : IMessage
    {
        public bool Done;
        public byte[] Bin;

        public ReturnClientUpdate() { MsgType = IMsgType.MachineRetClientUpdate; }

        protected override void serialize(iStream payload)
        {
            payload.Add(Done);
            payload.Add(Bin);
            
        }
        protected override void deserialize(iStream payload)
        {
            Done = payload.ToBool();
            Bin = payload.ToBytes();
        }
    }
    public class GetItemsData : IMessage
    {
        public long Id;
        public string Path;

        /// <summary>
        /// Path starts as an empty string, so serialize writes a string even when the caller sets
        /// only Id.
        /// </summary>
        public GetItemsData() { MsgType = IMsgType.MachineGetItemsData; Path = ""; }

        protected override void serialize(iStream payload)
        {
            payload.Add(Id);
            payload.Add(Path);
        }
        protected override void deserialize(iStream payload)
        {
            Id = payload.ToInt64();
            Path = payload.ToString();
        }
    }

    /// <summary>
    /// The message version is passed in by the enclosing message rather than stored. Deleted is
    /// written and read only for msgVersion above 0, so both ends must pass the same value.
    /// </summary>
    public class ObjectArchive
    {
        public long Id;
        public DateTime Modified;     // modified in UTC
        public long PatchSize; 
        public long ItemSize;     
        public bool Deleted;

        public void Serialize(iStream stream, byte msgVersion)
        {
            stream.Add(Id);
            stream.Add(Modified);
            stream.Add(PatchSize);
            stream.Add(ItemSize);

            if (msgVersion > 0)
                stream.Add(Deleted);
        }
        public void Deserialize(iStream stream, byte msgVersion)
        {
            Id = stream.ToInt64();
            Modified = stream.ToDateTime();
            PatchSize = stream.ToInt64();
            ItemSize = stream.ToInt64();

            if (msgVersion > 0)
                Deleted = stream.ToBool();
        }
    }

    /// <summary>
    /// One directory or file entry followed by its archives. ObjectType is sent as Int32, Deleted
    /// is always written, and msgVersion is only passed on to the archives.
    /// </summary>
    public class ObjectData
    {
        public long Id;
        public EnumDataItemType ObjectType;
        public string Name;         // Directory or file name (not full path)
        public DateTime Modified;      // Modified in UTC
        public DateTime FirstSynced;  // First in UTC
        public long Size;           // bytes
        public bool Deleted;
        public ObjectArchive[] Archives;
        
		public void Serialize(iStream stream, byte msgVersion)
        {
			stream.Add(Id);
			stream.Add((Int32) ObjectType);
            stream.Add(Name);
			stream.Add(Modified);
			stream.Add(FirstSynced);
			stream.Add(Size);
			stream.Add(Deleted);

            // A null Archives array becomes an empty array, so the count written is 0 and the
            // field stays non-null afterwards.
            if (Archives == null) Archives = new ObjectArchive[0];

            stream.Add(Archives.Length);
            foreach(ObjectArchive arch in Archives)
                arch.Serialize(stream, msgVersion);
        }
        public void Deserialize(iStream stream, byte msgVersion)
        {
            Id = stream.ToInt64();
			ObjectType = (EnumDataItemType) stream.ToInt32();
            Name = stream.ToString();
            Modified = stream.ToDateTime();
			FirstSynced = stream.ToDateTime();
            Size = stream.ToInt64();
            Deleted = stream.ToBool();

            int count = stream.ToInt32();
            List<ObjectArchive> archives = new List<ObjectArchive>();
            for(int i=0; i<count; i++)
            {
                ObjectArchive archive = new ObjectArchive();
                archive.Deserialize(stream, msgVersion);
                archives.Add(archive);
            }
            Archives = archives.ToArray();
        }
    }

    /// <summary>
    /// A list of ObjectData entries under an Id. Its MsgVersion is handed to every ObjectData and
    /// then to each ObjectArchive.
    /// </summary>
    public class RetItemsData : IMessage
    {
        public long Id;
        public ObjectData[] Objects;
        
        public RetItemsData() { MsgType = IMsgType.MachineRetItemsData; }
        /// <summary>
        /// Lets the caller choose the version. Example: at version 0, two objects with three
        /// archives each produce six archive records without the Deleted flag; at version 1 each of
        /// those records carries it.
        /// </summary>
        public RetItemsData(byte msgVersion) { MsgVersion = msgVersion; MsgType = IMsgType.MachineRetItemsData; }

        protected override void serialize(iStream payload)
        {
			payload.Add(Id);

            // A null Objects array is replaced with an empty array so the count is written as 0.
            if (Objects == null) Objects = new ObjectData[0];

            payload.Add(Objects.Length);
            foreach(ObjectData obj in Objects)
                obj.Serialize(payload, MsgVersion);
        }
        protected override void deserialize(iStream payload)
        {
			Id = payload.ToInt64();

            int count = payload.ToInt32();
            List<ObjectData> objects = new List<ObjectData>();

            for(int i=0; i<count; i++)
            {
                ObjectData obj = new ObjectData();
                obj.Deserialize(payload, MsgVersion);
                objects.Add(obj);
            }
            Objects = objects.ToArray();
        }
    }


    /// <summary>
    /// Identifies the item both by id and by full path, with an Archive flag between them. The
    /// order is ItemId, Archive, FullPath on both sides.
    /// </summary>
    public class ItemDelete : IMessage
    {
        public long ItemId;
        public bool Archive;
        public string FullPath;

        public ItemDelete() { MsgType = IMsgType.MachineItemDelete; }
        
        protected override void serialize(iStream payload)
        {
			payload.Add(ItemId);
            payload.Add(Archive);
            payload.Add(FullPath);
        }
        protected override void deserialize(iStream payload)
        {
			ItemId = payload.ToInt64();
            Archive = payload.ToBool();
            FullPath = payload.ToString();
        }
    }

    /// <summary>
    /// Ack layout of ItemId, Ok and Message, shared unchanged by ItemNewAck, ItemRenameAck and
    /// ItemMoveAck. Only MsgType tells these four replies apart.
    /// </summary>
    public class ItemDeleteAck : IMessage
    {
        public long ItemId;
        public bool Ok;
        public string Message;

        public ItemDeleteAck() { MsgType = IMsgType.MachineItemDeleteAck; }
        
        protected override void serialize(iStream payload)
        {
			payload.Add(ItemId);
            payload.Add(Ok);
            payload.Add(Message);
        }
        
        protected override void deserialize(iStream payload)
        {
			ItemId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString();
        }
    }

    /// <summary>
    /// The new item's parent is given both by id and by path. ItemType travels as Int32 after the
    /// name.
    /// </summary>
    public class ItemNew : IMessage 
    {
        public long ParentId;
        public string ParentPath;
        public string Name;
        public EnumDataItemType ItemType;

        public ItemNew() { MsgType = IMsgType.MachineItemNew; }
        protected override void serialize(iStream payload)
		{
            payload.Add(ParentId);
            payload.Add(ParentPath);
            payload.Add(Name);
			payload.Add((Int32) ItemType);
		}
		protected override void deserialize(iStream payload)
		{
			ParentId = payload.ToInt64();
            ParentPath = payload.ToString();
            Name = payload.ToString();
			ItemType = (EnumDataItemType) payload.ToInt32();
		}
	}

    public class ItemNewAck : IMessage
    {
        public long ItemId;
        public bool Ok;
        public string Message;

        public ItemNewAck() { MsgType = IMsgType.MachineItemNewAck; }
        protected override void serialize(iStream payload)
        {
            payload.Add(ItemId);
            payload.Add(Ok);
            payload.Add(Message);
        }
        protected override void deserialize(iStream payload)
        {
            ItemId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString(); 
        }
    }


    /// <summary>
    /// Carries both ParentId and ItemId, then the item's path and the new name. The two longs come
    /// first, before the strings.
    /// </summary>
    public class ItemRename : IMessage
    {
        public long ParentId;
        public long ItemId;
        public string ItemPath;
        public string NewName;

        public ItemRename() { MsgType = IMsgType.MachineItemRename; }
        protected override void serialize(iStream payload)
		{
            payload.Add(ParentId);
			payload.Add(ItemId);
            payload.Add(ItemPath);
            payload.Add(NewName);
        }
        protected override void deserialize(iStream payload)
		{
			ParentId = payload.ToInt64();
			ItemId = payload.ToInt64();
            ItemPath = payload.ToString();
            NewName = payload.ToString();
        }
    }
    public class ItemRenameAck : IMessage
    {
        public long ItemId;
        public bool Ok;
        public string Message;

        public ItemRenameAck() { MsgType = IMsgType.MachineItemRenameAck; }
        protected override void serialize(iStream payload)
		{
			payload.Add(ItemId);
            payload.Add(Ok);
            payload.Add(Message);
        }
        
		protected override void deserialize(iStream payload)
        {
			ItemId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString();
        }
    }
    
	
	/// <summary>
	/// Gives the item by id and path and the destination parent by id and path. The longs and
	/// strings are interleaved, so the order must match exactly.
	/// </summary>
	public class ItemMove : IMessage
    {
        public long ItemId;
        public string ItemPath;
        public long NewParentId;
        public string NewParentPath;

        public ItemMove() { MsgType = IMsgType.MachineItemMove; }
        
		protected override void serialize(iStream payload)
		{
			payload.Add(ItemId);
            payload.Add(ItemPath);
            payload.Add(NewParentId);
            payload.Add(NewParentPath);
        }
        protected override void deserialize(iStream payload)
		{
			ItemId = payload.ToInt64();
            ItemPath = payload.ToString();
			NewParentId = payload.ToInt64();
            NewParentPath = payload.ToString();
        }
    }
    
	
	public class ItemMoveAck : IMessage
    {
        public long ItemId;
        public bool Ok;
        public string Message;

        public ItemMoveAck() { MsgType = IMsgType.MachineItemMoveAck; }
        protected override void serialize(iStream payload)
		{
			payload.Add(ItemId);
            payload.Add(Ok);
            payload.Add(Message);
        }
        protected override void deserialize(iStream payload)
		{
			ItemId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString();
        }
    }

    
	/// <summary>
	/// Request with a machine id and a Parent value, both written as longs.
	/// </summary>
	public class GetMachineData : IMessage
    {
		public long MachineId;
        public long Parent;

        public GetMachineData() { MsgType = IMsgType.MachineGetMachineData; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);		
			payload.Add(Parent);
        }
        protected override void deserialize(iStream payload)
        {
			MachineId = payload.ToInt64();
            Parent = payload.ToInt64();
        }
    }

	/// <summary>
	/// Stats is created in the constructor and deserialize fills that same instance, unlike
	/// MachineRetOptions, which creates a new list on read.
	/// </summary>
	public class RetMachineData : IMessage
    {
		public KeyValueList Stats;

        public RetMachineData() 
		{ 
			MsgType = IMsgType.MachineRetMachineData;
			Stats = new KeyValueList(); 
		}

        protected override void serialize(iStream payload)
        {
			Stats.Serialize(payload);
        }
        protected override void deserialize(iStream payload)
        {
			Stats.Deserialize(payload);
        }
    }

	/// <summary>
	/// Same layout as RetMachineData: the whole payload is the KeyValueList written by its own
	/// Serialize.
	/// </summary>
	public class MachineKeepAlive : IMessage
    {
		public KeyValueList Stats;

        public MachineKeepAlive() 
		{ 
			MsgType = IMsgType.MachineKeepAlive;
			Stats = new KeyValueList(); 
		}

        protected override void serialize(iStream payload)
        {
			Stats.Serialize(payload);
        }
        protected override void deserialize(iStream payload)
        {
			Stats.Deserialize(payload);
        }
    }

	/// <summary>
	/// Request holding only a MachineId.
	/// </summary>
	public class MachineGetServiceActivity : IMessage
    {
		public long MachineId;

        public MachineGetServiceActivity() { MsgType = IMsgType.MachineGetServiceActivity; }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
        }
        protected override void deserialize(iStream payload)
        {
			MachineId = payload.ToInt64();
        }
    }

	/// <summary>
	/// ServiceOnline and Syncing are booleans, while NonServiceOnline is sent as an Int32 between
	/// them. The client API version comes last.
	/// </summary>
	public class MachineRetServiceActivity : IMessage
    {
        public bool     ServiceOnline;
		public Int32	NonServiceOnline;
		public bool     Syncing;
        public Version  ClientApiVersion;

        public MachineRetServiceActivity() { MsgType = IMsgType.MachineRetServiceActivity; }

        protected override void serialize(iStream payload)
        {
            payload.Add(ServiceOnline);
			payload.Add(NonServiceOnline);
			payload.Add(Syncing);
            payload.Add(ClientApiVersion); 
        }
        protected override void deserialize(iStream payload)
        {
            ServiceOnline = payload.ToBool();
			NonServiceOnline = payload.ToInt32();
			Syncing = payload.ToBool();
            ClientApiVersion = payload.ToVersion();
        }
    }

    /// <summary>
    /// Holds only a MachineId. The second constructor sets the id and the message type in one step.
    /// </summary>
    public class MachineSetDelete : IMessage
    {
		public long MachineId;

        public MachineSetDelete() { MsgType = IMsgType.MachineSetDelete; }
		public MachineSetDelete(long id) { MachineId = id; MsgType = IMsgType.MachineSetDelete; }

        protected override void serialize(iStream payload)
        {
			payload.Add(MachineId);
        }
        protected override void deserialize(iStream payload)
        {
			MachineId = payload.ToInt64();
        }
    }
}
