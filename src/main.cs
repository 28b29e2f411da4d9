/*
 * Shared base for WMI-backed cmdlets: it provides the ComputerName, Credential, Timeout and Force
 * parameters, load-balance policy lookup tables, and helpers that query root\<namespace> on the
 * target computer. Each helper that builds a ManagementScope pairs computername with one
 * ConnectionOptions object, which is created from Credential on first use and then reused. The
 * helpers differ in how they fail: the GetWmiObjects overloads log the exception and return null,
 * while the associator, object-path and LUN lookups raise terminating errors. ValidateDisk checks
 * disk-name syntax before callers look the disks up.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management;
using System.Management.Automation;

namespace galdalor
{
    public class DormedorCommmandBase : PSCmdlet
    {
        /// <summary>
        /// "." addresses the local machine, giving scope paths such as \\.\root\wmi.
        /// </summary>
        private string computername = ".";
        private PSCredential credential;
        private bool force;
        /// <summary>
        /// Whole seconds. It is used for enumeration and object-get timeouts by every helper except
        /// the overload that takes its own value.
        /// </summary>
        private int timeout = 5;

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string ComputerName
        {
            get { return computername; }
            set
            {
                computername = value;
            }
        }

        [Credential()]
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public PSCredential Credential
        {
            get { return credential; }
            set
            {
                credential = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public int Timeout
        {
            get { return (timeout); }
            set
            {
                timeout = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public SwitchParameter Force
        {
            get
            {
                return force;
            }
            set
            {
                force = value;
            }
        }

        /// <summary>
        /// Maps lowercase short policy names to numeric codes. Each code is also the index of the
        /// same policy in lbpolicies: rr gives 2 and lbpolicies[2] is RR, auto gives 8 and
        /// lbpolicies[8] is Auto. A Hashtable built this way compares keys case-sensitively, so
        /// lookups need lowercase keys.
        /// </summary>
        protected Hashtable LBHashtable = new Hashtable() { { "unk", 0 }, { "auto", 8 }, { "fo", 1 }, { "wp", 5 }, { "rr", 2 }, { "rrws", 3 }, { "dlqd", 4 } };

        /// <summary>
        /// Members count up from 1, so FAILOVER is 1 and VENDOR_SPECIFIC is 7, matching positions 1
        /// to 7 of lbpolicies. There is no member for 0 or 8.
        /// </summary>
        public enum LBPOLICIES
        {
            DSM_LB_FAILOVER = 1,
            DSM_LB_ROUND_ROBIN,
            DSM_LB_ROUND_ROBIN_WITH_SUBSET,
            DSM_LB_DYN_LEAST_QUEUE_DEPTH,
            DSM_LB_WEIGHTED_PATHS,
            DSM_LB_LEAST_BLOCKS,
            DSM_LB_VENDOR_SPECIFIC
        }

        /// <summary>
        /// Display names indexed by policy code: UNK at 0 through VS at 7, with Auto at 8.
        /// </summary>
        protected readonly string[] lbpolicies = new string[] { "UNK", "FO", "RR", "RRwS", "DLQD", "WP", "LB", "VS", "Auto" };

        /// <summary>
        /// Built by CreatConnectionOptions on the first query and reused afterwards, so Credential
        /// has to be bound before any helper runs; later changes to it are not picked up.
        /// </summary>
        private ConnectionOptions connection = null;

        /// <summary>
        /// Returns every instance of classname in the namespace. When setting up the search throws,
        /// it returns null and the exception goes only to the verbose stream, so callers must
        /// handle null.
        /// </summary>
        protected ManagementObjectCollection GetWmiObjects(string wminamespace, string classname)
        {
            ObjectQuery objQuery = null;
            ManagementObjectCollection objColl = null;
            try
            {
                if (connection == null)
                {
                    CreatConnectionOptions();
                }
                ManagementScope scope = new ManagementScope(@"\\" + computername + @"\root\" + wminamespace, connection);
                objQuery = new ObjectQuery(@"SELECT * FROM " + classname);
                WriteVerbose(objQuery.QueryString);
                EnumerationOptions option = new EnumerationOptions();
                // The timeout field is treated as seconds; the default of 5 gives a five-second
                // enumeration timeout.
                option.Timeout = new TimeSpan(0, 0, timeout);
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery, option);
                objColl = objSearcher.Get();
            }
            catch (Exception ob_Error)
            {
                WriteVerbose("Exception " + ob_Error.Message + " during  GetWmiObjects");
            }
            return objColl;
        }

        /// <summary>
        /// Returns instances whose InstanceId property equals InstanceValue. Failures are handled
        /// as in the unfiltered overload: verbose message and a null result.
        /// </summary>
        protected ManagementObjectCollection GetWmiObjects(string wminamespace, string classname, string InstanceId, string InstanceValue)
        {
            ManagementObjectCollection objColl = null;
            try
            {
                if (connection == null)
                {
                    CreatConnectionOptions();
                }
                ManagementScope scope = new ManagementScope(@"\\" + computername + @"\root\" + wminamespace, connection);
                // Only single quotes are escaped, so callers must double any backslashes
                // themselves. A null value becomes an empty string. Example: SerialNumber with
                // ab'c gives WHERE SerialNumber = 'ab\'c'.
                ObjectQuery objQuery = new ObjectQuery(@"SELECT * FROM " + classname + " WHERE " + InstanceId + " = '" + (InstanceValue ?? String.Empty).Replace("'", "\\'") + "'");
                WriteVerbose(objQuery.QueryString);
                EnumerationOptions option = new EnumerationOptions();
                option.Timeout = new TimeSpan(0, 0, timeout);
                option.ReturnImmediately = true;
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery, option);
                objColl = objSearcher.Get();
            }
            catch (Exception ob_Error)
            {
                WriteVerbose("Exception " + ob_Error.Message + " during  GetWmiObjects");
            }
            return objColl;
        }

        /// <summary>
        /// Runs a caller-built query with its own timeout in seconds and logs the result count at
        /// verbose level. On an exception it writes a warning rather than a verbose line, and
        /// returns null.
        /// </summary>
        protected ManagementObjectCollection GetWmiObjects(string wminamespace, string Query, int TimeOut)
        {
            ManagementObjectCollection objColl = null;
            try
            {
                if (connection == null)
                {
                    CreatConnectionOptions();
                }
                ManagementScope scope = new ManagementScope(@"\\" + computername + @"\root\" + wminamespace, connection);
                ObjectQuery objQuery = new ObjectQuery(Query);
                EnumerationOptions option = new EnumerationOptions();
                option.Timeout = new TimeSpan(0, 0, TimeOut);
                option.ReturnImmediately = true;
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery, option);
                objColl = objSearcher.Get();
                if (objColl != null)
                {
                    WriteVerbose("GetWmiObjects: objColl Count: " + objColl.Count);
                }
                else
                {
                    WriteVerbose("GetWmiObjects: null objColl");
                }
            }
            catch (Exception ob_Error)
            {
                WriteWarning("Exception '" + ob_Error.Message + "' during  GetWmiObjects");
                return null;
            }
            return objColl;
        }

        /// <summary>
        /// Runs an ASSOCIATORS OF query. A failure is terminating rather than returning null.
        /// </summary>
        protected ManagementObjectCollection GetWmiAssociateObjects(string wminamespace, string classname, string InstanceId, string InstanceValue, string ResultClass)
        {
            try
            {
                if (connection == null)
                {
                    CreatConnectionOptions();
                }
                ManagementScope scope = new ManagementScope(@"\\" + computername + @"\root\" + wminamespace, connection);
                // Example: Win32_DiskDrive, DeviceID, X, Y gives Associators Of
                // {Win32_DiskDrive.DeviceID='X'} WHERE ResultClass=Y. Quotes in the value are
                // escaped as in the filtered GetWmiObjects.
                ObjectQuery objQuery = new ObjectQuery("Associators Of {" + classname + "." + InstanceId + "='" + (InstanceValue ?? String.Empty).Replace("'", "\\'") + "'} WHERE ResultClass=" + ResultClass);
                EnumerationOptions option = new EnumerationOptions();
                option.Timeout = new TimeSpan(0, 0, timeout);
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery, option);
                ManagementObjectCollection objColl = objSearcher.Get();
                return objColl;
            }
            catch (Exception ob_Error)
            {
                // ThrowTerminatingError throws, so the return below is not reached.
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while perfroming WMI Query.\n Details: {0} \n Stack Trace : {1}",
                    ob_Error.Message, ob_Error.StackTrace)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
                return null;
            }
        }

        /// <summary>
        /// Binds a ManagementObject to a WMI path in the chosen namespace on the target computer;
        /// any exception while binding becomes a terminating error.
        /// </summary>
        protected ManagementObject GetManagementObject(string wminamespace, string pathstring)
        {
            try
            {
                if (connection == null)
                {
                    CreatConnectionOptions();
                }
                ManagementScope scope = new ManagementScope(@"\\" + computername + @"\root\" + wminamespace, connection);
                ManagementPath pathpbj = new ManagementPath(pathstring);
                // A null context, the Timeout field in seconds, and amended qualifiers requested.
                ObjectGetOptions options = new ObjectGetOptions(null, new System.TimeSpan(0, 0, timeout), true);
                ManagementObject mngobj = new ManagementObject(scope, pathpbj, options);
                return mngobj;
            }
            catch (Exception ob_Error)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while perfroming WMI Query.\n Details: {0} \n Stack Trace : {1}",
                    ob_Error.Message, ob_Error.StackTrace)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
                return null;
            }
        }

        /// <summary>
        /// Finds the ONTAPDSM_LUNINFO object for an MPIO disk by turning its PnPDeviceID into the
        /// LUN's InstanceName. Returns null when no object matches.
        /// </summary>
        protected ManagementObject GetOntapdsmObject(string PnPDeviceID)
        {
            ManagementObject mngobj = null;
            try
            {
                // Group 3 is the text after PROD_LUN up to &REV, group 1 is the revision, and
                // group 2 is everything after the final backslash.
                Match driveMatch = Regex.Match(PnPDeviceID, @"MPIO\\DISK&VEN_GALDALOR&PROD_LUN(?<3>.*)&REV(?<1>.*)\\(?<2>.+)$", RegexOptions.IgnoreCase);
                // The instance name is rebuilt with fixed casing, a lowercased last segment and a
                // _0 suffix, with backslashes doubled for WQL. Example:
                // MPIO\DISK&VEN_GALDALOR&PROD_LUN_X&REV1\ABC gives
                // MPIO\\Disk&Ven_GALDALOR&Prod_LUN_X&Rev1\\abc_0.
                string InstanceName = @"MPIO\\Disk&Ven_GALDALOR&Prod_LUN" + driveMatch.Groups[3] + "&Rev" + driveMatch.Groups[1] + "\\\\" + driveMatch.Groups[2].ToString().ToLower() + "_0";
                ManagementObjectCollection objColl = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", InstanceName);
                // If several objects match, the last one enumerated is kept.
                foreach (ManagementObject obj in objColl)
                {
                    mngobj = obj;
                }
            }
            catch (Exception eint)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing Get-Disk.\n Details: {0} \n Stack Trace : {1}",
                    eint.Message, eint.StackTrace)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
            }
            return mngobj;
        }

        /// <summary>
        /// Fills the shared connection field. Explicit credentials add a user name, password, NTLM
        /// domain authority and enabled privileges; without them the query runs as the current
        /// caller.
        /// </summary>
        private void CreatConnectionOptions()
        {
            connection = new ConnectionOptions();
            /*If user is credential isnt provided, user current user credential to access wmi. 
             *Use impersonate to obtain remote resources
             *PacketPrivacy will encrypt all communication */
            if (credential != null)
            {
                // User name, domain and password are read from the PSCredential's network
                // credential form.
                connection.Username = credential.GetNetworkCredential().UserName;
                string domain = credential.GetNetworkCredential().Domain;
                connection.Password = credential.GetNetworkCredential().Password;
                connection.Authority = "ntlmdomain:" + domain;
                connection.Authentication = AuthenticationLevel.PacketPrivacy;
                connection.Impersonation = ImpersonationLevel.Impersonate;
                connection.EnablePrivileges = true;
            }
            else
            {
                connection.Impersonation = ImpersonationLevel.Impersonate;
                connection.Authentication = AuthenticationLevel.PacketPrivacy;
            }
        }

        /// <summary>
        /// Accepts names containing "disk" followed by digits, in any letter case, such as Disk2 or
        /// DISK10. Null or empty input also returns true.
        /// </summary>
        protected bool ValidateDisk(string disk)
        {
            try
            {
                if (String.IsNullOrEmpty(disk))
                {
                    return true;
                }
                WriteVerbose("Validating Disk Entry " + disk);
                if (Regex.IsMatch(disk, @"disk[0-9]+", RegexOptions.IgnoreCase))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ob_Error)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing Get-Disk.\n Details: {0} \n Stack Trace : {1}",
                    ob_Error.Message, ob_Error.StackTrace)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
                return false;
            }
        }

        /// <summary>
        /// Only defers to PSCmdlet. Derived cmdlets such as Clear-SanStats override it with their
        /// own work.
        /// </summary>
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
        }
    }
}
