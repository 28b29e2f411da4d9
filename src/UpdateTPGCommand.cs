/*
 * Implements the Update-TPG cmdlet, which asks the storage driver to refresh target portal group
 * information for disks. ProcessRecord either resolves each named disk to its Win32_DiskDrive
 * object, or enumerates every drive on the machine. Each drive goes to UpdateRTPG. That method
 * finds the drive's LUN records by serial number and invokes UpdateRTPG on each LUN, trying its
 * paths until one call succeeds.
 */
using System;
using System.Management.Automation;
using System.Management;
using System.Text.RegularExpressions;



namespace galdalor
{
    [Cmdlet(VerbsData.Update, "TPG")]
    public class UpdateTPGCommand : DormedorCommmandBase
    {

        string[] disks;
        /// <summary>
        /// Specifies target disks
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks
        {
            get
            {
                return disks;
            }
            set
            {
                disks = value;
            }
        }

        protected override void ProcessRecord()
        {
            try
            {
                // With Disks bound, only those disks are processed. Without Disks, every
                // Win32_DiskDrive on the machine is processed.
                if (disks != null)
                {
                    if (ShouldProcess("The command Updates the TGP info of the specified disks", "Are you sure you want to perform the operation?", "Please Confirm"))
                    {
                        if (Force || ShouldContinue("Are you sure you want to perform the operation?", "The command Updates the TGP info of the specified disks"))
                        {
                            foreach (string disk in disks)
                            {
                                bool IsDiskValid = ValidateDisk(disk);
                                // Unlike Set-sanpath, a bad or missing disk is a non-terminating
                                // error, so the remaining names in Disks are still processed.
                                if (!IsDiskValid)
                                {
                                    WriteError(new ErrorRecord(new Exception("Specified " + disk + " not valid"), "Specified " + disk + " not valid", ErrorCategory.InvalidArgument, this));
                                }
                                else
                                {
                                    string wmi_disk = "\\\\\\\\.\\\\PHYSICALDRIVE" + Regex.Match(disk, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                                    using ManagementObjectCollection Diskobjects = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", wmi_disk);
                                    if (Diskobjects.Count == 0)
                                    {
                                        WriteError(new ErrorRecord(new Exception("Specified " + disk + " not found"), "Specified " + disk + " not found", ErrorCategory.InvalidArgument, this));
                                    }
                                    else
                                    {
                                        foreach (ManagementObject obj in Diskobjects)
                                        {
                                            UpdateRTPG(disk, obj);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (ShouldProcess("The command modifies the Load balance policy for all the disks managed by ONTAP DSM", "Are you sure you want to perform the operation?", "Please Confirm"))
                    {
                        if (Force || ShouldContinue("Are you sure you want to perform the operation?", "The command modifies the Load balance policy for all the Disks managed by ONTAP DSM"))
                        {
                            using ManagementObjectCollection Diskobjects = GetWmiObjects("CIMV2", "Win32_DiskDrive");
                            foreach (ManagementObject obj in Diskobjects)
                            {
                                // The name is rebuilt from DeviceID for messages only. For
                                // example, a DeviceID ending in PHYSICALDRIVE2 becomes "Disk2".
                                string diskname = "Disk" + Regex.Match(Utility.GetPropertyValue<string>(obj, "DeviceID"), @"PHYSICALDRIVE(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                                UpdateRTPG(diskname, obj);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while executing update-tpg.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }
        }
        /// <summary>
        /// Refreshes the target portal group of one drive. Drives with no Model value, or with no
        /// LUN record and a model other than GALDALOR, are skipped silently.
        /// </summary>
        private void UpdateRTPG(string disk, ManagementObject diskobject)
        {
            uint returnCode = 0x20000000;
            // Only the serial number is used to find the LUN records. This method has no
            // instance-name fallback.
            string SerialNumber = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
            using ManagementObjectCollection LUNObject = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", SerialNumber);
            string Model = Utility.GetPropertyValue<string>(diskobject, "Model");
            if (string.IsNullOrEmpty(Model))
                return;
            // The error is non-terminating, so when all drives are being enumerated, the loop
            // moves on to the next drive.
            if (LUNObject.Count == 0 && Regex.IsMatch(Model, @"GALDALOR\s+", RegexOptions.IgnoreCase))
            {
                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not claimed by ONTAP DSM"), "Specified " + disk + " not claimed by ONTAP DSM", ErrorCategory.InvalidArgument, this));
                return;
            }
            foreach (ManagementObject LUN in LUNObject)
            {
                ManagementBaseObject[] paths = Utility.GetPropertyValue<ManagementBaseObject[]>(LUN, "Paths");
                // Each path's DsmId is tried in turn until a call returns 0x20000000. The break
                // leaves only this inner loop, so every LUN in the collection still gets its own
                // attempt.
                foreach (ManagementBaseObject entry in paths)
                {
                    ManagementBaseObject inParams = LUN.GetMethodParameters("UpdateRTPG");
                    inParams["DsmID"] = Utility.GetPropertyValue<uint>(entry, "DsmId");
                    WriteVerbose("Updating Target Portal Group for " + disk);
                    ManagementBaseObject outParams = LUN.InvokeMethod("UpdateRTPG", inParams, null);
                    returnCode = (uint)outParams["ReturnCode"];
                    if (returnCode == 0x20000000)
                        break;
                }
            }

        }

    }
}
