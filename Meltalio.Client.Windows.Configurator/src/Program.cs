using System;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Meltalio.Client.Windows.Configurator
{
    /// <summary>
    /// Bit values for the COM access mask; they combine with OR into one ACE mask.
    /// </summary>
    public class COMAccessRIGHTS
    {
        //*****************************************************************************************************
        //This code was taken from http://support.microsoft.com/kb/320533
        //The additional permission is required for multiple channel(2) calls and callback (callback not used)
        //*****************************************************************************************************
        public const int COM_RIGHTS_EXECUTE = 1;
        public const int COM_RIGHTS_EXECUTE_LOCAL = 2;
        public const int COM_RIGHTS_EXECUTE_REMOTE = 4;
        public const int COM_RIGHTS_ACTIVATE_LOCAL = 8;
        public const int COM_RIGHTS_ACTIVATE_REMOTE = 16;
    }
    /// <summary>
    /// Reads the machine-wide COM DefaultAccessPermission descriptor and makes sure NETWORK SERVICE
    /// holds at least the required rights.
    /// </summary>
    public class COMSecurityUpdateHelper
    {
        private readonly string COM_SECURITY_REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Ole";
        private readonly string DEFAULT_ACCESS_KEY_NAME = "DefaultAccessPermission";

        //define required ACL permissions for NETWORK SERVICE Windows user for COM security
        //we will grant EXECUTE, EXECUTE_LOCAL and ACTIVATE_LOCAL
        private readonly int REQ_COM_ACCESS_MASK = COMAccessRIGHTS.COM_RIGHTS_EXECUTE
                                                 | COMAccessRIGHTS.COM_RIGHTS_EXECUTE_LOCAL
                                                 | COMAccessRIGHTS.COM_RIGHTS_ACTIVATE_LOCAL;

        /// <summary>
        /// Returns true when the rights were already present or were written; false when any step
        /// threw.
        /// </summary>
        public bool AddNetworkServicePermissions()
        {
            bool retVal = false;
            try
            {
                bool foundNetworkServiceACE = false;
                bool updateNetwrokServiceAce = true;

                //read the COM security DefaultAccessPermission blob
                RawSecurityDescriptor comRawSecDescriptor = null;
                // Returns null when the value is absent; if the value exists but is not binary,
                // the "as" cast yields null and the descriptor constructor throws into the catch.
                object comSecRegVal = Registry.GetValue(COM_SECURITY_REG_PATH, DEFAULT_ACCESS_KEY_NAME, null);
                if (comSecRegVal == null)
                {
                    //if the registry key is not set, then the defaults would apply.
                    // Starts from an empty DACL, so the NETWORK SERVICE ACE below has a list to
                    // go into (a descriptor made from "" has none).
                    comRawSecDescriptor = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent, null, null, null, new RawAcl(GenericAcl.AclRevision, 1));
                }
                else
                {
                    //Note the byte blob here doesn't have a null termination
                    comRawSecDescriptor = new RawSecurityDescriptor(comSecRegVal as byte[], 0);
                }
                //read the existing DACL
                RawAcl existingDacl = comRawSecDescriptor.DiscretionaryAcl;


                // enumerate all existing ACEs to see if we have an entry for NETWORK SERVICE
                AceEnumerator aceEnum = existingDacl.GetEnumerator();
                while (aceEnum.MoveNext())
                {
                    // The cast assumes every ACE in this DACL is a CommonAce; any other ACE type
                    // throws and ends up in the catch, so the call returns false.
                    CommonAce aceEntry = (CommonAce)aceEnum.Current;

                    // Only the first NETWORK SERVICE ACE is examined and widened; any later ACE
                    // for the same SID is left as it is.
                    if (aceEntry.SecurityIdentifier.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                    {
                        //found an ACE for NETWORK SERVICE
                        foundNetworkServiceACE = true;

                        int origAceMask = aceEntry.AccessMask;

                        //we will need to check for minimum set of required permissions and update it needed

                        aceEntry.AccessMask |= REQ_COM_ACCESS_MASK;

                        // Equal masks mean OR added no bit, so the stored blob is left untouched;
                        // e.g. an existing mask of 15 already holds 1|2|8 = 11.
                        if (origAceMask == aceEntry.AccessMask)
                        {
                            //this ACE already has all the permissions we need, no need to update
                            updateNetwrokServiceAce = false;
                        }
                        break; //stop enumeration after NETWORK SERVICE ACE seen
                    }
                }

                //if NETWORK SERVICE ACE doesn't exist
                //let's create one & add it to our DACL
                if (!foundNetworkServiceACE)
                {
                    //we will add a new ACE for NETWORK SERVICE
                    int origAceMask = 0;
                    // With the rights constants this mask is 1|2|8 = 11; the remote rights 4 and
                    // 16 are never granted.
                    origAceMask |= REQ_COM_ACCESS_MASK;

                    //use the Network Service well-Known SID to create
                    //a new ACE object.
                    SecurityIdentifier networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                    // A plain access-allowed ACE with no inheritance flags, appended at the end of
                    // the DACL.
                    CommonAce newAce = new CommonAce(
                        AceFlags.None,
                        AceQualifier.AccessAllowed,
                        origAceMask,
                        networkServiceSid,
                        false, //Not a callback
                        null  //CAllback data not used
                        );

                    //Insert this ACE at the last
                    existingDacl.InsertAce(existingDacl.Count, newAce);
                }

                //update the registry if needed
                if (updateNetwrokServiceAce)
                {
                    //update the ACL info
                    comRawSecDescriptor.DiscretionaryAcl = existingDacl;

                    //read back the updated SD
                    var newAccessRightsBin = new byte[comRawSecDescriptor.BinaryLength];
                    // The buffer was sized from BinaryLength after the DACL change, so it fits the
                    // grown descriptor exactly.
                    comRawSecDescriptor.GetBinaryForm(newAccessRightsBin, 0);

                    //update the registry
                    Registry.SetValue(COM_SECURITY_REG_PATH, DEFAULT_ACCESS_KEY_NAME, newAccessRightsBin, RegistryValueKind.Binary);
                }

                // Reached both when the value was rewritten and when no change was needed, so true
                // means "now has the rights", not "was changed".
                retVal = true;

            }
            catch (Exception exc)
            {
                // Every failure, including a registry write denied for lack of admin rights, is
                // reported only here and turned into a false result.
                Console.WriteLine("Failed while checking/updating NETWORK SERVICE ACL for COM security. Error: {0}", exc.Message);
            }
            return retVal;
        }
    }
    /// <summary>
    /// Entry point: runs the check/update once and prints the outcome; it always returns exit code
    /// 0 either way.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            COMSecurityUpdateHelper comSecHelper = new COMSecurityUpdateHelper();
            if(comSecHelper.AddNetworkServicePermissions())
            {
                Console.WriteLine("NETWORK SERVICE permission check/update completed successfully!.");
            }
            else
            {
                Console.WriteLine("NETWORK SERVICE permission check/update failed.");
            }
        }
    }
}
