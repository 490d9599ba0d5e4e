namespace MeltaLio.Common.Security.DataEncryption
{
    /// <summary>
    /// Types of Data Encryption that we currently support.  This must NEVER change use new identifiers
    /// to signify support for stuff.
    /// </summary>
    public enum DataEncryptionType
    {
        /// <summary>
        /// Values may be stored with data, so changing one would make existing data unreadable.
        /// </summary>
        None = 0,
        AES = 1
    }
}
