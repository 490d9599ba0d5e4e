namespace MeltaLio.Common.Security
{
    /// <summary>
    /// Types of tokens we provide, ReadOnly should be used when the token will only
    /// be used for reading / download items to cloud / restore from cloud and ReadWrite
    /// should only be used, when applications need to be able to delete / move items
    /// </summary>
    public enum EnumAccess
    {
        /// <summary>
        /// ReadWrite is 0, so it is the default value of this enum.
        /// </summary>
        ReadWrite,
        ReadOnly
    }
}
