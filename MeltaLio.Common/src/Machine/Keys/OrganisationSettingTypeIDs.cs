namespace MeltaLio.Common.Machine.Keys
{
    /// <summary>
    /// All of the ID enumeration values for OrganzationSettings represented as a constant.
    /// </summary>
    public static class OrganisationSettingTypeIDs
    {
        /// <summary>
        /// Numeric ids are fixed; add new types with new numbers rather than reusing these.
        /// </summary>
        public const int General                        = 0;

        public const int PrimaryStorageCustomS3Config   = 1;
        public const int PrimaryStorageNetworkDriveConfig   = 2;

        public const int SecondaryStorageCustomS3Config     = 3;
        public const int SecondaryStorageNetworkDriveConfig = 4;
    }
}
