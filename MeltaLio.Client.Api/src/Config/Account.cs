using System;
using System.IO;
using System.Xml.Serialization;
using MeltaLio.Common.Security.DataEncryption;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Config
{
	/// <summary>
	/// Account settings stored as XML under the common application data folder. In memory Key is
	/// plain; on disk it is encrypted.
	/// </summary>
	public class Account
	{
		// path of the config file
		private const string relPath = "|ZalsaRia|Service|Account.xml";

		public long MachineID;
		public byte[] Key;
        public string MachineName;

        public Account() 
		{
		}

		public void Save()
		{
            Save(GetPath());
		}

        public void Save(string path)
		{
            // Plain string replacement, so a path containing ".xml" anywhere else would also be
            // altered.
            string backupSingle = path.Replace(".xml", ".tmp");
            string backupDouble = path.Replace(".xml", ".bak");
			try 
			{
                // First attempt to copy to a tmp file, then move it over this file!
                if (File.Exists(path))
                    File.Copy(path, backupDouble, true);
			
				// Serialise the object and send it to the file
				XmlSerializer ser = new XmlSerializer(typeof(Account));

                this.MachineName = System.Environment.MachineName;
                byte[] plainKey = this.Key;
                // Key is encrypted only for the duration of serialisation and restored in the
                // finally block, so callers never see the encrypted form.
                this.Key = Convert.FromBase64String(KeysEncryptor.Encrypt(Convert.ToBase64String(this.Key)));
                FileStream fw = new FileStream(backupSingle, FileMode.Create);
				try
				{
					ser.Serialize(fw, this);
				}
				finally
				{
					this.Key = plainKey;
					// If Serialize throws, the .tmp file stays behind; the exception is only logged.
					fw.Close();
				}
                // The file is written to .tmp first and then copied over the real file, so a
                // failed write leaves the real file untouched.
                File.Copy(backupSingle, path, true);
                File.Delete(backupSingle);
            }
			catch (Exception e)
			{
                Log.Exception("Account File", e);
			}
		}

		/// <summary>
		/// Returns null when the file is missing or cannot be read; errors are logged, not thrown.
		/// An empty or missing key is left undecrypted.
		/// </summary>
		public static Account Load()
		{
            Account ac = null;
			string path = GetPath();
			if (File.Exists(path))
			{
                FileStream fi = null;
                try
                {
                    // Deserialise a file
                    fi = new FileStream(path, FileMode.Open, FileAccess.Read);
                    XmlSerializer ser = new XmlSerializer(typeof(Account));
                    ac = (Account)ser.Deserialize(fi);
                    if (ac != null && ac.Key != null && ac.Key.Length > 0)
                    {
                        ac.Key = Convert.FromBase64String(KeysEncryptor.Decrypt(Convert.ToBase64String(ac.Key)));
                    }
                }
                catch (Exception e)
                {
                    Log.Exception("Account File", e);
                    // A key that cannot be decrypted is no key: the account counts as unreadable.
                    ac = null;
                }
                finally 
                {
                    if (fi != null) fi.Close();
                }
			}
			return ac;
		}

        /// <summary>
        /// To check whether an account.xml needs to be encrypted with the key that was being used in older build!
        /// </summary>
        public static void CheckAccountXmlHasEncryptedKey()
        {
            try
            {
                string path = GetPath();
                string backupSingle = path.Replace(".xml", ".tmp");
                string backupDouble = path.Replace(".xml", ".bak");
                if (File.Exists(path))
                {
                    using (FileStream fi = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        // Deserialise a file
                        XmlSerializer ser = new XmlSerializer(typeof(Account));
                        Account ac = (Account)ser.Deserialize(fi);

                        // A missing MachineName marks a file written before keys were encrypted;
                        // only such files are rewritten, with the key encrypted.
                        if (ac != null && ac.MachineName == null)
                        {
                            // Close existing FileStream
                            fi.Close();
                            // First attempt to copy to a tmp file, then move it over this file!
                            File.Copy(path, backupDouble, true);

                            // Serialise the object and send it to the file
                            using (FileStream fw = new FileStream(backupSingle, FileMode.Create))
                            {
                                ac.MachineName = System.Environment.MachineName;
                                ac.Key = Convert.FromBase64String(KeysEncryptor.Encrypt(Convert.ToBase64String(ac.Key)));
                                ser.Serialize(fw, ac);
                                fw.Close();
                                File.Copy(backupSingle, path, true);
                                File.Delete(backupSingle);
                            }
                        }
                        fi.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("Account - CheckAccountXmlHasEncryptedKey", e);
            }
        }


        public static string GetPath()
        {
            // Swap relPath separator to the dir one
            string relp = relPath.Replace('|', Path.DirectorySeparatorChar); 

            // relPath starts with a separator, so it is simply appended to the data path. This
            // call also creates the directory as a side effect.
            string path = string.Format("{0}{1}", PathUtils.GetCommonApplicationDataPath(), relp);
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            return path;
        }
	}
}
