using System;
using System.Collections.Generic;
using System.IO;

namespace MeltaLio.Common.Machine.DataInterfaces
{
    /// <summary>
    /// The File API provides methods for accessing the file system
    /// </summary>
    public abstract class FileSystemApi
    {
        /// <summary>
        /// Receives a readable message when a path cannot be used or scanned.
        /// </summary>
        public delegate void NotifyPathUsageError(string msg);

       
        #region Classes

        /// <summary>
        /// A machine path split into its folder and file pattern parts.
        /// </summary>
        public class FSPath
        {
            public String FilePattern;
            public String Path;
        }

        /// <summary>
        /// Splits a machine path into folder and file pattern.
        /// </summary>
        public abstract FSPath ResolvePath(String mpath);


        /// <summary>
        /// Holds info returned from a folder enumeration
        /// </summary>
        public class FsFolder
        {
            public List<FsFileInfo> Files = new List<FsFileInfo>();
            /// <summary>
            /// List of subfolder names
            /// </summary>
            public List<String> SubFolders = new List<String>();
            /// <summary>
            /// Child FsFolders
            /// </summary>
            public Dictionary<String, FsFolder> Children = new Dictionary<String, FsFolder>();
            /// <summary>
            /// Folder name without root or path
            /// </summary>
            public String Name;
            /// <summary>
            /// Relative path with root excluded. 
            /// </summary>
            public String Path;
            /// <summary>
            /// The root folder for this folder (And also synce item and task item)
            /// </summary>
            public String Root;

            /// <summary>
            /// Error message set during scan
            /// </summary>
            public String ErrorMesage;
        }

        /// <summary>
        /// Holds info returned from a file enumeration
        /// </summary>
        public class FsFileInfo
        {
            /// <summary>
            /// Filename without path and root
            /// </summary>
            public String Name;
            /// <summary>
            /// File Attributes
            /// </summary>
            public FileAttributes Attribs;
            /// <summary>
            /// File last modified date time
            /// </summary>
            public DateTime Modified;
            /// <summary>
            /// File created date time
            /// </summary>
            public DateTime Created;
            /// <summary>
            /// Filesize
            /// </summary>
            public Int64 Size;
        }


        #endregion

        #region Enumeration

        /// <summary>
        /// Calling this function will search the path and all sub-paths and return a list of all files matching the filePattern and which do not match any of the exlusion filters
        /// </summary>
        /// <param name="mpath"></param>
        /// <param name="lFilesToExclude">List of file to exclude from the search</param>
        /// <param name="lFoldersToExclude">List of folders to exclude from the search</param>
        /// <param name="mfilePattern"></param>
        /// <param name="warningCallback">This callback is called when a path can't be scanned. 
        /// The caller should present this error to the end user</param>
        /// <returns></returns>
        public abstract FsFolder ScanFolder(Int64 syncId, string mpath, string mfilePattern, List<string> lFilesToExclude,
            List<string> lFoldersToExclude, NotifyPathUsageError warningCallback);

        /// <summary>
        /// Calling this function will search the path and all sub-paths and return a list of all files which do not match any of the exlusion filters
        /// </summary>
        /// <param name="mpath"></param>
        /// <param name="lFilesToExclude">List of file to exclude from the search</param>
        /// <param name="lFoldersToExclude">List of folders to exclude from the search</param>
        /// <param name="warningCallback">This callback is called when a path can't be scanned. 
        /// The caller should present this error to the end user</param>
        /// <returns></returns>
        public abstract FsFolder ScanFolder(Int64 syncId, string mpath, List<string> lFilesToExclude,
            List<string> lFoldersToExclude, NotifyPathUsageError warningCallback);

        #endregion

        #region Read/Write

        /// <summary>
        /// Called by the agent to give the agent a warning in case the folder 
        /// has become unavailabel or the path goes outside the data folder range.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="vss">If true a use of VSS will be attempted.</param>
        /// <param name="errorCallback">iCallback with errors is called from this thread</param>
        /// <returns></returns>
        public abstract bool NotifyPathUsage(Int64 syncId, string folder, bool vss,
             NotifyPathUsageError errorCallback);

