using System;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Licence;

namespace MeltaLio.Client.Api.Config
{
    /// <summary>
    /// Owns the current Account and replaces it whenever a licence arrives from the server or from
    /// a dropped licence file.
    /// </summary>
    public class Manager : IDisposable
    {
        /// <summary>
        /// DataServices API which provides us with an account
        /// </summary>
		private XDSApi gApi;
        
        /// <summary>
        /// Machine ID and encryption key for XDS
        /// </summary>
        private Account gAccount;

        private LicenceFile gLicenceFile;
        
        public Manager(XDSApi api)
		{
			gApi = api;
			gApi.MachineLicenceArrived += new XDSApi.MachineLicenceDelegate(ApiMachine_MachineLicenceArrived);

            gLicenceFile = new LicenceFile(licenceFileChanged);
        }
        
        public void Dispose()
        {
            gLicenceFile.Dispose();

            gApi.MachineLicenceArrived -= new XDSApi.MachineLicenceDelegate(ApiMachine_MachineLicenceArrived);
        }

        public bool LoadAccount(bool isService)
		{
			// Try loading the account
			gAccount = Account.Load();
			return SetupAccount(isService);
		}

		public void LoadAccount()
		{
			gAccount = Account.Load();
		}

		
		/// <summary>
		/// With no account loaded, the API is left unchanged and false is returned.
		/// </summary>
		public bool SetupAccount(bool isService)
		{
			if (gAccount != null)
				gApi.SetAccount(gAccount.MachineID, gAccount.Key, isService, true, false);
            
            return AccountExists;
		}

        /// <summary>
        /// Whether the account exists or not
        /// </summary>
        public bool AccountExists { get { return (gAccount != null); }}

        
        /// <summary>
        /// Called by GUI OnExit to disconnect from server
        /// </summary>
        public void Logoff(bool bReconnect)
		{
            gApi.Logoff("Account Manager Logoff", bReconnect);
        }
        
        /// <summary>
        /// Only to be called by SetupClientService
        /// Use it when receives new key information through licence.change file
        /// Always update the account.xml file
        /// You haven't use SetupAcc() because you will introduce a race condition because you called SetupAcc() earlier before .UpdateAccount()
        /// </summary>
        public void UpdateAccount(ClientRetAccount msg, bool newKey)
        {
            gAccount = new Account();
            gAccount.MachineID = msg.MachineId;
            gAccount.Key = msg.AesKey;
            gAccount.Save();
            
            gApi.SetAccount(gAccount.MachineID, gAccount.Key, true, msg.AutoRetry, newKey);
        }

        public Account Account
        {
            get { return gAccount; }
        }

        /// <summary>
        /// Requires that an account is already loaded, because the existing machine ID is reused.
        /// </summary>
        private void ApiMachine_MachineLicenceArrived(string code)
        {
            // Check formats and import
            LicenceCode licenceCode = new LicenceCode(code);

            // Keep the existing machine ID and store the new key in the account.xml file
            long machineId = gAccount.MachineID;
            gAccount = new Account();
            gAccount.MachineID = machineId;
            gAccount.Key = licenceCode.AesKey;
            gAccount.Save();

            // Login
            gApi.SetAccount(gAccount.MachineID, gAccount.Key, true, true, false);
        }

        /// <summary>
        /// Unlike a server-sent licence, the file supplies the machine ID too, and the last
        /// argument marks the key as new.
        /// </summary>
        private void licenceFileChanged(LicenceCode licence)
        {
            // Use the ID we just received to create an account.xml file
            gAccount = new Account();
            gAccount.MachineID = licence.MachineId;
            gAccount.Key = licence.AesKey;
            gAccount.Save();

            // Login - disable badlogin flag and reenable autoretry just incase they are set because of previous issues
            gApi.SetAccount(gAccount.MachineID, gAccount.Key, true, true, true);
        }
    }
}
