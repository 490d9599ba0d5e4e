/*
 * Reports machine statistics over a Connection on a repeating timer. The timer is enabled or
 * disabled by the connection's logon state event, and Connection calls SendInitial right after a
 * successful login. The first tick after any state change, and every 144th tick, sends the full
 * report; other ticks send only memory and uptime.
 */
using System;
using System.Net;
using System.Timers;
using MeltaLio.Common;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Constants;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Messaging.Info.General;

namespace MeltaLio.Client.Api.Channel
{
  public class Ping
  {
    /// <summary>
    /// 144 ticks at the 10-minute interval Connection passes make 24 hours.
    /// </summary>
    private const int cPingCountResendFullInfo = 6 * 24; // Full Info again after 24 Hours
    private int gSmallPingCount;
    private bool gSentFullInfo;
    private Timer pingTimer;
    private Connection conn;

    public Ping(Connection c, int pingMinutes)
    {
      conn = c;
      gSentFullInfo = false;
      gSmallPingCount = 0;
      // Minutes to milliseconds, e.g. 10 gives 600000.
      double dInterval = (pingMinutes * 1000) * 60;
      pingTimer = new Timer(dInterval);
      pingTimer.Elapsed += PingTimer_Elapsed;
      pingTimer.AutoReset = true;
      conn.ConnectionLogonStateChanged += Conn_LogonStateChanged;
    }

    public void SendInitial() => sendfullInfo();

    public void Cleanup()
    {
      pingTimer.Stop();
      pingTimer.Elapsed -= PingTimer_Elapsed;
      conn.ConnectionLogonStateChanged -= Conn_LogonStateChanged;
    }

    private void PingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Send Big Info every 'n' Cycles and Small Info on other cycles.
      gSmallPingCount += 1;
      // Reaching 144 resets the count and clears the flag, so this tick sends the full report.
      if (gSmallPingCount >= cPingCountResendFullInfo)
      {
        gSmallPingCount = 0;
        gSentFullInfo = false;
      }
      if (gSentFullInfo == false)
      {
        sendfullInfo();
      }
      else
      {
        sendUpdateInfo();
      }
    }

    /// <summary>
    /// Stats are gathered inside the try, so an exception part-way still sends the entries already
    /// added and still marks the full report as sent.
    /// </summary>
    private void sendfullInfo()
    {
      var mi = new MachineInfo();
      var info = new RetMachineData();
      try
      {
        const long dblVer = 3;
        info.Stats.Add(0, dblVer, "HW_APMem", mi.AvailablePhysicalMemory.ToString());
        info.Stats.Add(0, dblVer, "HW_UpTime", mi.UpTime.ToString());
        info.Stats.Add(0, dblVer, "HW_HName", mi.MachineName);
        //
        var os = Platform.GetOS();
        if (os == Platform.OS.Windows)
        {
          info.Stats.Add(0, dblVer, "HW_OSV", OSVersionInfo.VersionString);
          info.Stats.Add(0, dblVer, "HW_OSName", OSVersionInfo.Name);
          info.Stats.Add(0, dblVer, "HW_OSEdition", OSVersionInfo.Edition);
          info.Stats.Add(0, dblVer, "HW_OSPack", OSVersionInfo.ServicePack);
          info.Stats.Add(0, dblVer, "HW_OSArc", OSVersionInfo.BitsToString((int)OSVersionInfo.OSBits));
          info.Stats.Add(0, dblVer, "HW_OSWorkStation", OSVersionInfo.isWorkStation ? "1": "0");
        }
        else
        {
          OperatingSystem oi = Environment.OSVersion;
          info.Stats.Add(0, dblVer, "HW_OSV", oi.Version.ToString());
          info.Stats.Add(0, dblVer, "HW_OSName", os.ToString());
          info.Stats.Add(0, dblVer, "HW_OSEdition", "-");
          info.Stats.Add(0, dblVer, "HW_OSPack", "-");
          info.Stats.Add(0, dblVer, "HW_OSArc", Environment.Is64BitOperatingSystem ? "64" : "32");
        }
        //
        var tzinfo = TimeZoneInfo.Local;
        info.Stats.Add(0, dblVer, "HW_OSTimezoneName", tzinfo.DisplayName);
        info.Stats.Add(0, dblVer, "HW_OSTimezoneOffset", tzinfo.BaseUtcOffset.Ticks.ToString());
        info.Stats.Add(0, dblVer, "HW_PCount", mi.ProcessorCount.ToString());

        var ips = mi.IPAddress;
        if (ips != null)
        {
          info.Stats.Add(0, dblVer, "HW_IPAddr", string.Join(",", ips));
        }

        info.Stats.Add(0, dblVer, "HW_DirSeparator", System.IO.Path.DirectorySeparatorChar.ToString());

        var drives = mi.LogicalDrivesInfo;
        if (drives != null)
        {
          foreach (System.IO.DriveInfo drive in drives)
          {
            // Slashes, then the colon are trimmed from the root name, e.g. "C:\" becomes "HW_LD-C"
            // and "/" becomes "HW_LD-".
            var driveId = string.Format("HW_LD-{0}", drive.Name.Trim(new char[] { '\\', '/' }).Trim(new char[] { ':' }));
            info.Stats.Add(0, dblVer, driveId + "-Name", drive.Name);
            info.Stats.Add(0, dblVer, driveId + "-Ready", drive.IsReady.ToString());
            info.Stats.Add(0, dblVer, driveId + "-Type", drive.DriveType.ToString());
            // Space, size, format and label are read only from ready drives.
            if (drive.IsReady)
            {
              info.Stats.Add(0, dblVer, driveId + "-ASpace", drive.AvailableFreeSpace.ToString());
              info.Stats.Add(0, dblVer, driveId + "-Size", drive.TotalSize.ToString());
              info.Stats.Add(0, dblVer, driveId + "-Format", drive.DriveFormat);
              info.Stats.Add(0, dblVer, driveId + "-Label", drive.VolumeLabel);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Exception("Ping-Full", ex);
      }
      // Send returns false and sends nothing before authentication, yet the flag is still set.
      conn.Send(DataHeader.DataType.IMsgAes, info);
      gSentFullInfo = true;
    }

    private void sendUpdateInfo()
    {
      var mi = new MachineInfo();
      var info = new RetMachineData();
      try
      {
        info.Stats.Add(0, 3, "HW_APMem", mi.AvailablePhysicalMemory.ToString());
        info.Stats.Add(0, 3, "HW_UpTime", mi.UpTime.ToString());
      }
      catch (Exception ex)
      {
        Log.Exception("Ping-Small", ex);
      }
      conn.Send(DataHeader.DataType.IMsgAes, info);
    }

    /// <summary>
    /// A null state is ignored; true enables the timer, false disables it, and either clears the
    /// flag so the next tick sends a full report.
    /// </summary>
    private void Conn_LogonStateChanged(bool? b, string m)
    {
      if (b != null)
      {
        pingTimer.Enabled = (bool)b;
        gSentFullInfo = false;
      }
    }
  }
}
