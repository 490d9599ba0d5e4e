using System;
using System.IO;
using MeltaLio.Common.Functions;
using System.Xml.Serialization;
using System.Configuration;

namespace MeltaLio.Client.Api.Config
{
	/// <summary>
	/// Server endpoint settings kept in a file. They are reset to the app configuration whenever
	/// the stored host or port differs from it.
	/// </summary>
	public class PhysicalClient
	{
		/// <summary>
		/// Throws from the static initialiser if the setting is missing or not an integer.
		/// </summary>
		private static readonly int defaultPort = int.Parse(ConfigurationManager.AppSettings["MachineServiceDefaultPort"]);

		private const string relPath = "|ZalsaRia|PhysicalClient.xml";

		public long Id;
		public string Domain;
		public int Port;

		public static PhysicalClient Load()
		{
			string path = getPath();
			PhysicalClient cl = null;
			if (File.Exists(path))
			{
				// Deserialise a file
				FileStream fi = new FileStream(path, FileMode.Open, FileAccess.Read);
				XmlSerializer ser = new XmlSerializer(typeof(PhysicalClient));

				using (fi)
					cl = (PhysicalClient)ser.Deserialize(fi);

				// Any mismatch with the configuration, including an empty domain, rewrites the
				// file; the Id is kept.
				if (cl.Domain == null || cl.Domain == "" || cl.Domain != ConfigurationManager.AppSettings["WebServerHost"] || cl.Port != defaultPort)
				{
					// There's issues with retreiving the details - i.e. importing the software on another account
					// Our saved version is incorrect so just reset it to what they computer said
					cl.Domain = ConfigurationManager.AppSettings["WebServerHost"];
					cl.Port = defaultPort;

					cl.save();
				}
			}
			else
			{
				// Serialise the object and send it to the file
				cl = new PhysicalClient();
				// The Id is generated only when the file is first created.
				cl.Id = UniqueID.GetID();
				cl.Domain = ConfigurationManager.AppSettings["WebServerHost"];
				cl.Port = defaultPort;

				cl.save();
			}

			return cl;
		}

		private void save()
		{
			string path = getPath();

			// Serialise the object and send it to the file
			XmlSerializer ser = new XmlSerializer(typeof(PhysicalClient));
			using (FileStream fw = new FileStream(path, FileMode.Create))
				ser.Serialize(fw, this);
		}

		private static string getPath()
		{
			// Swap relPath separator to the dir one
			string relp = relPath.Replace('|', Path.DirectorySeparatorChar);

			string path = string.Format("{0}{1}", PathUtils.GetCommonApplicationDataPath(), relp);
			string dir = Path.GetDirectoryName(path);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			return path;
		}
	}
}
