/*
 * Implements the Set-sanpath cmdlet, which changes either the state or the weight of one path on
 * one disk through the storage driver's LUN-information WMI objects. ProcessRecord validates the
 * disk name and turns it into a Win32_DiskDrive lookup. It hands each matching drive object to
 * SetPathState or SetPathWeight. Each helper finds the disk's LUN record by serial number, or by
 * an instance name when there is no serial. It then picks the path whose hex PathId equals Path
 * and invokes a WMI method on the LUN with that path's DsmId.
 */
using System;
using System.Management.Automation;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace galdalor
{
    [Cmdlet(VerbsCommon.Set, "sanpath")]
    public class SetSanpathCommand : DormedorCommmandBase
    {
        /// <summary>
        /// disk and path start as empty strings rather than null. Disk is mandatory only in
        /// parameter set A, so in set B an omitted Disk reaches ValidateDisk as an empty string.
        /// </summary>
        string disk = String.Empty;
        string path = String.Empty;

        /// <summary>
        /// Specifies target disk
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "A")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "B")]
        public string Disk
        {
            get
            {
                return disk;
            }
            set
            {
                disk = value;
            }
        }

        /// <summary>
        /// Specifies path on which state should be changed
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "A")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "B")]
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        /// <summary>
        /// state and weight stay null unless bound. State exists only in parameter set A and Weight
        /// only in set B, so ProcessRecord chooses its branch by which of the two is non-null.
        /// </summary>
        string state;
        /// <summary>
        /// Specifies desired state
        /// <enable, disable, active, prefer, noprefer>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "A")]
        [ValidateSet("enable", "disable", "active", "prefer", "noprefer")]
        public string State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        string weight;
        /// <summary>
        /// Specifies path weight value
        /// </summary>        
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "B")]
        public string Weight
        {
            get
            {
                return weight;
            }
            set
            {
                weight = value;
            }
        }

        /// <summary>
        /// Runs the state change when State was bound and the weight change when Weight was bound.
        /// Both branches follow the same sequence: confirm, validate the disk, look it up in CIMV2,
        /// then hand off to the helper. Any exception, including one thrown by the helpers, ends in
        /// the single catch below.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (state != null)
                {
                    // ShouldProcess gates the change through PowerShell's confirmation handling.
                    // ShouldContinue then asks the user again, and the Force flag from the base
                    // class skips that second prompt.
                    if (ShouldProcess("The command modifies the state of the specified disk path", "Are you sure you want to perform the operation?", "Please Confirm"))
                    {
                        if (Force || ShouldContinue("Are you sure you want to perform the operation?", "The command modifies the state of the specified disk path"))
                        {
                            bool IsDiskValid = ValidateDisk(disk);
                            // ThrowTerminatingError stops this record, so the WMI lookup below
                            // never runs with a name that failed validation.
                            if (!IsDiskValid)
                            {
                                ThrowTerminatingError(new ErrorRecord(new Exception("Specified " + disk + " not valid"), "Specified " + disk + " not valid", ErrorCategory.InvalidArgument, this));
                            }

                            // The trailing digits of the disk name become the drive number. For
                            // example, "Disk3" or "disk3" captures "3". The value then holds
                            // doubled backslashes before ".", then doubled again before
                            // PHYSICALDRIVE3, which is the escaped form of the drive's DeviceID
                            // for the query.
                            string wmi_disk = "\\\\\\\\.\\\\PHYSICALDRIVE" + Regex.Match(disk, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                            using ManagementObjectCollection Diskobjects = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", wmi_disk);
                            // No matching Win32_DiskDrive object is a terminating error. Otherwise
                            // every returned drive object is processed with the same Path.
                            if (Diskobjects.Count == 0)
                            {
                                ThrowTerminatingError(new ErrorRecord(new Exception("Specified " + disk + " not found"), "Specified " + disk + " not found", ErrorCategory.InvalidArgument, this));
                            }
                            else
                            {
                                foreach (ManagementObject obj in Diskobjects)
                                {
                                    SetPathState(disk, path, obj);
                                }
                            }
                        }
                    }
                }
                // Mirrors the state branch step for step, except that it calls SetPathWeight.
                if (weight != null)
                {
                    if (ShouldProcess("The command modifies the weight of the specified disk path", "Are you sure you want to perform the operation?", "Please Confirm"))
                    {
                        if (Force || ShouldContinue("Are you sure you want to perform the operation?", "The command modifies the weight of the specified disk path"))
                        {
                            bool IsDiskValid = ValidateDisk(disk);
                            if (!IsDiskValid)
                            {
                                ThrowTerminatingError(new ErrorRecord(new Exception("Specified " + disk + " not valid"), "Specified " + disk + " not valid", ErrorCategory.InvalidArgument, this));
                            }

                            string wmi_disk = "\\\\\\\\.\\\\PHYSICALDRIVE" + Regex.Match(disk, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                            using ManagementObjectCollection Diskobjects = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", wmi_disk);
                            if (Diskobjects.Count == 0)
                            {
                                ThrowTerminatingError(new ErrorRecord(new Exception("Specified " + disk + " not found"), "Specified " + disk + " not found", ErrorCategory.InvalidArgument, this));
                            }
                            else
                            {
                                foreach (ManagementObject obj in Diskobjects)
                                {
                                    SetPathWeight(disk, path, obj);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Wraps the message and stack trace of whatever was thrown into one terminating
                // error with category OpenError. This includes FormatException from a non-numeric
                // Weight and exceptions raised inside the helpers.
                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while executing Set-Sanpath.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }
        }

        /// <summary>
        /// Applies the requested State to the one path on this drive whose PathId matches. Every
        /// LUN record selected for the drive is searched. A LUN that is matched but lacks the path
        /// causes a terminating error. A failed WMI call is rethrown as a terminating error
        /// carrying the return code.
        /// </summary>
        private void SetPathState(string disk, string path, ManagementObject diskobject)
        {
            bool pathfound = false;
            string InstanceName = null;
            string SerialNumber = null;
            ManagementObjectCollection LUNObject = null;
            bool DiskFound = false;

            InstanceName = Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(diskobject, "PnPDeviceID"));
            SerialNumber = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
            // The LUN records are queried by the drive's serial number when one exists. Otherwise
            // they are queried by the instance name derived from the PnP device ID.
            if (SerialNumber != null)
            {
                LUNObject = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", SerialNumber);
            }
            else
            {
                LUNObject = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", InstanceName);
            }

            string Model = Utility.GetPropertyValue<string>(diskobject, "Model");
            // A drive with no Model value is skipped silently, without any error record.
            if (Model == null)
                return;

            //Check disk is claimed by ONTAP DSM
            if (LUNObject.Count == 0 && Regex.IsMatch(Model, @"GALDALOR\s+", RegexOptions.IgnoreCase))
            {
                // Reached when no LUN record came back but the model begins with GALDALOR followed
                // by whitespace. This is a non-terminating error, so the cmdlet carries on. A
                // drive of any other model that has no LUN record falls through to an empty loop
                // and nothing changes.
                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not claimed by ONTAP DSM"), "Specified " + disk + " not claimed by ONTAP DSM", ErrorCategory.InvalidOperation, this));

                return;
            }

            foreach (ManagementObject LUN in LUNObject)
                {
                    // With a serial number, a LUN counts only if its own SerialNumber equals the
                    // drive's. Without one, the query was already narrowed by instance name, so
                    // any returned LUN counts. Once DiskFound is set, it stays true for the later
                    // LUNs in the collection.
                    if (SerialNumber != null && SerialNumber.Equals(Utility.GetPropertyValue<string>(LUN, "SerialNumber")))
                    {
                        DiskFound = true;
                    }
                    else if (SerialNumber == null && LUNObject.Count > 0)
                    {
                        DiskFound = true;
                    }
                    if (DiskFound)
                    {

                        ManagementBaseObject[] paths = Utility.GetPropertyValue<ManagementBaseObject[]>(LUN, "Paths");
                        foreach (ManagementBaseObject entry in paths)
                        {
                            uint pid = Utility.GetPropertyValue<uint>(entry, "PathId");
                            // PathId is formatted as eight uppercase hex digits and compared
                            // without regard to case. For example, PathId 0x03000001 gives
                            // "03000001", which matches "03000001" or "03000001" typed in any
                            // case. It does not match "3000001", because the leading zero is
                            // required.
                            if (String.Compare(pid.ToString("X8"), path, true) == 0)
                            {
                                pathfound = true;
                                // An empty state would mark the path as found but invoke nothing.
                                // ValidateSet keeps an empty value from being bound through the
                                // parameter.
                                if (!String.IsNullOrEmpty(state))
                                {
                                    try
                                    {
                                        // The ValidateSet values map onto four WMI methods.
                                        // "enable" maps to SetEnabled, "disable" to SetDisabled,
                                        // "active" and "prefer" both to SetActive, and "noprefer"
                                        // to SetPassive. Each method receives the matched path's
                                        // DsmId.
                                        if (String.Compare(state, "enable", true) == 0)
                                        {
                                            WriteVerbose("Enabling path " + path + "on " + disk);

                                            ManagementBaseObject inParams = LUN.GetMethodParameters("SetEnabled");
                                            inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");

                                            ManagementBaseObject outParams = LUN.InvokeMethod("SetEnabled", inParams, null);

                                            // 0xe0010003 gets its own "not valid" message. Every
                                            // other code except 0x20000000 is reported as a
                                            // failure. Both cases throw into the catch below.
                                            if ((uint)outParams["ReturnCode"] == 0xe0010003)
                                            {
                                                throw new Exception(" Specified operation not valid: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                            else if ((uint)outParams["ReturnCode"] != 0x20000000)
                                            {
                                                throw new Exception(" Set Enable failed Error code: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }

                                        }
                                        else if (String.Compare(state, "disable", true) == 0)
                                        {
                                            WriteVerbose("Disabling path " + path + "on " + disk);

                                            ManagementBaseObject inParams = LUN.GetMethodParameters("SetDisabled");
                                            inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");

                                            ManagementBaseObject outParams = LUN.InvokeMethod("SetDisabled", inParams, null);

                                            if ((uint)outParams["ReturnCode"] == 0xe0010003)
                                            {
                                                throw new Exception(" Specified operation not valid: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                            else if ((uint)outParams["ReturnCode"] != 0x20000000)
                                            {
                                                throw new Exception(" Set Disable failed Error code: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                        }
                                        else if (String.Compare(state, "active", true) == 0 || String.Compare(state, "prefer", true) == 0)
                                        {
                                            // "prefer" deliberately shares this branch with
                                            // "active" and makes the same SetActive call.
                                            WriteVerbose("Setting pathstate of " + path + "on " + disk + "to active");

                                            ManagementBaseObject inParams = LUN.GetMethodParameters("SetActive");
                                            inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");

                                            ManagementBaseObject outParams = LUN.InvokeMethod("SetActive", inParams, null);

                                            if ((uint)outParams["ReturnCode"] == 0xe0010003)
                                            {
                                                throw new Exception(" Specified operation not valid: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                            else if ((uint)outParams["ReturnCode"] != 0x20000000)
                                            {
                                                throw new Exception(" Operation failed Error code: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                        }
                                        else if (String.Compare(state, "noprefer", true) == 0)
                                        {
                                            // "noprefer" is carried out as a SetPassive call on
                                            // the path.
                                            WriteVerbose("Setting pathstate of " + path + "on " + disk + "to passive");

                                            ManagementBaseObject inParams = LUN.GetMethodParameters("SetPassive");
                                            inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");

                                            ManagementBaseObject outParams = LUN.InvokeMethod("SetPassive", inParams, null);

                                            if ((uint)outParams["ReturnCode"] == 0xe0010003)
                                            {
                                                throw new Exception(" Specified operation not valid: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                            else if ((uint)outParams["ReturnCode"] != 0x20000000)
                                            {
                                                throw new Exception(" Operation failed Error code: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                            }
                                        }
                                        else
                                        {
                                            // Reached only if state holds a value outside the five
                                            // that ValidateSet allows.
                                            throw new Exception("Invalid operation");
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        // Turns any failure from the WMI call, including a null
                                        // outParams or a failed cast, into a terminating error
                                        // that carries the original message and stack trace.
                                        ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("Error.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.NotSpecified, this));
                                    }
                                }
                            }
                        }
                        // The check runs once per matched LUN. Every LUN that passes the DiskFound
                        // test must contain the requested path, or the record terminates.
                        if (!pathfound)
                        {
                            ThrowTerminatingError(new ErrorRecord(new Exception("Specified Path not found."), "Operation failed to complete", ErrorCategory.NotSpecified, this));
                        }
                    }

                }
            }
        

        /// <summary>
        /// Sets the Weight of the matching path through the LUN's SetWeight method. The LUN and
        /// path selection is the same as in SetPathState. The weight range check comes before the
        /// Model and claim checks.
        /// </summary>
        private void SetPathWeight(string disk, string path, ManagementObject diskobject)
        {
            bool pathfound = false;
            string InstanceName = null;
            ManagementObjectCollection LUNObject = null;
            bool DiskFound = false;

            InstanceName = Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(diskobject, "PnPDeviceID"));
            string SerialNumber = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
            if (SerialNumber != null)
            {
                LUNObject = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", SerialNumber);
            }
            else
            {
                LUNObject = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", InstanceName);
            }

            string Model = Utility.GetPropertyValue<string>(diskobject, "Model");

            // The weight must lie in 0..255 inclusive. For example, "255" passes and "256" or "-1"
            // writes a non-terminating error and returns. A non-numeric string makes
            // Convert.ToInt32 throw, which reaches ProcessRecord's catch.
            if (Convert.ToInt32(weight) < 0 || Convert.ToInt32(weight) > 255)
            {
                WriteError(new ErrorRecord(new Exception("Invalide Weight. Please enter weight value between 0-255"), "Invalide Weight. Please enter weight value between 0-255", ErrorCategory.InvalidOperation, this));

                return;
            }

            if (Model == null)
                return;

            //Check disk is claimed by ONTAP DSM
            if (LUNObject.Count == 0 && Regex.IsMatch(Model, @"GALDALOR\s+", RegexOptions.IgnoreCase))
            {
                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not claimed by ONTAP DSM"), "Specified " + disk + " not claimed by ONTAP DSM", ErrorCategory.InvalidOperation, this));

                return;
            }

            foreach (ManagementObject LUN in LUNObject)
            {

                // The same serial-or-instance-name rule as in SetPathState decides whether this
                // LUN belongs to the drive.
                if (SerialNumber != null && SerialNumber.Equals(Utility.GetPropertyValue<string>(LUN, "SerialNumber")))
                {
                    DiskFound = true;
                }
                else if (SerialNumber == null && LUNObject.Count > 0)
                {
                    DiskFound = true;
                }
                if (DiskFound)
                {
                    ManagementBaseObject[] paths = Utility.GetPropertyValue<ManagementBaseObject[]>(LUN, "Paths");
                    foreach (ManagementBaseObject entry in paths)
                    {
                        uint pid = Utility.GetPropertyValue<uint>(entry, "PathId");
                        // The same eight-digit uppercase hex comparison as in SetPathState, so
                        // "0000000a" matches PathId 10.
                        if (String.Compare(pid.ToString("X8"), path, true) == 0)
                        {
                            pathfound = true;

                            try
                            {
                                if (!String.IsNullOrEmpty(weight))
                                {
                                    WriteVerbose("Setting path weight of " + path + "on " + disk + "to" + weight);

                                    ManagementBaseObject inParams = LUN.GetMethodParameters("SetWeight");
                                    inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");
                                    // The weight string is converted again here and passed to
                                    // SetWeight as an Int32, together with the path's DsmId.
                                    inParams["Weight"] = Convert.ToInt32(weight);

                                    ManagementBaseObject outParams = LUN.InvokeMethod("SetWeight", inParams, null);

                                    // Only 0x20000000 counts as success. 0xe0010003 and all other
                                    // codes throw and become a terminating error below.
                                    if ((uint)outParams["ReturnCode"] == 0xe0010003)
                                    {
                                        throw new Exception(" Specified operation not valid: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                    }
                                    else if ((uint)outParams["ReturnCode"] != 0x20000000)
                                    {
                                        throw new Exception(" SetWeight failed Error code: 0x" + Utility.GetPropertyValue<uint>(outParams, "ReturnCode").ToString("X8"));
                                    }

                                }
                                else
                                {
                                    WriteVerbose("weight is null");
                                }

                            }
                            catch (Exception e)
                            {
                                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("Error.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.NotSpecified, this));
                            }
                        }
                    }
                    if (!pathfound)
                    {
                        ThrowTerminatingError(new ErrorRecord(new Exception("Specified Path not found."), "Operation failed to complete", ErrorCategory.NotSpecified, this));
                    }
                }
            }
        }
    }
}
