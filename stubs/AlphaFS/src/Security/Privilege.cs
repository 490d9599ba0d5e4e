// Stand-in for AlphaFS Alphaleonis.Win32.Security.Privilege and PrivilegeEnabler. Token privileges are a
// Windows notion; here the enabler is a scope that changes nothing (access is the process's own).
using System;

namespace Alphaleonis.Win32.Security
{
    public class Privilege
    {
        public static readonly Privilege Backup = new Privilege("SeBackupPrivilege");
        public static readonly Privilege Restore = new Privilege("SeRestorePrivilege");
        readonly string name;
        Privilege(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    public sealed class PrivilegeEnabler : IDisposable
    {
        public PrivilegeEnabler(Privilege privilege, params Privilege[] privileges) { }
        public void Dispose() { }
    }
}
