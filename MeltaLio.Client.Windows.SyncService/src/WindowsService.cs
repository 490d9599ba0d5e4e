/*
 * Hosts the sync agent as a Windows service and also installs, uninstalls, starts, stops or
 * restarts that service from the command line. Main turns switches into flags and acts on them in
 * a fixed order, or hands the process to the service host when no action switch is given. Service
 * start runs run, which builds one XDSApi and the managers that share it, and connects the
 * watchdog and the channel's restart event to RestartService. Server orders come back through
 * xdsIMsgCallback. The service name "ZalsaRia" is repeated in the installer classes, the WMI query
 * and the recovery setup, so all of them must agree.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using MeltaLio.Client.Api.Config;
using MeltaLio.Client.Api.Scheduler;
using MeltaLio.Client.Api.SyncControl;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Common;
using MeltaLio.Client.Common.Functions;
using MeltaLio.Client.Windows.FileSystem;
using MeltaLio.Client.Windows.SyncService.Interface;
using MeltaLio.Common;
using MeltaLio.Common.Constants;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Functions;
using System.Configuration.Install;
using System.Collections;
using MeltaLio.Client.Api;
using System.IO;
using MeltaLio.Client.Windows.EventLogs;
using MeltaLio.Common.Machine.DataInterfaces;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MeltaLio.Client.Windows.SyncService
{
	partial class WindowsService : ServiceBase
	{
		/// <summary>
		/// Resolved against the folder of the running assembly; uninstall and RestartService both
		/// launch this executable as a separate process and do not wait for it to exit.
		/// </summary>
		const string serviceUtilModuleName = "ZalsaRia.Client.ServiceUtil.exe";  //not so pretty
		const string cModuleName = "Service Installer";
		/// <summary>
		/// These instance fields are set only by run; if startup throws partway, the later ones
		/// stay null, which is why OnStop uses null-conditional calls.
		/// </summary>
		XDSApi gApi;
		MeltaLio.Client.Api.Config.Manager aManger;
		Controller syncControl;
		Interface.Manager iManager;
		MeltaLio.Client.Api.Scheduler.Manager sManager;
		WatchDog gWatchdog;

		[STAThread]
		static int Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure();
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			// rethrow is true only while ServiceBase.Run is running, so a failure inside the
			// service host goes past the catch below instead of being logged and turned into exit
			// code -1.
			bool install = false, uninstall = false, rethrow = false, console = false, restart = false, start = false, stop = false;

			try
			{
				// Switches may be combined and repeated; an unknown switch is reported on standard
				// error but does not stop the run.
				foreach (string arg in args)
				{
					switch (arg)
					{
						case "-i":
						case "-install":
							install = true;
							break;
						case "-u":
						case "-uninstall":
							uninstall = true;
							break;
						case "-c":
						case "-console":
							console = true;
							break;
						case "-g":
						case "-start":
							start = true;
							break;
						case "-s":
						case "-stop":
							stop = true;
							break;
						case "-r":
							restart = true;
							break;
						default:
							Console.Error.WriteLine("Argument not expected: " + arg);
							break;
					}
				}

				// Actions run in a fixed order whatever the order of the switches: uninstall,
				// install, start, stop, restart, then console mode. For example "-g -u" uninstalls
				// first and then tries to start the service.
				if (uninstall)
				{
					Install( true, args );
				}

				if (install)
				{
					Install( false, args );
				}

				if (start)
				{
					startService();
				}

				if (stop)
				{
					stopService();
				}

				if (restart)
				{
					restartService();
				}

				// Console mode runs the same startup as OnStart in the current process, keeps it
				// alive until Enter is pressed, then stops only the scheduler and disposes the
				// interface manager.
				if (console)
				{
					Versioning version = new Versioning();
					Console.WriteLine("Service Version: {0}", version);
					WindowsService services = new WindowsService();
					services.run();
					Console.ReadLine();
					services.sManager.Stop();
					services.iManager.Dispose();
				}
				else
				{
					// With no switches at all (for example when the Service Control Manager
					// launches the executable), the process becomes the service host; an unknown
					// switch alone also lands here.
					if (!(install || uninstall || start || stop || restart))
					{
						rethrow = true;
						ServiceBase.Run(new ServiceBase[] { new WindowsService() });
						rethrow = false;
					}
				}
				return 0;
			}
			catch (Exception e)
			{
				if (rethrow)
					throw;
				else
				{
					Log.Exception("ZalsaRia Service", e);

					return -1;
				}
			}
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Logs the exception and throws it again, so the process still ends as it would
			// without this handler.
			Exception ex = (Exception)e.ExceptionObject;
			Log.Exception("ZalsaRia Service", ex);
			throw ex;
		}

		public WindowsService()
		{
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		#region service startup code
		/// <summary>
		/// The whole service start is done synchronously inside OnStart, so the Service Control
		/// Manager waits until run returns.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);
			run();
		}

		/// <summary>
		/// The main run function. Creates all required services
		/// </summary>
		private void run()
		{
			try
			{
				// A failed settings.config setup is logged only; startup continues with whatever
				// settings are already in place.
				bool success = new SettingsConfigUtil().ConfigureSettingsFile();
				if (!success)
				{
					Log.Error("Windows Service", "Settings.config file", "Failed to configure settings.config file" );
				}

				MeltaLio.Client.Api.Config.Account.CheckAccountXmlHasEncryptedKey();

				new ClientConst();

				WindowsFileSystemApi fsApi = new WindowsFileSystemApi();
				WindowsEventLogs eventLogs = new WindowsEventLogs();
				WindowsSystemStateApi wssa = new WindowsSystemStateApi();
				// The order below matters: XDSApi must exist before the watchdog and managers that
				// take it, aManger before iManager, and syncControl before sManager. The restart
				// handler and the ServiceInteract callback are attached before any manager starts
				// work that could use them.
				gApi = new XDSApi(StringConstants.SYNC_SERVICE_CONNECTION_NAME, fsApi, wssa, eventLogs);
				gApi.GetConnection.GetTCPClient.RestartSyncService += new MeltaLio.Client.Api.Channel.TCPClient.RestartSyncServiceHandler(RestartService);
				gWatchdog = new WatchDog(gApi);
				gWatchdog.DoReset = new WatchDog.DoResetDelegate(RestartService);
				gWatchdog.Start();
				gApi.ServiceInteract = new XDSApi.ServiceInteractDelegate(xdsIMsgCallback);
				aManger = new MeltaLio.Client.Api.Config.Manager(gApi);
				syncControl = new Controller(gApi);
				iManager = new Interface.Manager(gApi, aManger);
				sManager = new MeltaLio.Client.Api.Scheduler.Manager(gApi, syncControl);
				// The account is loaded before AgentStartupLogging so the logged MachineID can
				// come from it, and before SetupAccount, which is passed true.
				aManger.LoadAccount();

				AgentStartupLogging(aManger);

				aManger.SetupAccount(true);

				CreateEventSourceIfNotExists();

				if (MeltaLio.Client.Api.Config.SettingsConfig.VSSDebugEnabled)
				{
					CheckingRegistryEntries();

					RunVssadminCommands();
				}
			}
			catch (Exception e)
			{
				Log.Exception("Main Thread", e);
			}
		}

		private void CreateEventSourceIfNotExists()
		{
			try
			{
				// The source is registered under the Application log only when missing; creating a
				// source normally needs administrative rights, so a failure here is logged and
				// ignored.
				string source = "ZalsaRia";
				string log = "Application";

				// Create the event source if it does not exist.
				if (!EventLog.SourceExists(source))
				{
					EventLog.CreateEventSource(source, log);
					Log.Info("Windows Service", "CreateEventSourceIfNotExists", "Zalrovel Event source created. Source Name: {0}, Log Name: {1}", source, log);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(string.Format("CreateEventSourceIfNotExists failed. Source Name: {0}, Log Name: {1}", "ZalsaRia", "Application"), ex);
			}
		}

		private void CheckingRegistryEntries()
		{
			try
			{
				// Reads the VSS settings key only to log its values; a missing key is skipped
				// silently, and each value is logged through ToString.
				RegistryKey myKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
				RegistryKey settingsKey = myKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\VSS\Settings");

				if (settingsKey != null)
				{
					string[] names = settingsKey.GetValueNames();

					if (names.Length > 0)
					{
						foreach (string keyName in names)
						{
							string val = settingsKey.GetValue(keyName).ToString();
							MeltaLio.Common.Logging.Log.Info("Windows Service", "CheckingRegistryEntries", "KeyName: {0}, Keyvalue: {1}", keyName, val);
						}
					}
					else
					{
						MeltaLio.Common.Logging.Log.Info("Windows Service", "CheckingRegistryEntries", "No sub-keys exists.");
					}
				}
			}
			catch (Exception ex)
			{
				MeltaLio.Common.Logging.Log.Error("Windows Service", "CheckingRegistryEntries failed. Exception: {0}", ex.Message);
			}
		}

		private void RunVssadminCommands()
		{
			// Each call dumps one vssadmin listing; they run only when VSS debugging is enabled in
			// settings.
			VssadminUtil vssadminUtil = new VssadminUtil();
			vssadminUtil.DumpShadowCopies();
			vssadminUtil.DumpShadowWriters();
			vssadminUtil.DumpShadowProviders();
			vssadminUtil.DumpShadowStorage();
			vssadminUtil.DumpVolumes();
		}
		#endregion

		#region service shutdown and pause
		/// <summary>
		/// Calls the function to kill all running backups/restores, clean up all reminding object
		/// </summary>
		protected override void OnStop()
		{
			base.OnStop();
			// A part that startup did not reach (null) is skipped.
			gWatchdog?.Stop();
			// Teardown order: watchdog and scheduler first, then the interface manager, then every
			// running sync is aborted. The one-second sleep gives the aborted syncs time before
			// the account is logged off and disposed.
			sManager?.Stop();
			iManager?.Dispose();
			syncControl?.AbortAllSyncs(StringConstants.SYNC_SERVICE_SHUTDOWN);
			Thread.Sleep(1000);
			aManger?.Logoff(false);
			aManger?.Dispose();
		}

		protected override void OnPause()
		{
			base.OnPause();
			// Pause keeps iManager and syncControl alive and only stops the watchdog and scheduler
			// and logs the account off; OnContinue starts the watchdog again and reloads the
			// account, passing true.
			gWatchdog.Stop();
			sManager.Stop();
			aManger.Logoff(false);
		}

		protected override void OnContinue()
		{
			base.OnContinue();
			gWatchdog.Start();
			aManger.LoadAccount(true);
		}

		protected override void OnShutdown()
		{
			base.OnShutdown();
		}
		#endregion

		/// <summary>
		/// The server's orders that XDSApi hands to the service; the reply, if any, goes back to
		/// the server. A failing order is logged and gets no reply.
		/// </summary>
		private IMessage xdsIMsgCallback(IMsgTransport msg)
		{
			try
			{
				// Message types not listed fall through and produce no reply. MachineNotification
				// is handled but never answered.
				switch (msg.MsgType)
				{
					case IMsgType.MachineNotification:
						processMachineNotification(msg);
						return null;
					case IMsgType.MachineSyncStart:
						return processMachineSyncStart(msg);
					case IMsgType.MachineRestoreStart:
						return processMachineRestoreStart(msg);
					case IMsgType.ClientGetServiceInfo:
						return processGetServiceInfo(msg);
					case IMsgType.ClientRetServiceInfo:
						return processRetServiceInfo(msg);
				}
			}
			catch (Exception ex)
			{
				Log.Exception("Windows Service: message " + msg.MsgType, ex);
			}
			return null;
		}

		private void processMachineNotification(IMsgTransport m)
		{
			MachineNotification ret = new MachineNotification();
			ret.Deserialize(m.Payload);
			MeltalioLogger.log(ret, MeltalioLogger.MessageDirection.In);

			// Only the MachineUninstall notification type does anything; every other notification
			// is logged and ignored.
			switch (ret.NotifyType)
			{
				case IMsgType.MachineUninstall:
					uninstall();
					break;
			}

		}

		private void uninstall()
		{
			// CodeBase is a file URI, so the directory string still starts with the six-character
			// file scheme prefix, which Remove(0, 6) cuts off to leave a local path. The utility
			// is started with "-u".
			ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), serviceUtilModuleName).Remove(0, 6), "-u");
			startInfo.RedirectStandardError = false;
			startInfo.RedirectStandardInput = false;
			startInfo.RedirectStandardOutput = false;
			startInfo.UseShellExecute = false;
			Process.Start(startInfo);
		}

		private IMessage processMachineSyncStart(IMsgTransport m)
		{
			SyncStart ss = new SyncStart(m.Payload);

			Log.Debug("WindowService", "ProcessMachineSyncStart", "Payload info {0}", ss.ProfileId);

			// Start true begins a sync of the named profile and false aborts it; either way the
			// parsed request itself is returned as the reply.
			if (ss.Start)
			{
				Log.Info("WindowService", "ProcessMachineSyncStart", "StartSync for DID:{1}, ProfileId:{0}", ss.ProfileId, ss.MachineId);

				syncControl.StartProfileSync(ss.ProfileId);
			}
			else
			{
				syncControl.AbortProfileSync(ss.ProfileId);
			}

			return ss;
		}

		private IMessage processMachineRestoreStart(IMsgTransport m)
		{
			RestoreStart rs = new RestoreStart(m.Payload);

			// As with syncs, Start chooses between starting and aborting the restore described by
			// SyncType and Query, and the request is echoed back.
			if (rs.Start)
			{
				syncControl.StartRestore(rs.SyncType, rs.Query);
			}
			else
			{
				syncControl.AbortRestore(rs.SyncType, rs.Query);
			}

			return rs;
		}

		private IMessage processGetServiceInfo(IMsgTransport msg)
		{
			ClientRetServiceInfo ret = new ClientRetServiceInfo();

			// The WHERE clause matches the service name exactly, so at most one row is returned.
			// If none is found the reply keeps the default values of ClientRetServiceInfo.
			ObjectQuery objectQuery = new SelectQuery("select name, startname from Win32_Service where name = 'ZalsaRia'");

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(objectQuery))
			{
				//This loop will only run once
				foreach (ManagementObject service in searcher.Get())
				{
					string startname = service["StartName"].ToString();
					// The built-in system account is reported only as a flag; any other logon name
					// is sent back as UserName with the flag cleared.
					if (startname == "LocalSystem")
					{
						ret.LocalSystemUser = true;
					}
					else
					{
						ret.UserName = startname;
						ret.LocalSystemUser = false;
					}

					service.Dispose();
				}
			}

			return ret;
		}

		private IMessage processRetServiceInfo(IMsgTransport msg)
		{
			ClientRetServiceInfo ret = new ClientRetServiceInfo();
			ret.Deserialize(msg.Payload);
			ClientGetServiceInfo d = new ClientGetServiceInfo();

			// DoRestart asks only for a restart and leaves the logon account unchanged. Otherwise
			// the logon account is changed first and the restart applies it. Both paths reply with
			// an empty ClientGetServiceInfo.
			if (ret.DoRestart)
			{
				RestartService();
				return d;
			}
			MeltaLio.Client.Common.Functions.WindowsService.SetServiceAccount("ZalsaRia", ret.LocalSystemUser, ret.UserName, ret.Password);
			RestartService();


			return d;
		}

		private void AgentStartupLogging(MeltaLio.Client.Api.Config.Manager accMgr)
		{
			try
			{
				// Empty category and method strings keep these lines as a plain banner. Keys
				// missing from appSettings are logged with an empty value, and the two debug keys
				// are logged only when present.
				Log.Info("", "", "---------------------------------------------------");

				Log.Info("", "", "Agent Starting  Version: {0}", XDSApi.ApiVersion.ToString());

				Log.Info("", "", "---------------------------------------------------");

				Log.Info("", "", "Parameters:");

				Log.Info("", "", "ServerAddress: {0}", ConfigurationManager.AppSettings["ServerAddress"]);

				Log.Info("", "", "WebServerHost: {0}", ConfigurationManager.AppSettings["WebServerHost"]);

				Log.Info("", "", "UseHttps: {0}", ConfigurationManager.AppSettings["UseHttps"]);

				Log.Info("", "", "MachineServiceDefaultPort: {0}", ConfigurationManager.AppSettings["MachineServiceDefaultPort"]);

				Log.Info("", "", "MachineID: {0}", accMgr != null && accMgr.AccountExists ? accMgr.Account.MachineID.ToString() : "");

				if (ConfigurationManager.AppSettings["ZalrovelDebug"] != null)
				{
					Log.Info("", "", "ZalrovelDebug: {0}", ConfigurationManager.AppSettings["ZalrovelDebug"]);
				}

				if (ConfigurationManager.AppSettings["TestingAgent"] != null)
				{
					Log.Info("", "", "TestingAgent: {0}", ConfigurationManager.AppSettings["TestingAgent"]);
				}

				Log.Info("", "", "---------------------------------------------------");
			}
			catch (Exception ex)
			{
				Log.Exception("Startup logging", ex);
			}
		}

		/// <summary>
		/// Static so it can serve as the TCPClient restart event, the watchdog reset delegate and
		/// the server-order handlers. It launches the utility with "-r" and returns at once; a
		/// launch failure is only logged.
		/// </summary>
		public static void RestartService()
		{
			try
			{
				Log.Info("Service", "RestartService", "Zalrovel Service requesting restart");

				ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), serviceUtilModuleName).Remove(0, 6), "-r");
				startInfo.RedirectStandardError = false;
				startInfo.RedirectStandardInput = false;
				startInfo.RedirectStandardOutput = false;
				startInfo.UseShellExecute = false;
				Process.Start(startInfo);
			}
			catch (Exception e)
			{
				Log.Error("Service", "RestartService", "Failed to restart service. Exception: {0}", e.Message);
			}
		}

		private static void Install(bool undo, string[] args)
		{
			try
			{
				// UseNewContext gives the installer a fresh log context; the state dictionary is
				// shared by Install, Commit and Rollback, so they must receive the same instance.
				using (AssemblyInstaller inst = new AssemblyInstaller(typeof(WindowsService).Assembly, args))
				{
					IDictionary state = new Hashtable();
					inst.UseNewContext = true;
					try
					{
						if (undo)
							inst.Uninstall(state);
						else
						{
							// stopService returns false only when the ServiceController call
							// throws, for example when no service named "ZalsaRia" exists. So
							// install, commit and recovery setup run only for a fresh install, and
							// an existing service is just stopped and started again.
							if (!stopService())
							{
								inst.Install(state);
								inst.Commit(state);
								setServiceRecovery();
							}
							startService();
						}
					}
					catch
					{
						// On any failure the install is rolled back and a start is attempted;
						// errors from that cleanup are swallowed so the original exception is the
						// one rethrown to the outer catch, which logs it.
						try
						{
							inst.Rollback(state);
							startService();
						}
						catch
						{
						}
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Exception(cModuleName, ex);
			}
		}

		private static bool stopService()
		{
			try
			{
				// Returns true whether or not the service was running; WaitForStatus has no
				// timeout, so a service that never stops blocks here.
				System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("ZalsaRia");
				if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
				{
					sc.Stop();
					sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void startService()
		{
			try
			{
				System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("ZalsaRia");
				// A service that is still stopping is waited on first. Only a Stopped service is
				// started; any other state, such as Running, is left as it is and still logs
				// "started service".
				if (sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
				{
					sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
				}

				if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
				{
					sc.Start();
				}
				Log.Info(cModuleName, "Install", "started service");
			}
			catch (Exception e)
			{
				// Errors are both logged and written to the console, because this also runs from
				// the command-line install path.
				Log.Error(cModuleName, "The service could not be started. Please start the service manually. Error: {0} ", e.Message);
				Console.WriteLine(e.Message);
			}
		}

		private static void restartService()
		{
			// The result of stopService is ignored, so a start is always attempted even when no
			// service exists.
			stopService();
			startService();
		}

		private static void setServiceRecovery()
		{
			// The handles are plain ints so the finally block can test which ones were actually
			// obtained and release only those, in the reverse order of acquiring them.
			int hSCM = 0;
			int hSC = 0;
			int locker = 0;

			modAPI.SERVICE_FAILURE_ACTIONS SFA;
			modAPI.SC_ACTION[] arrSCA = new modAPI.SC_ACTION[3];

			IntPtr ptrSFA = new IntPtr();

			try
			{
				//Obtengo manejador al administrador de servicios
				hSCM = modAPI.OpenSCManagerA(null, null, modAPI.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);

				//validar
				if (hSCM < 1)
				{
					throw new Exception("Unable to open the Services Manager.");
				}

				//prevents this behaviour when the service is restarted at the same time as machine is started
				//  http://support.microsoft.com/kb/913861
				//  http://support.microsoft.com/kb/824344
				//  http://support.microsoft.com/kb/555661
				locker = modAPI.LockServiceDatabase(hSCM);
				// The service database stays locked from here until the finally block, covering
				// both configuration changes below.
				if (locker < 1)
				{
					throw new Exception("Unable to lock the Services Manager.");
				}

				//Obtengo manejador al servicio
				hSC = modAPI.OpenServiceA(hSCM, "ZalsaRia", modAPI.ACCESS_TYPE.SERVICE_ALL_ACCESS);

				//validar
				if (hSC < 1)
				{
					throw new Exception("Unable to open the Service for modification.");
				}

				//modifico parámetros básicos del servicio
				if (!modAPI.ChangeServiceConfigA(hSC, modAPI.ServiceType.SERVICE_INTERACTIVE_PROCESS | modAPI.ServiceType.SERVICE_WIN32_OWN_PROCESS,
												 -1, -1, null, null, 0, null, null, null, null))
				{
					throw new Exception("Unable to change the Service settings.");
				}

				//==============================================
				//configuro parámetros de recuperación del servicio
				//==============================================

				//establezco parámetros de servicio reiniciado
				SFA.dwResetPeriod = 600;
				SFA.lpRebootMsg = "ZalsaRia Sync Service fail! Rebooting...";
				SFA.lpCommand = "";

				//genero las 3 acciones de recuperación
				SFA.cActions = arrSCA.Length;
				// Delays are in milliseconds: each of the three failures within a reset period
				// restarts the service after 30 seconds.
				arrSCA[0].Delay = 30000;
				arrSCA[0].SCActionType = modAPI.SC_ACTION_TYPE.SC_ACTION_RESTART;
				arrSCA[1].Delay = 30000;
				arrSCA[1].SCActionType = modAPI.SC_ACTION_TYPE.SC_ACTION_RESTART;
				arrSCA[2].Delay = 30000;
				arrSCA[2].SCActionType = modAPI.SC_ACTION_TYPE.SC_ACTION_RESTART;

				//reservo memoria con el tamaño de 3 estructuras SC_ACTION
				ptrSFA = Marshal.AllocHGlobal(Marshal.SizeOf(default(modAPI.SC_ACTION)) * 3);

				//copio en el puntero these 3 estructuras
				modAPI.CopyMemory(ptrSFA, arrSCA, Marshal.SizeOf(default(modAPI.SC_ACTION)) * 3);

				//obtengo el puntero y lo asigno al campo correspondiente de acciones de la estructura principal
				SFA.lpsaActions = ptrSFA.ToInt32();

				//ya puedo llamar a la función:
				if (!modAPI.ChangeServiceConfig2A(hSC, modAPI.InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, ref SFA))
				{
					throw new Exception("Unable to set the Service Failure Actions.");
				}
			}
			catch(Exception ex)
			{
				// Failures are logged and not rethrown, so Install carries on and starts the
				// service even when recovery setup failed.
				Log.Exception(cModuleName, ex);
			}
			finally
			{
				//libero memoria reservada junto con estructura pasada a puntero
				Marshal.FreeHGlobal(ptrSFA);

				if (hSC > 0)
				{
					modAPI.CloseServiceHandle(hSC);
				}

				if (locker > 0)
				{
					modAPI.UnlockServiceDatabase(locker);
				}

				if (hSCM != 0)
				{
					modAPI.CloseServiceHandle(hSCM);
				}
			}
		}
	}

	/// <summary>
	/// This class is used by the windows installer to set the account which this service should
	/// run under
	/// </summary>
	[RunInstaller(true)]
	public sealed class MyServiceInstallerProcess : ServiceProcessInstaller
	{
		public MyServiceInstallerProcess()
		{
			// The service runs under LocalSystem by default; processRetServiceInfo can later
			// switch it to a named account at the server's request.
			Account = ServiceAccount.LocalSystem;
		}
	}
	/// <summary>
	/// This class is used by the windows installer to speciy some service attributes
	/// </summary>
	[RunInstaller(true)]
	public sealed class MyServiceInstaller : ServiceInstaller
	{
		public MyServiceInstaller()
		{
			Description = "Zalrovel Service for automated backups";
			DisplayName = "Zalrovel Sync Service";
			// This name must match the "ZalsaRia" used by ServiceController, the WMI query and
			// setServiceRecovery, or those calls will not find the service. Automatic start makes
			// it start at boot.
			ServiceName = "ZalsaRia";
			StartType = ServiceStartMode.Automatic;
		}
	}
}
