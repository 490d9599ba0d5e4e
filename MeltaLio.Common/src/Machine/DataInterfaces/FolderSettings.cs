/*
 * Describes one scanned folder with its subfolder names and files, and orders and compares
 * settings by AbsFilePath without regard to letter case.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Messaging.Sync;

namespace MeltaLio.Common.Machine.DataInterfaces
{
    public class FolderSettings : IComparable<FolderSettings>, IEquatable<FolderSettings>
    {
        public List<string> Folders = new List<string>();
        public List<BasicFile> Files = new List<BasicFile>();
        public String Root;
        public String RelFilePath;
        public String AbsFilePath;
        public String ScanPattern;

        #region IComparable member

        /// <summary>
        /// Lowercases and trims both paths first, so " C:\Data" and "c:\data" sort as equal;
        /// AbsFilePath must be set on both objects.
        /// </summary>
        public int CompareTo(FolderSettings other)
        {
            return AbsFilePath.ToLower().Trim().CompareTo(other.AbsFilePath.ToLower().Trim());
        }

        public bool Equals(FolderSettings other)
        {
            // Case-insensitive but untrimmed, matching the hash code below.
            return AbsFilePath.Equals(other.AbsFilePath, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Ignores case as Equals does, so equal settings share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(AbsFilePath);
        }

        #endregion
    }
}
