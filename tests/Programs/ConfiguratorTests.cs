/*
 * Runs the configurator's non-public static Main by reflection, capturing its console output. It
 * works on the DefaultAccessPermission binary value under HKLM SOFTWARE\Microsoft\Ole. Each test
 * seeds that value as a security descriptor built from SDDL, or deletes it, then runs Main. It
 * then parses the stored bytes back and checks the ACE for the Network Service SID.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Meltalio.Client.Windows.Configurator;
using Microsoft.Win32;
using Xunit;

namespace Tests.Programs
{
    // The configurator through its Main, on Mono's file-backed registry (test.sh points MONO_REGISTRY_PATH at bin/registry).
    public class ConfiguratorTests
    {
        const string OleKey = @"SOFTWARE\Microsoft\Ole", ValueName = "DefaultAccessPermission";

        static string RunMain()
        {
            // Program and its Main are not public, so they are found through the assembly that
            // holds COMSecurityUpdateHelper.
            var main = typeof(COMSecurityUpdateHelper).Assembly.GetType("Meltalio.Client.Windows.Configurator.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console.Out is swapped only for the call and restored in finally, so a throwing Main
            // does not leave later code writing into this buffer.
            Console.SetOut(output);
            try { main.Invoke(null, new object[] { new string[0] }); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        static byte[] Blob(string sddl)
        {
            // The SDDL is parsed and written out as exactly BinaryLength bytes, which is the form
            // stored as the registry value.
            var sd = new RawSecurityDescriptor(sddl);
            var blob = new byte[sd.BinaryLength];
            sd.GetBinaryForm(blob, 0);
            return blob;
        }

        static void SetValue(byte[] blob)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OleKey))
                key.SetValue(ValueName, blob, RegistryValueKind.Binary);
        }

        static byte[] ReadValue()
        {
            // OpenSubKey returns null when the key is absent; every test writes or creates the key
            // before reading it.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(OleKey))
                return (byte[])key.GetValue(ValueName);
        }

        [Fact]
        public void AddsNetworkServiceAceToAnExistingValue()
        {
            SetValue(Blob("O:BAG:BAD:(A;;0x3;;;BA)"));

            Assert.Contains("completed successfully", RunMain());

            // The seeded ACE for BA with mask 0x3 stays first, and the Network Service ACE with
            // mask 11 follows it.
            var aces = new RawSecurityDescriptor(ReadValue(), 0).DiscretionaryAcl.Cast<CommonAce>().ToList();
            Assert.Equal(2, aces.Count);
            Assert.True(aces[1].SecurityIdentifier.IsWellKnown(WellKnownSidType.NetworkServiceSid));
            Assert.Equal(11, aces[1].AccessMask);
        }

        [Fact]
        public void LeavesTheValueWhenTheAceAlreadyHasTheRights()
        {
            // Four trailing bytes that a rewrite would drop, so an untouched value is told from a rewritten one.
            byte[] blob = Blob("D:(A;;0xf;;;NS)").Concat(new byte[4]).ToArray();
            // Mask 0xf already has every bit of 11 (0xB), so the configurator should find nothing
            // to add.
            SetValue(blob);

            Assert.Contains("completed successfully", RunMain());
            // The comparison is byte for byte, trailing bytes included, which proves the value was
            // not rewritten.
            Assert.Equal(blob, ReadValue());
        }

        [Fact]
        public void WritesTheValueWithTheAceWhenThereIsNone()
        {
            // With false, DeleteValue does not throw when the value is absent, so the test starts
            // with no value, whatever earlier tests stored.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OleKey))
                key.DeleteValue(ValueName, false);

            Assert.Contains("completed successfully", RunMain());

            CommonAce ace = Assert.Single(new RawSecurityDescriptor(ReadValue(), 0).DiscretionaryAcl.Cast<CommonAce>());
            Assert.True(ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.NetworkServiceSid));
            Assert.Equal(11, ace.AccessMask);
        }
    }
}
