using System.IO;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Where the boot configuration store is exported ("bcdedit /export") so a system-state
    /// backup picks it up with the rest of its folders.
    /// </summary>
    public static class BCD
    {
        /// <summary>
        /// Full path of the export file, in a folder of its own under the temp path. The folder
        /// is created here because bcdedit does not create it.
        /// </summary>
        public static string GetBCDSavePath()
        {
            string folder = Path.Combine(PathUtils.GetZalrovelTempPath(), "BCD");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "BCD");
        }
    }
}
