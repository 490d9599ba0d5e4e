/*
 * Reports facts about the host machine. Each property queries the environment, DNS or the drive
 * list again on every read, so nothing is cached and two reads can differ.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.VisualBasic.Devices;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Facts about this machine that the client reports.
    /// </summary>
    public class MachineInfo
    {
        public string MachineName => Environment.MachineName;

        public ulong AvailablePhysicalMemory => new ComputerInfo().AvailablePhysicalMemory;

        /// <summary>
        /// Masking with int.MaxValue clears the sign bit of the tick count, so the span stays
        /// non-negative even after the counter wraps negative, at about 24.9 days.
        /// </summary>
        public TimeSpan UpTime => TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);

        public int ProcessorCount => Environment.ProcessorCount;

        /// <summary>
        /// The machine's IPv4 addresses.
        /// </summary>
        public string[] IPAddress => Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray();

        public DriveInfo[] LogicalDrivesInfo => DriveInfo.GetDrives();
    }
}
