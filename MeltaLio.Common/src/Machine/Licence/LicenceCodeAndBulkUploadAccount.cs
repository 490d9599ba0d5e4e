/*
 * Encodes and checks licence codes that pair a machine id with a 32-byte AES key, and keeps a
 * per-machine bulk upload account as XML on a drive. A LicenceCode turns into a string via
 * iStream's ExportToBase64String, writing the id and then the key, and parses back in the same
 * order. Validate checks that string's shape without building an object. BulkUploadAccount saves
 * and loads itself under a folder named after its machine id.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using MeltaLio.Common.Security;
using MeltaLio.Common.Logging;
using ICSharpCode.SharpZipLib.Zip;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Machine.Licence
{
    public class LicenceCode
    {
        public enum EnumValidateCode
        {
            Pass = 0,
            /// <summary>
            /// Ok is an alias of Pass, so both names equal 0 and either one matches a passing
            /// result.
            /// </summary>
            Ok = Pass,
            EmptyErr = 1,
            LengthErr = 2,
            MachineIdErr = 3,
            KeySizeErr = 4,
            FormatErr = 5,
        };

        /// <summary>
        /// Machine id held in the licence code.
        /// </summary>
        long gMachineId;

        /// <summary>
        /// AES key held in the licence code.
        /// </summary>
        byte[] gAesKey;

        /// <summary>
        /// Instantiate a licence code with members populated and valid.
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="aesKey"></param>
        public LicenceCode(long machineId, byte[] aesKey)
        {
            gMachineId = machineId;
            gAesKey = aesKey;
        }

        /// <summary>
        /// Instantiate a licence code with a newly generated key.
        /// </summary>
        /// <param name="machineId"></param>
        public LicenceCode(long machineId)
        {
            gMachineId = machineId;
            // A freshly generated key of 32 bytes, the size that Validate requires.
            gAesKey = AES.GenerateKey(32);
        }

        /// <summary>
        /// Instantiate a licence code from its encoded form.
        /// </summary>
        /// <param name="code"></param>
        public LicenceCode(string code)
        {
            // No checks are made here; Validate is what reports empty, short or malformed codes as
            // status values.
            codeToFields(code);
        }

        public long MachineId
        {
            get { return gMachineId; }
            set { gMachineId = value; }
        }

        public byte[] AesKey
        {
            get { return gAesKey; }
            set { gAesKey = value; }
        }

        public static EnumValidateCode Validate(string code)
        {
            // Key size in bytes; it is used both in the expected length and in the value read
            // after the id.
            Int32 aesLen = 32;

            // Only the empty string is caught here; a null code goes on to the iStream
            // constructor.
            if (code == "")
            {
                return EnumValidateCode.EmptyErr;
            }

            iStream ms = null;
            try
            {
                // A FormatException from decoding becomes FormatErr; any other exception
                // propagates to the caller.
                ms = new iStream(code);
            }
            catch (FormatException) { return EnumValidateCode.FormatErr; }

            // Expected decoded length is 8 for the Int64 id, 4 for the Int32 that is checked
            // below, and 32 for the key, so 44 in all.
            Int32 len = 8 + 4 + aesLen;
            if (ms.Length != len)
            {
                return EnumValidateCode.LengthErr;
            }

            // Reads consume the stream in order, so the id comes first and ids below 1000 are
            // rejected before the next field is read.
            if (ms.ToInt64() < 1000)
            {
                return EnumValidateCode.MachineIdErr;
            }

            // The Int32 that follows the id must equal the key size, which is 32.
            if (ms.ToInt32() != aesLen)
            {
                return EnumValidateCode.KeySizeErr;
            }

            return EnumValidateCode.Pass;
        }

        public override string ToString()
        {
            return fieldsTocode();
        }

        private void codeToFields(string code)
        {
            iStream f = new iStream(code);
            // Fields are read in the order fieldsTocode writes them: the id, then the key.
            gMachineId = f.ToInt64();
            gAesKey = f.ToBytes();
        }

        private string fieldsTocode()
        {
            iStream code = new iStream();
            code.Add(gMachineId);
            code.Add(gAesKey);
            return code.ExportToBase64String();
        }
    }

    public class BulkUploadAccount
    {
        public const string BasePath = "xpro_data";

        public const string FileName = "account.xml";

        public Int64 MachineId;

        public Byte[] Key;

        public string MachineName;

        public Int64 MigrationAccId; 

        public BulkUploadAccount() { }

        //xpro_data/{machine id}/account.xml
        public void Save(string drive)
        {
            // getPath also creates the machine folder if it is missing, so saving works on a drive
            // that has no account folder yet.
            string path = getPath(drive, MachineId);

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BulkUploadAccount));
                // FileMode.Create overwrites any existing account file. Failures are logged and
                // swallowed, so the caller gets no signal that the save failed.
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    serializer.Serialize(fs, this);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Bulk Upload Account File", ex);
            }
        }

        public string GetDestPath(string drive)
        {
            // Returns the folder only, without account.xml. The drive is prefixed directly, so it
            // needs its own trailing separator: with '/' as separator, drive "/mnt/usb/" and id 42
            // give "/mnt/usb/xpro_data/42".
            return string.Format("{1}{2}{0}{3}", Path.DirectorySeparatorChar, drive, BasePath, MachineId);
        }

        public static BulkUploadAccount Load(string drive, Int64 macId)
        {
            // This goes through getPath, so even a load creates the machine folder.
            return Load(getPath(drive, macId));
        }

        public static BulkUploadAccount Load(string path)
        {
            BulkUploadAccount bua = null;

            // Returns null when the file is absent or cannot be read or deserialised; errors are
            // logged and not thrown.
            if (File.Exists(path))
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                    XmlSerializer serializer = new XmlSerializer(typeof(BulkUploadAccount));
                    bua = (BulkUploadAccount)serializer.Deserialize(fs);
                }
                catch (Exception ex)
                {
                    Log.Exception("Bulk Upload Account File", ex);
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }

            return bua;
        }

        private static string getPath(string drive, Int64 macId)
        {
            // Placeholders are {0} separator, {1} drive, {2} base folder, {3} machine id and {4}
            // file name.
            string path = string.Format("{1}{2}{0}{3}{0}{4}", Path.DirectorySeparatorChar, drive, BasePath, macId, FileName);
            string dir = Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return path;
        }
    }
}
