/*
 * Implements a PowerShell cmdlet that reports multipath details for SAN LUNs by reading WMI.
 * ProcessRecord decides which disks to inspect: the given disk ids, a lone serial number, or every
 * Win32_DiskDrive. It passes each one to GetandUpdatePathInfo, which finds the matching LUN info
 * object in the wmi namespace, pairs its paths with load-balance policy path entries and emits one
 * PathAttributes per path. UpdatePathAttributes sets id, weight, preference and an operational
 * state from the policy entry. UpdateOntapdsmInfo then adds protocol, target adapter text and
 * admin state, and may override that state. getFcpTargetMapping walks FC HBA ports and writes
 * target mapping details only to the verbose stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Management.Automation;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace galdalor
{
    /// <summary>
    /// Registered as Get-sanpath; it inherits GetWmiObjects, used for every query here, from
    /// DormedorCommmandBase.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "sanpath")]
    public class GetSanpathCommand : DormedorCommmandBase
    {
        /// <summary>
        /// Disk Ids
        /// </summary>
        private string[] disks;

        /// <summary>
        /// Optional LUN serial number; when set it is used to look up a LUN directly, or compared
        /// against a disk's own serial.
        /// </summary>
        private string serialNumber;

        #region cmdlet parameters
        /// <summary>
        /// Because both parameters take pipeline input, ProcessRecord runs once per piped record
        /// with whatever values binding produced for that record.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks {
            get { return disks; }
            set { disks = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string SerialNumber {
            get { return serialNumber; }
            set { serialNumber = value; }
        }
        #endregion

        /// <summary>
        /// Picks one of three modes: disks given, only a serial given, or neither, which lists
        /// every disk drive. Any exception escaping the body is turned into a terminating error, so
        /// a failure on one disk stops the whole pipeline rather than skipping to the next disk.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                bool  result;
                string diskNo;
                ManagementObjectCollection  diskObjects;

                if (disks != null)
                {
                    foreach (string disk in disks)
                    {

                       // What ValidateDisk accepts is defined in the base class; its result only
                       // decides whether the disk id or the serial number drives the lookup.
                       result = ValidateDisk(disk);



                       if (!result)
                       {
                           // With an invalid disk id and no serial there is nothing to search by,
                           // so a non-terminating error is written and the loop moves on to the
                           // next disk.
                           if (serialNumber == null)
                           {
                               WriteError(new ErrorRecord(new Exception("Specified " + disk + " not valid"), "Specified " + disk + " not valid", ErrorCategory.InvalidArgument, this));
                           }
                           else
                           {
                               WriteVerbose("Getting Path Info from serialNumber");
                               // The invalid disk string is still passed as a label, and it ends
                               // up as the DiskId on each emitted path because no disk object is
                               // given.
                               GetandUpdatePathInfo(disk, serialNumber, null);
                           }
                       }
                       else
                       {
                           WriteVerbose("Getting Path Info from diskId");
                           // Takes the trailing digits after "disk", case-insensitive, and appends
                           // them to the drive-path prefix used to filter Win32_DiskDrive by
                           // DeviceID. For "Disk3" the group is "3". If the id does not end in
                           // digits, the group is empty and the query is likely to return no rows.
                           diskNo = @"\\\\.\\PHYSICALDRIVE" + Regex.Match(disk, "disk(?<1>\\d+)$", RegexOptions.IgnoreCase).Groups[1];
                           diskObjects = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", diskNo);

                           // No matching drive yields a "not found" error; otherwise every
                           // returned drive is processed, normally just one.
                           if (diskObjects.Count == 0)
                               WriteError(new ErrorRecord(new Exception("Specified " + disk + " not found"), "Specified " + disk + " not found", ErrorCategory.InvalidArgument, this));
                           else
                           {
                               WriteVerbose("Win32_DiskDrive total objects " + diskObjects.Count);
                               foreach (ManagementObject diskobject in diskObjects)
                               {
                                   GetandUpdatePathInfo(disk, serialNumber, diskobject);
                               }
                           }
                       }
                    }
                }
                else if (serialNumber != null)
                {

                    // Without a disk object, "Unknown" becomes the DiskId label on every path
                    // found by serial number.
                    GetandUpdatePathInfo("Unknown", serialNumber, null);

                }
                else //if disks is null get all lun info
                {
                    foreach (ManagementObject diskobject in GetWmiObjects("CIMV2", "Win32_DiskDrive"))
                    {
                        // Converts the WMI DeviceID back to the DiskN form used as the label, e.g.
                        // a DeviceID ending in PHYSICALDRIVE2 becomes "Disk2".
                        diskNo = "Disk" + Regex.Match(Utility.GetPropertyValue<string>(diskobject, "DeviceID"), "PHYSICALDRIVE(?<1>\\d+)$", RegexOptions.IgnoreCase).Groups[1];
                        GetandUpdatePathInfo(diskNo, serialNumber, diskobject);
                    }


                }


            }
            catch (Exception ex)
            {
                // Wraps the message and stack trace in a new exception. ThrowTerminatingError does
                // not return, so nothing after it in this record runs.
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing Get-Sanpath.\n Details: {0} \n Stack Trace : {1}", ex.Message, ex.StackTrace)), "Operation failed to complete", ErrorCategory.NotSpecified, this));
            }


        }





        /// <summary>
        /// Writes the path information of the LUN matching the disk or serial number
        /// </summary>
        /// <param name="disk"></param>
        /// <param name="serialNumber"></param>
        /// <param name="diskobject"></param>
        private void GetandUpdatePathInfo(string disk, string serialNumber, ManagementObject diskobject)
        {
            // Found the LUN info for a single disk or serial and writes its paths. Lookup is by
            // serial number when one is known, otherwise by the instance name derived from the
            // drive's PnPDeviceID. At most one LUN's paths are written per call because the loop
            // breaks after the first match.
            string diskserialNum = null;
            ManagementObjectCollection lunInfoObjects = null;
            string instanceName = null;
            string diskModelNumber = null;
            string deviceID = null;
            bool found = false;
            if (diskobject != null)
            {
                // deviceID is needed only when the drive reports no serial number, as the fallback
                // key for the LUN info query below.
                deviceID = Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(diskobject, "PnPDeviceID"));
                diskserialNum = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
                diskModelNumber = Utility.GetPropertyValue<string>(diskobject, "Model");
                // A drive without a model string is skipped silently: no output, warning or error.
                if (String.IsNullOrEmpty(diskModelNumber))
                {
                    return;
                }

                // A mismatch only warns; the lookup still uses the drive's own serial, not the one
                // the user supplied.
                if (serialNumber != null && diskserialNum != null && !diskserialNum.Equals(serialNumber))
                {
                    WriteWarning("Serial Number " + serialNumber + " does not match with disk " + disk);
                }
            }
            else if (serialNumber != null)
            {
                // Serial-only mode: the user's serial number is the sole key, and there is no
                // model to test later.
                diskserialNum = serialNumber;
            }
            else
            {
                WriteError(new ErrorRecord(new Exception("Invalid Serial Number and Disk Id"), "Invalid Serial Number and Disk Id", ErrorCategory.InvalidArgument, this));
                return;
            }

            if (diskserialNum != null)
            {
                // Querying by serial lets the LUN info be found without a disk object; the
                // instance-name query covers drives that report no serial.
                lunInfoObjects = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", diskserialNum);
            }
            else
            {
                lunInfoObjects = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", deviceID);
            }


            WriteVerbose("Got lun_info objects. count " + lunInfoObjects.Count + " serial number " + diskserialNum);

            // An empty result falls through to the model check or the generic "No LUNs found"
            // error below.
            if (lunInfoObjects != null && lunInfoObjects.Count != 0)
            {
                foreach (ManagementObject lun_info in lunInfoObjects)
                {
                    WriteVerbose(" lun serial number " + Utility.GetPropertyValue<string>(lun_info, "SerialNumber"));
                    // Matches when the LUN's SerialNumber is exactly the searched serial (ordinal,
                    // case-sensitive compare). When no serial is known, the first object returned
                    // by the instance-name query is taken.
                    if (diskserialNum != null && string.Compare(diskserialNum, Utility.GetPropertyValue<string>(lun_info, "SerialNumber")) == 0)
                    {
                        found = true;
                        WriteVerbose("found lun");
                    }
                    else if (diskserialNum == null && lunInfoObjects.Count > 0)
                    {
                        found = true;
                    }
                    if (found)
                    {
                        instanceName = Utility.GetPropertyValue<string>(lun_info, "InstanceName");
                        // Backslashes are doubled because the instance name is placed inside a WQL
                        // string literal, where a single backslash is an escape character.
                        instanceName = instanceName.Replace(@"\", @"\\");
                        ManagementObjectCollection DSM_QueryLBpolicy_objects
                            = GetWmiObjects("wmi", "DSM_QueryLBPolicy_V2", "InstanceName", instanceName);
                        // Keeps the default value if reading clusterType throws; the value later
                        // chooses the " Lif" or " Slot" label in target adapter text.
                        byte clusterType = 15;       //default Unknown controller type
                        try
                        {
                            clusterType = Utility.GetPropertyValue<byte>(lun_info, "clusterType");
                        }
                        catch {
                            WriteWarning("clusterType Not found");
                        }
                        Collection<PathAttributes> paths = new Collection<PathAttributes>();
                        // Each element is one path of this LUN. A PathAttributes is built for
                        // every element, even one with no matching policy entry, which then keeps
                        // only its DiskId.
                        ManagementBaseObject[] baseCollection = Utility.GetPropertyValue<ManagementBaseObject[]>(lun_info, "Paths");
                        foreach (ManagementBaseObject ontapdsmpath in baseCollection)
                        {
                            PathAttributes path = new PathAttributes();
                            if (diskobject != null)
                            {
                                // With a disk object, the label comes from its DeviceID
                                // (…PHYSICALDRIVE5 gives "Disk5"); without one, the label passed
                                // in is used unchanged.
                                path.DiskId = "Disk" + Regex.Match(Utility.GetPropertyValue<string>(diskobject, "DeviceID"), "PHYSICALDRIVE(?<1>\\d+)$", RegexOptions.IgnoreCase).Groups[1];
                            }
                            else
                            {
                                path.DiskId = disk;
                            }
                            // Every policy object for this instance is scanned, and every DSM path
                            // whose DsmPathId equals this path's PathId updates the same
                            // PathAttributes. If several match, the last one wins.
                            foreach (ManagementObject queryLBPolicyobj in DSM_QueryLBpolicy_objects)
                            {
                                ManagementBaseObject loadbalancepolicy = Utility.GetPropertyValue<ManagementBaseObject>(queryLBPolicyobj, "LoadBalancePolicy");
                                uint LBPolicy = Utility.GetPropertyValue<uint>(loadbalancepolicy, "LoadBalancePolicy");

                                foreach (ManagementBaseObject DSM_Path in Utility.GetPropertyValue<ManagementBaseObject[]>(loadbalancepolicy, "DSM_Paths"))
                                {

                                    // PathId is read as uint and DsmPathId as ulong; the uint is
                                    // widened, so the ids compare numerically, e.g. 0x03000001
                                    // equals 0x03000001UL.
                                    if (Utility.GetPropertyValue<uint>(ontapdsmpath, "PathId") == Utility.GetPropertyValue<ulong>(DSM_Path, "DsmPathId"))
                                    {
                                        UpdatePathAttributes(path, LBPolicy, DSM_Path, ontapdsmpath, clusterType);
                                    }

                                }
                            }
                            paths.Add(path);
                        }
                        // Passing true enumerates the collection, so each path goes down the
                        // pipeline as its own object. The "\n" string follows as a separate object
                        // marking the end of this LUN's paths.
                        WriteObject(paths, true);
                        WriteObject("\n");
                        // Ends the scan after the first matching LUN, so a duplicate serial among
                        // LUN info objects produces output only once.
                        break;
                    }
                }
            }
            else if (diskModelNumber != null)
            {
                // With no LUN info, only drives whose model matches the GALDALOR pattern (the word
                // plus at least one whitespace character) get an error. Other drives are skipped
                // quietly, so listing all disks reports only relevant LUNs.
                if (Regex.IsMatch(diskModelNumber, @"GALDALOR\s+", RegexOptions.IgnoreCase))
                {
                    WriteError(new ErrorRecord(new Exception("Specified GALDALOR LUN " + disk + " not claimed by ONTAP DSM"), "Specified GALDALOR LUN " + disk + " not claimed by ONTAP DSM", ErrorCategory.InvalidArgument, this));
                }
            }
            else
            {
                // Reached when there was no disk object, i.e. the lookup was by serial number
                // alone.
                WriteError(new ErrorRecord(new Exception("No LUNs found for SerialNumber " + serialNumber), "No LUNs found for SerialNumber " + serialNumber, ErrorCategory.InvalidArgument, this));
            }
        }

        /// <summary>
        /// Indexed directly by the byte PathState read in UpdateOntapdsmInfo, so entry order is the
        /// value mapping: 0 is "UNKnown", 1 "Active", through 9 "Degraded". Only ten values have
        /// names.
        /// </summary>
        private static readonly string[] PathStates = new string[] {
                                                                 "UNKnown",
                                                                 "Active",
                                                                 "Passive",
                                                                 "Failed",
                                                                 "PendingRemove",
                                                                 "Removed" ,
                                                                 "Disabled" ,
                                                                 "PendingActive",
                                                                 "PendingPassive",
                                                                 "Degraded"
                                                             };




        /// <summary>
        /// Sets the identifiers and the policy-based operational state of one path from a DSM
        /// load-balance path entry, then calls UpdateOntapdsmInfo, which may replace that state.
        /// The order matters: a later step overwrites an earlier one.
        /// </summary>
        private void UpdatePathAttributes(PathAttributes path, uint LBPolicy, ManagementBaseObject DSM_Path, ManagementBaseObject ontapdsmpath, byte clusterType)
        {
            WriteVerbose("Obtaining PathId for " + path.DiskId);
            // The id is shown as eight uppercase hex digits, zero-padded, e.g. 0x3000001 gives
            // "03000001".
            path.PathId = Utility.GetPropertyValue<ulong>(DSM_Path, "DsmPathId").ToString("X8");

            WriteVerbose("Obtaining PreferredPath for " + path.PathId);


            uint PreferredPath = Utility.GetPropertyValue<uint>(DSM_Path, "PreferredPath");
            // Only the value 1 counts as preferred; any other value, including 2, is false.
            path.Preferred = PreferredPath == 1;

            WriteVerbose("Obtaining Weight for " + path.PathId);
            path.Weight = Utility.GetPropertyValue<uint>(DSM_Path, "PathWeight");



            WriteVerbose("Obtaining OperationState for " + path.PathId);

            uint ALUASupport = Utility.GetPropertyValue<uint>(DSM_Path, "ALUASupport");
            uint PrimaryPath = Utility.GetPropertyValue<uint>(DSM_Path, "PrimaryPath");

            // Without ALUA, or under the three listed policies, the state is plain Active/Passive
            // from PrimaryPath. Target group and port ids are still read when ALUASupport is 1 to
            // 3.
            if (ALUASupport == 0 || LBPolicy == (uint)LBPOLICIES.DSM_LB_FAILOVER || LBPolicy == (uint)LBPOLICIES.DSM_LB_WEIGHTED_PATHS || LBPolicy == (uint)LBPOLICIES.DSM_LB_VENDOR_SPECIFIC)
            {
                if (PrimaryPath == 1)
                {
                    path.OperationalState = "Active";
                }
                else
                {


                    path.OperationalState = "Passive";
                }
                if (ALUASupport >= 1 && ALUASupport <= 3)
                {
                    WriteVerbose("Obtaining TragetGroupId for " + path.PathId);
                    try {
                        // Four hex digits, e.g. group 1 becomes "0001". If reading throws, only a
                        // warning is written and TargetGroupId stays unset.
                        path.TargetGroupId = Utility.GetPropertyValue<ushort>(DSM_Path, "TargetPortGroup_Identifier").ToString("X4");
                    }
                    catch
                    {
                        WriteWarning("TargetPortGroup_Identifier Not found");
                    }
                    WriteVerbose("Obtaining TargetPortId for " + path.PathId);
                    // Not guarded by try, so a failed read here propagates out of ProcessRecord
                    // and ends the command.
                    path.TargetPortId = Utility.GetPropertyValue<uint>(DSM_Path, "TargetPort_Identifier").ToString("X8");
                }
            }
            else if (ALUASupport >= 1 && ALUASupport <= 3)
            {
                WriteVerbose("TargetPortGroup_State " + Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State"));
                if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 0)
                {
                    path.OperationalState = "Active/Optimized";
                }
                else if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 1)
                {
                    path.OperationalState = "Active/Non-Optimized";
                }
                else if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 2)
                {
                    path.OperationalState = "Standby";
                }
                else if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 3)    //Unavailable
                {
                    path.OperationalState = "Unavailable";
                }
                else if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 14)    //Offline
                {
                    path.OperationalState = "Offline";
                }
                else if (Utility.GetPropertyValue<uint>(DSM_Path, "TargetPortGroup_State") == 15)    //Transitioning
                {
                    path.OperationalState = "Transitioning";
                }
                else
                {
                    path.OperationalState = "Unknown";
                }
                WriteVerbose("Obtaining TragetGroupId for " + path.PathId);
                try
                {
                    path.TargetGroupId = Utility.GetPropertyValue<ushort>(DSM_Path, "TargetPortGroup_Identifier").ToString("X4");
                } 
                catch
                {
                    WriteWarning("TargetPortGroup_Identifier Not found");
                }
                WriteVerbose("Obtaining TargetPortId for " + path.PathId);

                path.TargetPortId = Utility.GetPropertyValue<uint>(DSM_Path, "TargetPort_Identifier").ToString("X8");
            }
            else if (PrimaryPath == 1)
            {
                path.OperationalState = "Active";
            }
            else
            {
                path.OperationalState = "Passive";
            }
            WriteVerbose("Obtaining FailedPath for " + path.PathId);
            // A failed path overrides whichever state was chosen above, unless UpdateOntapdsmInfo
            // later replaces it again.
            uint FailedPath = Utility.GetPropertyValue<uint>(DSM_Path, "FailedPath");
            if (FailedPath == 1)
            {
                path.OperationalState = "Failed";
            }
            UpdateOntapdsmInfo(path, LBPolicy, ontapdsmpath, clusterType, ALUASupport);
        }





        /// <summary>
        /// Adds DSM-specific fields: DsmId, protocol, a target adapter string for FC or iSCSI, and
        /// admin state. It may also replace OperationalState with the DSM's own PathState.
        /// </summary>
        private void UpdateOntapdsmInfo(PathAttributes path, uint LBPolicy, ManagementBaseObject ontapdsmpath, byte clusterType, uint ALUASupport)
        {
            WriteVerbose("Obtaining DsmId for " + path.PathId);
            // Formatted like PathId: eight zero-padded uppercase hex digits.
            path.DsmId = Utility.GetPropertyValue<uint>(ontapdsmpath, "DsmId").ToString("X8");

            WriteVerbose("Obtaining protocol for " + path.PathId);
            // Protocol 1 maps to "FC" and 2 to "iSCSI". Any other value gives an empty string, and
            // then both branches below are skipped and TargetAdapter stays unset.
            path.Protocol = Utility.GetPropertyValue<byte>(ontapdsmpath, "Protocol") == 1 ? "FC" : Utility.GetPropertyValue<byte>(ontapdsmpath, "Protocol") == 2 ? "iSCSI" : "";

            WriteVerbose("Obtaining TragetAdapter for " + path.PathId);
            if (path.Protocol == "FC")
            {
                string TargetAdapterName = Utility.GetPropertyValue<string>(ontapdsmpath, "TargetAdapterName");
                byte[] TargetFcpPortname = Utility.GetPropertyValue<byte[]>(ontapdsmpath, "TargetFcpPortname");
                String lifString = clusterType == 1 ? " Lif" : " Slot";

                // Builds the target port name from its first eight bytes as colon-separated hex,
                // then the label and adapter name, e.g. bytes 20 01 00 A0 98 00 00 01 with
                // clusterType 1 give "20:01:00:A0:98:00:00:01 Lif:" followed by the name.
                path.TargetAdapter =
                    TargetFcpPortname[0].ToString("X2") + ":" + TargetFcpPortname[1].ToString("X2") + ":" +
                    TargetFcpPortname[2].ToString("X2") + ":" + TargetFcpPortname[3].ToString("X2") + ":" +
                    TargetFcpPortname[4].ToString("X2") + ":" + TargetFcpPortname[5].ToString("X2") + ":" +
                    TargetFcpPortname[6].ToString("X2") + ":" + TargetFcpPortname[7].ToString("X2") +
                    lifString + ":" + TargetAdapterName;
            }
            if (path.Protocol == "iSCSI")
            {
                UInt32 targetAddress = Utility.GetPropertyValue<UInt32>(ontapdsmpath, "TargetIPv4Address");
                UInt32 targetPort = Utility.GetPropertyValue<UInt32>(ontapdsmpath, "TargetTCPPortNumber");
                String iscsiAdapterName = Utility.GetPropertyValue<string>(ontapdsmpath, "TargetiSCSIAdapterName");
                // A zero IPv4 address is taken to mean the target is addressed by IPv6.
                if (targetAddress == 0)
                {
                    byte[] targetip6Address = new byte[] { };
                    try
                    {
                        targetip6Address = Utility.GetPropertyValue<byte[]>(ontapdsmpath, "TargetIPv6Address");
                    } catch
                    {
                        WriteWarning("TargetIPv6Address Not found");
                    }
                    // Only a 16-byte array is formatted, as eight groups of four hex digits with
                    // no zero compression, e.g. "FE80:0000:0000:0000:…". Otherwise TargetAdapter
                    // keeps its prior value.
                    if (targetip6Address != null && targetip6Address.Length == 16)
                    {
                        path.TargetAdapter = targetip6Address[0].ToString("X2") + targetip6Address[1].ToString("X2") + ":" +
                            targetip6Address[2].ToString("X2") + targetip6Address[3].ToString("X2") + ":" +
                            targetip6Address[4].ToString("X2") + targetip6Address[5].ToString("X2") + ":" +
                            targetip6Address[6].ToString("X2") + targetip6Address[7].ToString("X2") + ":" +
                            targetip6Address[8].ToString("X2") + targetip6Address[9].ToString("X2") + ":" +
                            targetip6Address[10].ToString("X2") + targetip6Address[11].ToString("X2") + ":" +
                            targetip6Address[12].ToString("X2") + targetip6Address[13].ToString("X2") + ":" +
                            targetip6Address[14].ToString("X2") + targetip6Address[15].ToString("X2");
                    }
                    // The Lif suffix is appended whether or not IPv6 text was set above.
                    if (clusterType == 1)
                    {
                        //cmode then display the adapter used
                        path.TargetAdapter = path.TargetAdapter + " Lif:" + iscsiAdapterName;
                    }
                }
                else
                {
                    int convertedAddress = IPAddress.HostToNetworkOrder((int)targetAddress);
                    string v4address = new IPAddress(BitConverter.GetBytes(convertedAddress)).ToString();
                    path.TargetAdapter = v4address + "/" + targetPort.ToString();
                    if (clusterType == 1)
                    {
                        //cmode then display the adapter used
                        path.TargetAdapter = v4address + "/" + targetPort.ToString() + " Lif:" + iscsiAdapterName;
                    }
                }
            }

            WriteVerbose("Obtaining AdminState for " + path.PathId);
            try{
                // AdminState is "Disabled" only for PathState 6; every other named value counts as
                // enabled.
                if (PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] == "Disabled")
                {
                    path.AdminState = "Disabled";
                }
                else
                {
                    path.AdminState = "Enabled";

                }
                // DSM states other than Disabled, Active, Passive and UNKnown (such as Failed or
                // Degraded) replace the operational state chosen earlier, including a "Failed" set
                // from FailedPath.
                if (PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] != "Disabled" &&
                    PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] != "Active" &&
                    PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] != "Passive" &&
                    PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] != "UNKnown")
                {
                    WriteVerbose("Updating OperationState for " + path.PathId);
                    path.OperationalState = PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")];
                }
                else if (((ALUASupport == 0)
                    || (LBPolicy == (uint)LBPOLICIES.DSM_LB_FAILOVER || LBPolicy == (uint)LBPOLICIES.DSM_LB_WEIGHTED_PATHS || LBPolicy == (uint)LBPOLICIES.DSM_LB_VENDOR_SPECIFIC))
                    && (PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] == "Active"
                    || PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")] == "Passive")) //for legacy platform
                {
                    WriteVerbose("Updating OperationState for " + path.PathId);
                    path.OperationalState = PathStates[Utility.GetPropertyValue<byte>(ontapdsmpath, "PathState")];
                }

            } catch{
                WriteWarning("PathState Not found");
            }

        }




        /// <summary>
        /// Lists FC HBA adapters and, for each port, asks for its FCP target mapping. The first
        /// entry's SCSI details go only to the verbose stream; nothing is written as output or
        /// stored on the cmdlet.
        /// </summary>
        private void getFcpTargetMapping()
        {
            string hostName = string.Empty;
            string instanceName = string.Empty;


            try
            {
                UInt32 i = 0;
                foreach (ManagementObject hba in GetWmiObjects("wmi", "MSFC_FCAdapterHBAAttributes"))
                {
                    WriteVerbose(Utility.GetPropertyValue<String>(hba, "MfgDomain"));
                    // The counter i is shared across all adapters, so names stay distinct when
                    // make and model repeat: "A B" and "C" at index 0 give "AB-C-0" once
                    // whitespace is stripped.
                    hostName = Utility.GetPropertyValue<String>(hba, "MfgDomain") + "-" +
                        Utility.GetPropertyValue<String>(hba, "Model") + "-" + (i++);
                    hostName = Regex.Replace(hostName, @"\s+", "");
                    WriteVerbose(hostName);
                    // The instance name is escaped for the WQL filter in the same way as in
                    // GetandUpdatePathInfo, by doubling each backslash.
                    instanceName = Regex.Replace(Utility.GetPropertyValue<String>(hba, "InstanceName"), @"\\", @"\\");
                    foreach (ManagementObject port in GetWmiObjects("wmi", "MSFC_FibrePortHBAAttributes", "InstanceName", instanceName))
                    {
                        ManagementBaseObject portattributes = Utility.GetPropertyValue<ManagementBaseObject>(port, "Attributes");
                        byte[] portWWN = Utility.GetPropertyValue<byte[]>(portattributes, "PortWWN");
                        WriteVerbose(Utility.GetPropertyValue<byte[]>(portattributes, "PortWWN").ToString());
                        foreach (ManagementObject fibrePortHBAMethods in GetWmiObjects("wmi", "MSFC_HBAFCPInfo", "InstanceName", instanceName))
                        {
                            ManagementBaseObject methodParams = fibrePortHBAMethods.GetMethodParameters("GetFcpTargetMapping");
                            methodParams["HbaPortWWN"] = portWWN;
                            // Requests a single entry, so at most the first mapping is examined
                            // even when OutEntryCount reports more.
                            methodParams["InEntryCount"] = 1;
                            ManagementBaseObject outParams = fibrePortHBAMethods.InvokeMethod("GetFcpTargetMapping",
                                                                                                        methodParams, null);
                            uint ScsiCount = Utility.GetPropertyValue<uint>(outParams, "OutEntryCount");
                            WriteVerbose(ScsiCount.ToString());
                            if (0 < ScsiCount)
                            {
                                //Get target fcp mapping
                                ManagementBaseObject[] entryList = Utility.GetPropertyValue<ManagementBaseObject[]>(outParams, "Entry");
                                ManagementBaseObject scsiId = Utility.GetPropertyValue<ManagementBaseObject>(entryList[0], "ScsiId");
                                // Write Targets info
                                string ScsiBusNumber = Utility.GetPropertyValue<string>(scsiId, "ScsiBusNumber");
                                WriteVerbose("  ScsiBusNumber: {0}" + Utility.GetPropertyValue<string>(scsiId, "ScsiBusNumber"));
                                WriteVerbose("  ScsiOSLun: {0}" + Utility.GetPropertyValue<string>(scsiId, "ScsiOSLun"));
                                WriteVerbose("  ScsiTargetNumber: {0}" + Utility.GetPropertyValue<string>(scsiId, "ScsiTargetNumber"));
                                ushort[] OSDeviceName = Utility.GetPropertyValue<ushort[]>(scsiId, "OSDeviceName");
                            }

                        }
                    }


                }
            }
            catch (Exception ex)
            {
                // Any failure in the loops ends the command with a terminating error that carries
                // the message and stack trace.
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while getting initiator info.\n Details: {0} \n Stack Trace : {1}", ex.Message, ex.StackTrace)), "Operation failed to complete", ErrorCategory.NotSpecified, this));
            }
        }
    }
}
