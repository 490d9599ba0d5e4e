using System;
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Common
{
    /// <summary>
    /// Folders the client programs share. The service creates one instance at start-up, which
    /// makes sure the temp folder exists.
    /// </summary>
    public class ClientConst
    {
        /// <summary>
        /// Folder for temporary copies of files being read (ends with a directory separator, as
        /// callers append file names to it directly).
        /// </summary>
        public static string TempFilePath = String.Format("{0}{1}{2}{1}", PathUtils.GetZalrovelTempPath(), Path.DirectorySeparatorChar, "Temp");

        public ClientConst()
        {
            try
            {
                if (!Directory.Exists(TempFilePath))
                    Directory.CreateDirectory(TempFilePath);
            }
            catch (Exception ex)
            {
                Log.Exception("ClientConst", ex);
            }
        }
    }
}