        /// <summary>
        /// Called by the agent to give the agent a warning in case the folder 
        /// has become unavailabel or the path goes outside the data folder range.
        /// </summary>
        /// <param name="errorCallback">iCallback with errors is called from this thread</param>
        public abstract void NotifyPathRelease(Int64 syncId, NotifyPathUsageError errorCallback);
        /// <summary>
        /// Returns true if the path is an existing file.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public abstract bool FileExists(Int64 syncId, string p);
        /// <summary>
        /// Returns true if the path is an existing folder.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public abstract bool FolderExists(Int64 syncId, string p);
        /// <summary>
        /// Create the folder specified
        /// </summary>
        /// <param name="p"></param>
        public abstract void CreateFolder(Int64 syncId, string p);

        /// <summary>
        /// Get attributes for a file.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public abstract FsFileInfo GetFileAttibutes(Int64 syncId, string p);

        /// <summary>
        /// Opens a file for read access
        /// </summary>
        /// <param name="p"></param>
        /// <param name="replacementPath">If file is in a VSS folder the replacementPath will be set to a VSS copy of the file.</param>
        /// <returns></returns>
        public abstract System.IO.Stream OpenFileForRead(Int64 syncId, string p, out string replacementPath, out string tempPath);

        /// <summary>
        /// Opens a file for read access
        /// </summary>
        /// <param name="p"></param>
        public abstract System.IO.Stream OpenFileForRead(string p);

        /// <summary>
        /// Creates or overwrites a file for write achess.
        /// </summary>
        /// <param name="p"></param>
        public abstract System.IO.FileStream CreateFileForWrite(Int64 syncId, string p);

        /// <summary>
        /// Copy file
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="overwrite"></param>
        public abstract void CopyFile(Int64 syncId, string src, string dst, bool overwrite);
        /// <summary>
        /// Decryption of src and produce a new plain file at dst
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        public abstract void CopyEncrypted(Int64 syncId, string src, string dst, bool srcEncrypted);

        /// <summary>
        /// Decrypt file, store if on disk and write to stream
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public abstract bool CopyEncrypted(Int64 syncId, string src, System.IO.Stream dst, out string errMsg);

        /// <summary>
        /// Read stream, and write encrypted file
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="dst"></param>
        /// <param name="src"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public abstract bool CopyDecrypted(Int64 syncId, string dst, System.IO.Stream src, out string errMsg);

        /// <summary>
        /// Decrytion src and store a copy on dst
        /// </summary>
        /// <param name="src"> source file to be backuped and encrypted</param>
        /// <param name="dst"> destination file to be written</param>
        /// <returns></returns>
        public abstract bool BackupEncryptedFile(string src, string dst);

        /// <summary>
        /// Decrytion src and store a copy on dst
        /// </summary>
        /// <param name="src"> source file to be restored and decrypted</param>
        /// <param name="dst"> destination file to be written</param>
        /// <returns></returns>
        public abstract bool RestoreEncryptedFile(string src, string dst);

        /// <summary>
        /// Delete file
        /// </summary>
        /// <param name="p"></param>
        public abstract void DeleteFile(Int64 syncId, string p);

        /// <summary>
        /// Delete folder
        /// </summary>
        /// <param name="p"></param>
        public abstract void DeleteFolder(Int64 syncId, string p);
        /// <summary>
        /// Move file
        /// </summary>
        public abstract void MoveFile(Int64 syncId, string origPath, string newPath);

        /// <summary>
        /// Change the modified date on a file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="mod"></param>
        public abstract void ChangeFileModified(string path, DateTime mod);

        /// <summary>
        /// Change the file attributes for a file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="attribs"></param>
        public abstract void ChangeFileAttributes(string path, FileAttributes attribs);


        #endregion

        /// <summary>
        /// Reads up to len bytes from the stream into a new array.
        /// </summary>
        public abstract byte[] ReadStream(Stream stream, Int32 len);

        /// <summary>
        /// Returns a path for a temporary file.
        /// </summary>
        public abstract string CreateTempFilePath();
    }
}
