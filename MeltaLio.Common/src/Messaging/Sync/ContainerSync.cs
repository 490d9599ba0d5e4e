/*
 * Defines a request that carries an id and a path, a reply that carries an id plus a list of
 * objects, and the two record types those lists hold, where each object has its own list of
 * archive entries. Every type writes its fields through iStream in a fixed order and reads them
 * back in that same order, so the write and read methods of a type must be changed together.
 * RetContainerData passes its MsgVersion down to each ObjectData, and ObjectData passes it on to
 * each ObjectArchive, where it decides whether the Deleted flag is on the wire. Both messages
 * carry the Obsolete attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    [Obsolete]
    public class GetContainerData : SMessage
    {
        public long Id;
        public string Path;

        /// <summary>
        /// Sets the wire version to 1 and the type to 300. Path starts as an empty string rather
        /// than null.
        /// </summary>
        public GetContainerData()
        {
            MsgVersion = 1;
            MsgType = 300;
            Path = "";
        }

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

    [Serializable]
    public class ObjectArchive
    {
        public long Id;
        public DateTime Modified;
        public long PatchSize;
        public long ItemSize;
        public bool Deleted;

        /// <summary>
        /// The Deleted flag is written only when msgVersion is above 0. At version 0 an entry is
        /// four values on the stream, and at version 1 or later it is five. Deserialize must get
        /// the same version, or every later read in the stream shifts by one field.
        /// </summary>
        public void Serialize(iStream stream, byte msgVersion)
        {
            stream.Add(Id);
            stream.Add(Modified);
            stream.Add(PatchSize);
            stream.Add(ItemSize);
            if (msgVersion > 0)
                stream.Add(Deleted);
        }

        /// <summary>
        /// Mirrors Serialize field for field. At version 0, Deleted is not read and keeps its
        /// current value, which is false for the new instances that ObjectData creates.
        /// </summary>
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

    [Serializable]
    public class ObjectData
    {
        public long Id;
        public EnumDataItemType ObjectType;
        public string Name;
        public DateTime Modified;
        public DateTime FirstSynced;
        public long Size;
        public bool Deleted;

        public ObjectArchive[] Archives;

        public void Serialize(iStream stream, byte msgVersion)
        {
            stream.Add(Id);
            stream.Add((int)ObjectType);
            stream.Add(Name);
            stream.Add(Modified);
            stream.Add(FirstSynced);
            stream.Add(Size);
            stream.Add(Deleted);

            // A null list is replaced in place with an empty array. Serializing therefore changes
            // the object, and it always writes a count, which is zero in that case.
            if (Archives == null)
                Archives = new ObjectArchive[0];

            stream.Add(Archives.Length);
            foreach (ObjectArchive oa in Archives)
            {
                oa.Serialize(stream, msgVersion);
            }
        }

        public void Deserialize(iStream stream, byte msgVersion)
        {
            Id = stream.ToInt64();
            // The cast accepts any integer, including values that EnumDataItemType does not
            // define.
            ObjectType = (EnumDataItemType)stream.ToInt32();
            Name = stream.ToString();
            Modified = stream.ToDateTime();
            FirstSynced = stream.ToDateTime();
            Size = stream.ToInt64();
            Deleted = stream.ToBool();
            int cnt = stream.ToInt32();
            // A negative count stops decoding with InvalidDataException. A count of 0 skips the
            // loop and leaves Archives as an empty array, never null.
            if (cnt < 0)
                throw new InvalidDataException("Invalid archive count in payload.");
            List<ObjectArchive> archives = new List<ObjectArchive>();
            for (int n = 0; n < cnt; n++)
            {
                ObjectArchive archive = new ObjectArchive();
                archive.Deserialize(stream, msgVersion);
                archives.Add(archive);
            }
            Archives = archives.ToArray();
        }
    }

    [Serializable]
    [Obsolete]
    public class RetContainerData : SMessage
    {
        public long Id;
        public ObjectData[] Objects;

        public RetContainerData()
        {
            MsgType = 301;
        }

        /// <summary>
        /// Use this constructor to choose the version passed to every ObjectData and ObjectArchive.
        /// The parameterless one leaves MsgVersion at the value the base class gives it.
        /// </summary>
        public RetContainerData(byte msgVersion)
        {
            MsgVersion = msgVersion;
            MsgType = 301;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Id);

            if (Objects == null)
                Objects = new ObjectData[0];

            payload.Add(Objects.Length);
            foreach (ObjectData oa in Objects)
            {
                oa.Serialize(payload, MsgVersion);
            }
        }

        protected override void deserialize(iStream payload)
        {
            Id = payload.ToInt64();

            int cnt = payload.ToInt32();
            // Uses the same count rule as ObjectData: a negative count throws, and zero gives an
            // empty Objects array.
            if (cnt < 0)
                throw new InvalidDataException("Invalid object count in payload.");
            List<ObjectData> objects = new List<ObjectData>();
            for (int n = 0; n < cnt; n++)
            {
                ObjectData obj = new ObjectData();
                obj.Deserialize(payload, MsgVersion);
                objects.Add(obj);
            }
            Objects = objects.ToArray();
        }
    }
}
