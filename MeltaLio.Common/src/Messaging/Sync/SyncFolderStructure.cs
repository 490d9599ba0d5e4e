/*
 * Describes one folder's listing for a sync: its relative path, an array of file entries, the
 * names of its subfolders and an error message. The message writes a count followed by each
 * BasicFile, then the folder array and then the error text. It passes its own MsgVersion to each
 * file entry, so both ends agree on whether the encryption flag is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class BasicFile
    {
        public string Name;
        public DateTime ModifiedDate;
        public long Size;
        public bool EncryptedOnDisk;

        public void Serialize(iStream stream, byte MsgVersion)
        {
            stream.Add(Name);
            stream.Add(ModifiedDate);
            stream.Add(Size);

            // EncryptedOnDisk goes on the wire only from version 1 on. A version 0 entry is three
            // values and a version 1 entry is four, so Deserialize must use the same version.
            if (MsgVersion >= 1)
            {
                stream.Add(EncryptedOnDisk);
            }
        }

        public void Deserialize(iStream stream, byte MsgVersion)
        {
            Name = stream.ToString();
            ModifiedDate = stream.ToDateTime();
            Size = stream.ToInt64();

            if (MsgVersion >= 1)
            {
                EncryptedOnDisk = stream.ToBool();
            }
        }
    }

    [Serializable]
    public class SyncFolderStructure : SMessage
    {
        public string RelFolderPath;
        public BasicFile[] Files;
        public string[] Folders;
        public string ErrorMessage;

        public SyncFolderStructure()
        {
            MsgType = EnumMsgType.SyncFolderStructure;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(RelFolderPath);
            // Files must not be null here, because its Length is read directly. The length goes
            // first so the reader knows how many BasicFile entries follow.
            payload.Add(Files.Length);
            foreach (BasicFile file in Files)
            {
                file.Serialize(payload, MsgVersion);
            }
            payload.Add(Folders);
            payload.Add(ErrorMessage);
        }

        protected override void deserialize(iStream payload)
        {
            RelFolderPath = payload.ToString();
            int count = payload.ToInt32();
            // A negative count throws InvalidDataException. A count of zero gives an empty Files
            // array before the folder names are read.
            if (count < 0)
                throw new InvalidDataException("Invalid file count in payload.");
            List<BasicFile> files = new List<BasicFile>();
            for (int n = 0; n < count; n++)
            {
                BasicFile file = new BasicFile();
                file.Deserialize(payload, MsgVersion);
                files.Add(file);
            }
            Files = files.ToArray();
            Folders = payload.ToStringArray();
            ErrorMessage = payload.ToString();
        }
    }
}
