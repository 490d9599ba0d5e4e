/*
 * Defines the setting key names for an S3 storage configuration; each constant's value equals its
 * own name.
 */
using System.Collections.Generic;

namespace MeltaLio.Common.Machine.Keys
{
    public static class OrganisationSettingS3Config
    {
        public const string S3_Name = "S3_Name";
        public const string S3_Description = "S3_Description";
        public const string S3_BucketName = "S3_BucketName";
        public const string S3_AccessKey = "S3_AccessKey";
        public const string S3_SecretKey = "S3_SecretKey";
        public const string S3_URL = "S3_URL";
        public const string S3_OverrideAttributes = "S3_OverrideAttributes";
        public const string S3_RegionEndPoint = "S3_RegionEndPoint";
        public const string S3_UseHttp = "S3_UseHttp";
        public const string S3_ForcePathStyle = "S3_ForcePathStyle";

        /// <summary>
        /// Lists all ten keys in declaration order, so code can walk or check every S3 setting
        /// without naming them one by one; it is a mutable static list shared by all callers.
        /// </summary>
        public static List<string> S3ConfigKeyNamesList = new List<string>()
        {
            S3_Name,
            S3_Description,
            S3_BucketName,
            S3_AccessKey,
            S3_SecretKey,
            S3_URL,
            S3_OverrideAttributes,
            S3_RegionEndPoint,
            S3_UseHttp,
            S3_ForcePathStyle
        };
    }
}
