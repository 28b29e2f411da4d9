/*
 * Implements a PowerShell cmdlet that joins several WMI sources (ONTAPDSM_LUNINFO,
 * Win32_PhysicalMedia, Win32_DiskDrive, MPIO_DISK_INFO and the partition and logical-disk
 * associations) into one DiskAttributes object per LUN and writes it to the pipeline. When disk
 * ids are given, GetLunInfoObject finds each disk by its PHYSICALDRIVE tag and then finds the LUN
 * by serial number. When none are given, ProcessRecord walks every LUN and matches it back to
 * media by serial number and to a drive by drive number, using a made-up descending id when no
 * media matches. Both paths call UpdateDiskAttributes, which fills the output object and, along
 * the way, may clear the shared allLUNsSupportUnmap flag or set turnOffUnmap. Only after a full
 * listing does SendUnmapCommand read those flags and run fsutil.exe.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Management.Automation;
using System.Linq;
using System.Text.RegularExpressions;
using System.Resources;
using Microsoft.Win32;
using System.Diagnostics;

namespace galdalor
{
    /// <summary>
    /// Get-sandisk cmdlet implementation. It displays information about the disk
    /// with the specified disk number, or all the disks on the system when
    /// no disk number was entered.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "sandisk")]
    public class GetSandiskCommand : DormedorCommmandBase
    {
        /// <summary>
        /// Backing store for the Disks parameter; null means no ids were bound, which makes
        /// ProcessRecord list every LUN instead.
        /// </summary>
        private string[] disks;
        /// <summary>
        /// Backing store for the TurnOffUnmap switch. UpdateDiskAttributes can also set it to true
        /// while LUNs are being processed, so a run can skip the fsutil step even when the user did
        /// not pass the switch.
        /// </summary>
        private bool turnOffUnmap;

        /// <summary>
        /// This parameter is an optional disk number parameter value.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks
        {
            get { return disks; }
            set { disks = value; }
        }
        /// <summary>
        /// When all disks are listed, Get-sandisk runs fsutil.exe to enable or disable
        /// delete notifications (unmap) on the host, depending on whether all LUNs support unmap.
        /// Setting this switch skips that step.
        /// </summary>
        
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public SwitchParameter TurnOffUnmap
        {
            get { return turnOffUnmap; }
            set { turnOffUnmap = value; }
        }
   
        /// <summary>
        /// This is the main logic for Get-sandisk. Get-sandisk cmdlet handles
        /// both Win32_DiskDrive.DeviceID and Win32_PhysicalMedia.Tag properties.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Use a flag for noLunsExist exception so that
            // we know whether to throw the unexpected error terminating
            // error on unexpected exceptions, or if we just caught
            // the noLunsExist, which we only output as an error.
            Boolean noLUNsError = false;
           
            // Exceptions that escape this block reach the outer catch. There they become a
            // terminating error unless noLUNsError was already set by a failed LUN query.
            try
            {
                // Check whether the disk id is specified.  
                // If so, Get-sandisk should return the Lun information for that disk.
                if (disks != null) {
                    // Each requested id is handled on its own. An invalid or missing disk produces
                    // a non-terminating error, and the loop moves on to the next id.
                    foreach (String disk in disks)
                    {
                        // Ids that fail ValidateDisk are reported and skipped, so only validated
                        // ids reach the regex and the WMI lookups below.
                        Boolean validDisk = ValidateDisk(disk);
                        if (validDisk == false)
                        {
                            WriteError(new ErrorRecord(new Exception("Specified " + disk + " not valid"), "Specified " + disk + " not valid", ErrorCategory.InvalidArgument, this));
                            continue;
                        }
                        // To get the seruial number for the disk that user specified, we need to figure its PHYSICALDRIVE id
                        // first. To do that, we take the integer at the end of the disk id, 
                        // and append it to the PHYSICALDRIVE part of the string. This will get us the Win32_PhysicalDisk.Tag property. 
                        // For example: disk25 → \\PHYSICALDRIVE25 
                        string physicalDisk = "\\\\\\\\.\\\\PHYSICALDRIVE" + Regex.Match(disk, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1];
                        // The returned LUN collection is not used here; the method writes its
                        // DiskAttributes objects to the pipeline itself.
                        GetLunInfoObject(disk, physicalDisk);
                    }
                }
                else // if disk id is not specified return lun information for all the disk.
                {
                    // MPIO drive info is fetched once for the whole listing and passed to every
                    // UpdateDiskAttributes call. A null result only means the MPIO disk name and
                    // DSM name stay unset.
                    ManagementBaseObject[] mpiodrives = GetMPIOObjects();
                    ManagementObject diskObject = null;
                    ManagementObjectCollection physMediaResults = null;
                    ManagementObjectCollection diskResults = null;
                    ManagementObjectCollection lunResults = null;
                    ManagementObject mediaobject = null;
                    // These flags record that a source failed to query or to enumerate. Once set,
                    // later LUNs skip that source instead of retrying it.
                    Boolean fail_physm = false;
                    Boolean fail_diskdrv = false;
                    String disk;
                    try
                    {
                        // A failure here is reported as a non-terminating error and sets
                        // noLUNsError. lunResults then stays null, so the listing branch below
                        // logs "luninfo is null" and does nothing else.
                        lunResults = GetWmiObjects("WMI", "ONTAPDSM_LUNINFO");
                    }
                    catch (Exception e)
                    {
                        WriteError(new ErrorRecord(e, "NoLunsFound", ErrorCategory.NotSpecified, lunResults));
                        noLUNsError = true;
                    }

                    try
                    {
                        // A failure in Win32_PhysicalMedia or Win32_DiskDrive is only logged. LUNs
                        // are still written, but without a media match they get dummy ids, and
                        // without a drive match they lack drive-level attributes.
                        physMediaResults = GetWmiObjects("CIMV2", "Win32_PhysicalMedia");
                    }
                    catch (Exception e)
                    {
                        WriteVerbose("Exception " + e.Message + " while Win32_PhysicalMedia");
                        fail_physm = true;
                    }
                    try
                    {
                        diskResults = GetWmiObjects("CIMV2", "Win32_DiskDrive");
                    }
                    catch (Exception e)
                    {
                        WriteVerbose("Exception" + e.Message + "while gathering Win32_DiskDrive data");
                        fail_diskdrv = true;
                    }
                    if (lunResults != null)
                    {
                        try
                        {
                            // Reading Count enumerates the collection and so forces the WMI query
                            // to run. A provider failure surfaces here, where it is caught and
                            // turned into the noLUNsError state instead of failing inside the
                            // loop.
                            Int32 count = lunResults.Count;
                        }
                        catch (Exception e)
                        {
                            WriteVerbose("Error while accessing lunInfo. No luns are found on the system. " + e.Message);
                            noLUNsError = true;
                        }
                        if (noLUNsError == false)
                        {
                            try
                            {
                                WriteVerbose("ONTAPDSM_LUNINFO objects " + lunResults.Count);
                                // For each LUN, the code first finds the physical media whose
                                // SerialNumber equals the LUN's. It then derives the drive number
                                // from that media's Tag and uses it to pick the Win32_DiskDrive
                                // whose DeviceId matches.
                                foreach (ManagementObject lun_info in lunResults)
                                {
                                    // Both matches are reset on every LUN, so a LUN that finds no
                                    // media or drive does not inherit the previous LUN's objects.
                                    mediaobject = null;
                                    diskObject = null;
                                    if (lun_info != null)
                                    {
                                        String serialNumber = Utility.GetPropertyValue<String>(lun_info, "SerialNumber"); 
                                        DiskAttributes DiskAttributes = new DiskAttributes();
                                        // The scan is skipped when the query failed earlier or
                                        // when an earlier enumeration threw. In either case
                                        // mediaobject stays null and the LUN falls through to a
                                        // dummy id.
                                        if (physMediaResults != null && fail_physm == false)
                                        {
                                            try
                                            {
                                                foreach (ManagementObject curItem in physMediaResults)
                                                {
                                                    if (curItem != null)
                                                    {
                                                        // The first media entry with an equal serial number
                                                        // wins, and the loop stops there.
                                                        if (serialNumber.Equals(Utility.GetPropertyValue<String>(curItem, "SerialNumber")))
                                                        {
                                                            mediaobject = curItem;
                                                            break;
                                                        }
                                                    }

                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                WriteVerbose("Caught exception " + e.Message + " while iterating through Win32_PhysicalMedial");
                                                fail_physm = true;
                                            }
                                        }
                                        else
                                        {
                                            WriteVerbose("Win32_PhysicalMedia is null");
                                        }

                                        if (mediaobject != null)
                                        {
                                            // Builds the plain device path and the DiskN id from
                                            // the same trailing number of the media Tag; for
                                            // example, Tag \\.\PHYSICALDRIVE3 gives
                                            // \\.\PHYSICALDRIVE3 and Disk3. The path is then
                                            // compared as an exact string against
                                            // Win32_DiskDrive.DeviceId.
                                            String physicalDisk = "\\\\.\\PHYSICALDRIVE" + Regex.Match(Utility.GetPropertyValue<String>(mediaobject, "Tag"), @"PHYSICALDRIVE(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1];
                                            disk = "Disk" + Regex.Match(Utility.GetPropertyValue<String>(mediaobject, "Tag"), @"PHYSICALDRIVE(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1];
                                            if (diskResults != null && fail_diskdrv == false)
                                            {
                                                try
                                                {
                                                    foreach (ManagementObject curItem in diskResults)
                                                    {
                                                        if (curItem != null)
                                                        {
                                                            // The comparison is ordinal and case-sensitive, so
                                                            // the path built above must match DeviceId exactly
                                                            // for drive attributes to be filled.
                                                            if (physicalDisk != null && physicalDisk == (String)curItem.GetPropertyValue("DeviceId"))
                                                            {
                                                                diskObject = curItem;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    WriteVerbose("Caught exception " + e.Message + " while iterating through Win32_DiskDrive");
                                                    fail_diskdrv = true;
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // With no matching media there is no drive number. A
                                            // synthetic id such as Disk-1 (then Disk-2, and so on)
                                            // keeps each output object distinct, and it also makes
                                            // UpdateDiskAttributes skip the drive-letter lookup.
                                            disk = GenerateDummyStringId();
                                            WriteVerbose("Obtained dump disk id " + disk);
                                        }
                                        try
                                        {
                                            // diskObject may be null here. In that case
                                            // UpdateDiskAttributes fills only the LUN- and
                                            // MPIO-derived fields.
                                            UpdateDiskAttributes(disk, mpiodrives, diskObject, lun_info, DiskAttributes);

                                            WriteObject(DiskAttributes, true);
                                        }
                                        catch (Exception)
                                        {
                                            // A failure while filling or writing one LUN drops
                                            // only that LUN, and the remaining LUNs are still
                                            // processed.
                                            WriteVerbose("Caught Exception. Continuing");
                                            continue;
                                        }
                                        

                                    }
                                    else
                                    {
                                        WriteVerbose("lun_info is null");
                                    }
                                    mediaobject = null;
                                    lunResults = null;
                                }
                            }
                            catch (Exception e)
                            {
                                WriteVerbose("Error while processing lunInfo object. " + e.Message);
                                // An exception anywhere in the LUN loop, outside the per-LUN try,
                                // ends the command with a terminating error that carries the
                                // message and the stack trace.
                                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while processing lunInfo object.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)),
                                                                        "Operation failed to complete",
                                                                        ErrorCategory.OpenError,
                                                                        this));
                            }
                            // This check runs after every LUN has gone through
                            // UpdateDiskAttributes, because that method accumulates both
                            // allLUNsSupportUnmap and turnOffUnmap across all LUNs. The fsutil
                            // step runs only in this list-all branch, never when specific disks
                            // were requested.
                            if (turnOffUnmap == false)
                            {
                                SendUnmapCommand();

                            }
                            else
                            {
                                WriteVerbose("Unmap Audit is turned off");
                            }
                        }
                 

                    }
                    else
                    {
                        WriteVerbose("luninfo is null");
                    }
                }
                
            }// try
            catch (Exception e)
            {
                // When the LUN query itself failed, the error has already been written, so the
                // exception is swallowed and the cmdlet ends without a terminating error.
                if (noLUNsError != true)
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing Get-Disk.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)),
                                                                   "Operation failed to complete",
                                                                   ErrorCategory.OpenError,
                                                                   this));
                }
                // no else case at this point is needed. We dont want to throw and
                // error.  It won't break the code to continue at this point.
            }
            
        }
        /// <summary>
        /// This function wskill make a WMI call to get a MPIO_DISK_INFO 
        /// from WMI. It will extract driveInfo from the obtained object and return it. 
        /// </summary>
        /// <returns>driveInfo if found. otherwise, null</returns>
        private ManagementBaseObject[] GetMPIOObjects()
        {
            // Stays null if the query returns no instances, and the method returns null when the
            // query or the property read throws.
            ManagementBaseObject[] driveInfo = null;
            try
            {
                WriteVerbose("Obtaining MPIO Disk Info Info ");
                ManagementObjectCollection mpio_disk_info = GetWmiObjects("wmi", "MPIO_DISK_INFO");
                // The loop overwrites driveInfo on each instance, so with several MPIO_DISK_INFO
                // instances only the DriveInfo array of the last one is returned.
                foreach (ManagementObject curItem in mpio_disk_info)
                {
                    driveInfo = Utility.GetPropertyValue<ManagementBaseObject[]>(curItem, "DriveInfo");
                }
                return driveInfo;
            }
            catch (Exception e)
            {
                WriteVerbose("Caught exception obtaining MPIO disk info" + e.ToString() + e.Message);
                return null;
            }
        }
        /// <summary>
        /// This function obtains a diskattribute object and fills the object with 
        /// relevant attributes extracted from various objects
        /// </summary>
        /// <param name="disk">disk id for the object</param>
        /// <param name="mpiodrives">MPIO object set</param>
        /// <param name="diskobject">Win32_DiskDrive object</param>
        /// <param name="lun_info">lun object corresponding to the disk</param>
        /// <param name="DiskAttributes">Diskattributes object that contains all the relevant data in an organized format</param>
        private void UpdateDiskAttributes(String disk, ManagementBaseObject[] mpiodrives, ManagementObject diskobject, ManagementObject lun_info, DiskAttributes DiskAttributes)
        {
            // Fills the caller's DiskAttributes in place and may change the shared unmap flags.
            // Properties read without a try, such as OntapDSMLoadBalancePolicy, NumberOfPaths or
            // ONTAPVersion, throw to the caller when they fail.
            DiskAttributes.DiskId = disk;
            ManagementObjectCollection logicalDiskResults = null;
            // Drive-level fields (LUN, State, PnPDeviceID, Signature, Size) are set only when a
            // Win32_DiskDrive match exists; otherwise they keep their defaults.
            if (diskobject != null)
            {
                // Win32_DiskDrive attributes
                WriteVerbose("Obtaining SCSILogicalUnit for " + disk);
                DiskAttributes.LUN = Utility.GetPropertyValue<UInt16>(diskobject, "SCSILogicalUnit");
                WriteVerbose("Obtaining Status for " + disk);
                DiskAttributes.State = Utility.GetPropertyValue<String>(diskobject, "Status");
                WriteVerbose("Obtaining PNPDeviceID for " + disk);
                DiskAttributes.PnPDeviceID = Utility.GetPropertyValue<String>(diskobject, "PNPDeviceID");
                WriteVerbose("Obtaining Signature for " + disk);
                try
                {
                    // A failure reading Signature is absorbed, and the value is stored as 0.
                    DiskAttributes.Signature = Utility.GetPropertyValue<UInt32>(diskobject, "Signature");
                }
                catch
                {
                    DiskAttributes.Signature = 0;
                }

                WriteVerbose("Obtaining Size for " + disk);
                // Disks above 10,000,000,000 bytes are shown in whole GiB and smaller ones in
                // whole MiB, with integer division truncating the result. For example, 53687091200
                // bytes gives "50 G", and 5368709120 bytes gives "5120 M".
                if (Utility.GetPropertyValue<UInt64>(diskobject, "Size") > 10000000000UL)
                {
                    DiskAttributes.Size = (Utility.GetPropertyValue<UInt64>(diskobject, "Size") / 1073741824UL).ToString() + " G";
                }
                else
                {
                    DiskAttributes.Size = (Utility.GetPropertyValue<UInt64>(diskobject, "Size") / 1048576UL).ToString() + " M";
                }
            }
            // Lun Info attributes
            DiskAttributes.SerialNumber = Utility.GetPropertyValue<String>(lun_info, "SerialNumber");
            WriteVerbose("Obtaining SerialNumber for " + disk + " " + DiskAttributes.SerialNumber);
            WriteVerbose("Instance name: " + Utility.GetPropertyValue<String>(lun_info, "InstanceName"));
            if (mpiodrives != null)
            {
                // Every MPIO entry with the same serial number is applied in turn, so when there
                // are several matches the last one's Name and DsmName are kept.
                foreach (ManagementBaseObject curItem in mpiodrives)
                {
                    if (Utility.GetPropertyValue<String>(curItem, "SerialNumber") == DiskAttributes.SerialNumber)
                    {
                        WriteVerbose("Obtaining MPIO Disk Name  for " + DiskAttributes.DiskId);
                        DiskAttributes.MPIODisk = Utility.GetPropertyValue<String>(curItem, "Name");
                        WriteVerbose("Obtaining DsmName for " + DiskAttributes.DiskId);
                        DiskAttributes.DsmName = Utility.GetPropertyValue<String>(curItem, "DsmName");
                    }
                }
            }
            WriteVerbose("Obtaining Load Balance policy for " + DiskAttributes.DiskId);
            // The policy byte from the LUN is used directly as an index into lbpolicies. A value
            // outside that table's range throws out of this method.
            DiskAttributes.LBPolicy = lbpolicies[Utility.GetPropertyValue<byte>(lun_info, "OntapDSMLoadBalancePolicy")];
            WriteVerbose("Obtaining Ontapdsm Lun info for " + DiskAttributes.DiskId);
            DiskAttributes.Storage = Utility.GetPropertyValue<String>(lun_info, "FilerName");
            DiskAttributes.LunPath = Utility.GetPropertyValue<String>(lun_info, "LunPath");
            // 255 serves as a "not read" marker. If clusterType is missing, none of the mode
            // branches below match and LunMode is left unset.
            byte ClusterType = 255;
            try
            {
                ClusterType = Utility.GetPropertyValue<byte>(lun_info, "clusterType");
                WriteVerbose("ClusterType: " + ClusterType);
            }
            catch
            {
                WriteWarning("clusterType Not found");
            }

            // Types 0 and 1 map straight to a mode. Types 2 and 15 take their mode from CFMode
            // instead, and any other type leaves LunMode untouched.
            if (ClusterType == 1) //CMode
            {
                DiskAttributes.LunMode = "C-Mode";
            }
            else if (ClusterType == 0) //7Mode
            {
                DiskAttributes.LunMode = "7-Mode";
            }
            else if (ClusterType == 2 || ClusterType == 15) //7Mode HA.
            {
                // If CFMode cannot be read, 255 falls into the final else branch, so LunMode
                // becomes "None".
                byte cf_mode = 255;
                try
                {
                    cf_mode = Utility.GetPropertyValue<byte>(lun_info, "CFMode");
                }
                catch
                {
                    WriteWarning("CFMode Not found");
                }

                if (cf_mode == 0)
                {
                    DiskAttributes.LunMode = "Mixed";
                }
                else if (cf_mode == 1)
                {
                    DiskAttributes.LunMode = "StandBy";
                }
                else if (cf_mode == 2)
                {
                    DiskAttributes.LunMode = "Partner";
                }
                else if (cf_mode == 6)
                {
                    DiskAttributes.LunMode = "DualFabric";
                }
                else if (cf_mode == 7)
                {
                    DiskAttributes.LunMode = "SingleImage";
                }
                else
                {
                    DiskAttributes.LunMode = "None";
                }
            }
            // Check for NumberOfPaths and Reserved flags and extract info
            WriteVerbose("Obtaining NumberPaths for " + DiskAttributes.DiskId);
            DiskAttributes.PathCount = Utility.GetPropertyValue<UInt32>(lun_info, "NumberOfPaths");
            WriteVerbose("Obtaining Reserved flag for " + DiskAttributes.DiskId);

            // Convert.ToBoolean on a null property value returns false, so a missing Reserved
            // value is reported as "No".
            Boolean reserved = Convert.ToBoolean(lun_info.Properties["Reserved"].Value);
            WriteVerbose("Reserved " + reserved);
            if (reserved == true)
            {
                DiskAttributes.Reserved = "Yes";
            }
            else
            {
                DiskAttributes.Reserved = "No";
            }
            try
            {
                WriteVerbose("Obtaining ReservationKey ");
                Byte[] keyArray = Utility.GetPropertyValue<Byte[]>(lun_info, "ReservationKey");
                // Formats the first eight key bytes as two-digit uppercase hex joined by colons,
                // for example "0A:00:...". A null array or one shorter than eight bytes throws,
                // which the catch turns into a warning and leaves ReservationKey unset.
                DiskAttributes.ReservationKey = keyArray[0].ToString("X2") + ":" + keyArray[1].ToString("X2") + ":" + keyArray[2].ToString("X2")
                + ":" + keyArray[3].ToString("X2") + ":" + keyArray[4].ToString("X2") + ":" + keyArray[5].ToString("X2") + ":" +
                keyArray[6].ToString("X2") + ":" + keyArray[7].ToString("X2");
            }
            catch
            {
                WriteWarning("ReservationKey Not Found");
            }

            DiskAttributes.LUNType = Utility.GetPropertyValue<String>(lun_info, "LunType");
            UInt32 ontapVersion = Utility.GetPropertyValue<UInt32>(lun_info, "ONTAPVersion");
            // Hex without padding, so 0x08010300 is shown as "8010300". The raw number is kept in
            // ontapVersion for the unmap checks at the end.
            DiskAttributes.OntapVersion = ontapVersion.ToString("X");
            WriteVerbose("OntapVersion " + DiskAttributes.OntapVersion);

            // Only real DiskN ids get a drive-letter lookup. Dummy ids such as Disk-1 do not match
            // "disk[0-9]+" because a hyphen follows "disk".
            if (Regex.IsMatch(DiskAttributes.DiskId, "disk[0-9]+", RegexOptions.IgnoreCase))
            {
                WriteVerbose("Obtaining Drive letter for " + DiskAttributes.DiskId);

                //disks without drive letters and partitions don't have existing HW id mappings to map them to drive letters. So skipping them
                String logical_disk_query = @"ASSOCIATORS OF {Win32_DiskDrive.DeviceID='\\\\.\\PHYSICALDRIVE" + Regex.Match(DiskAttributes.DiskId, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1] + "'} Where AssocClass = Win32_DiskDriveToDiskPartition";
                WriteVerbose("Query to get disk partitions: " + logical_disk_query);
                try
                {
                    // A failed partition query only produces a warning. logicalDiskResults stays
                    // null, and DriveLetters is left as it was.
                    logicalDiskResults = GetWmiObjects("CIMV2", logical_disk_query, 3);                    
                }
                catch
                {
                    WriteWarning("Disk partitions not found");
                }
                if (logicalDiskResults != null)
                {
                    ManagementObjectCollection logical_results = null;
                    foreach (ManagementObject item in logicalDiskResults)
                    {
                        String win32partition_id = item.Properties["DeviceID"].Value.ToString();
                        logical_disk_query = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + win32partition_id + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";
                        WriteVerbose("Query to get drive letters " + logical_disk_query);
                        try
                        {
                            logical_results = GetWmiObjects("CIMV2", logical_disk_query, 3);
                        }
                        catch
                        {
                            WriteWarning("Drive letters not found for partition");   
                        }
                        if (logical_results != null)
                        {
                            foreach (ManagementObject logical_item in logical_results)
                            {
                                String DeviceID = Utility.GetPropertyValue<String>(logical_item, "DeviceID");
                                if (DeviceID != null || DeviceID != "")
                                {
                                    // Letters are appended with a trailing space, for example "E:
                                    // F: ". Concatenating onto a null DriveLetters treats the null
                                    // as empty.
                                    DiskAttributes.DriveLetters = DiskAttributes.DriveLetters + DeviceID + " ";
                                }
                            }
                        }
                        WriteVerbose("DriveLetters: " + DiskAttributes.DriveLetters);
                    }
                }
            }
            else
            {
                WriteVerbose("Skipping Drive letter for " + DiskAttributes.DiskId);
            }
            // update flag for unmap
            if (ontapVersion == UInt32.MaxValue)
            {
                turnOffUnmap = true;
                WriteVerbose("Found non-GA build. Ontap version is not set. Disabling Unmap Audit.");
            }
            // Once allLUNsSupportUnmap is false it is never set back to true here, so a single
            // qualifying LUN is enough to make SendUnmapCommand disable delete notifications.
            if (allLUNsSupportUnmap == true && turnOffUnmap == false)
            {
                // Versions below 0x08010300 always clear the flag. Exactly 0x08010300 or
                // 0x08010400 clears it only when clusterType is 1, and any other version leaves it
                // as it is.
                if (ontapVersion < ontapVersionRR_3)
                {
                    allLUNsSupportUnmap = false;
                    WriteVerbose("Found lun with OntapVersion RR.2 or earlier. Disabling Unmap");
                }
                else if (ontapVersion == ontapVersionRR_3 || ontapVersion == ontapVersionRR_4)
                {
                    if (ClusterType == 1)
                    {
                        allLUNsSupportUnmap = false;
                        WriteVerbose("Found RR.3 or RR.4 c- mode lun. Disabling Unmap");
                    }
                }
            }
        }
        /// <summary>
        /// GenerateDummyStringId generates a "fake" DiskN string to use as a 
        /// representative value to pass to get-MPIODiskN. There is no associated disk object, so this
        /// is the only way we have to run the get-MPIODiskN cmdlet.
        /// </summary>
        private string GenerateDummyStringId()
        {
            // diskNum starts at -1 and decreases after each use, so successive calls return
            // Disk-1, Disk-2 and so on, which cannot collide with real non-negative drive numbers.
            String diskId = "Disk" + diskNum;
            diskNum--;
            return (diskId);
        }

        private void SendUnmapCommand()
        {
            ProcessStartInfo startinfo = null;
            // The commands we run in this block only works on 6.2, so 
            // check to see if the host OS is not at least 6.2 (aka Win 2012)
            // Check for minor version and skip if needed.
            if (Environment.OSVersion.Version.Major > hostOSMajorVersionSupportForUnmap ||
                (Environment.OSVersion.Version.Major == hostOSMajorVersionSupportForUnmap &&
                Environment.OSVersion.Version.Minor >= hostOSMinorVersionSupportForUnmap))
            {
                startinfo = new ProcessStartInfo();

                startinfo.CreateNoWindow = true;
                startinfo.FileName = "fsutil.exe";
                // With fsutil, DisableDeleteNotify 0 turns delete notifications on and 1 turns
                // them off. This choice reflects allLUNsSupportUnmap as accumulated over every LUN
                // processed.
                if (allLUNsSupportUnmap)
                {
                    startinfo.Arguments = "behavior set DisableDeleteNotify 0";
                    WriteVerbose("Enabled DeleteNotify");
                }
                else
                {
                    startinfo.Arguments = "behavior set DisableDeleteNotify 1";
                    WriteVerbose("Disabled DeleteNotify");
                }
                //Start the UNMAP process
                try
                {
                    // The process is started without waiting for it to finish, and the handle is
                    // disposed right away. Its exit code and output are not checked; only a
                    // failure to start is logged.
                    Process.Start(startinfo)?.Dispose();
                }
                catch (Exception e)
                {
                    WriteVerbose("Error while running fsutil.exe " + e.Message);
                    WriteVerbose(e.StackTrace);
                }
            }
            else // host OS version is not sufficient
            {
                WriteVerbose("Host OS is not 2K12 or later");
            }
        }


        
        /// <summary>
        /// This is an internal function to Get only lun-info based on disk name. This will potentially throw away mpio info because the query for
        /// MPIO_DISK_INFO at once object may be better suited at a higher layer (like ProcessRecord)
        /// </summary>
        private ManagementObjectCollection GetLunInfoObject(String disk, String physicalDisk)
        {
            // Returns the last LUN collection queried, or null if none was found. ProcessRecord
            // ignores this value, because results reach the pipeline through WriteObject.
            ManagementObjectCollection ManagementObjectResults = null;
            try
            {
                // The Tag filter receives the doubled-backslash path built by the caller, and a
                // Count of zero means no media has that tag.
                ManagementObjectCollection physMediaResults = GetWmiObjects("CIMV2", "Win32_PhysicalMedia", "Tag", physicalDisk);
                WriteVerbose("Obtaining PhysicalMedia object. Count = " + physMediaResults.Count);
                if (physMediaResults.Count == 0)
                {
                    WriteError(new ErrorRecord(new Exception("Specified " + disk + " not found"), "Specified " + disk + " not found", ErrorCategory.InvalidArgument, this));
                }
                else
                {
                    foreach (ManagementObject curItem in physMediaResults)
                    {
                        String serialNumber = Utility.GetPropertyValue<String>(curItem, "SerialNumber");

                        // Drive and MPIO data are fetched again for each media entry found. The
                        // drive lookup uses the same path string, filtered on DeviceID.
                        ManagementObjectCollection diskResults = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", physicalDisk);
                        WriteVerbose("Got Win32_DiskDrive object. Count = " + diskResults.Count);
                        ManagementBaseObject[] mpiodrives = GetMPIOObjects();
                        // With a null media serial number there is no LUN query.
                        // ManagementObjectResults keeps its previous value, which is null on the
                        // first pass.
                        if (serialNumber != null)
                        {
                            try
                            {
                                ManagementObjectResults = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", serialNumber);
                            }
                            catch (Exception e)
                            {
                                // this is an error because there is a disk id, but not lun info
                                WriteError(new ErrorRecord(e, "LUN information for " + disk + " not found", ErrorCategory.ObjectNotFound, this));
                                // A failed LUN query for this media entry is reported as a
                                // non-terminating error, and the loop moves on to the next entry.
                                continue;
                            }
                        }
                         
                        WriteVerbose("Obtained lunInfo object. Count = " + (ManagementObjectResults != null ? ManagementObjectResults.Count : 0));
                        if (ManagementObjectResults != null)
                        {
                            // One DiskAttributes instance is shared by every matching drive and
                            // LUN pair for this media entry. Each match refills it and writes it
                            // again.
                            DiskAttributes DiskAttributes = new DiskAttributes();
                            
                            foreach (ManagementObject diskObject in diskResults)
                            {
                                foreach (ManagementObject lun_info in ManagementObjectResults)
                                {
                                    string lunSerialNumber = Utility.GetPropertyValue<String>(lun_info, "SerialNumber");
                                    // The WMI filter already selects this serial number. The
                                    // comparison adds an exact, case-sensitive check before a LUN
                                    // is used.
                                    if (serialNumber.Equals(lunSerialNumber))
                                    {
                                        WriteVerbose("lun_object serial number " + Utility.GetPropertyValue<String>(lun_info, "SerialNumber"));
                                        UpdateDiskAttributes(disk, mpiodrives, diskObject, lun_info, DiskAttributes);
                                        WriteObject(DiskAttributes, true);

                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a query throwing outside the inner try, ends the
                // command with a terminating error.
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while getting LUN information.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)),
                                                                  "Operation failed to complete",
                                                                  ErrorCategory.OpenError,
                                                                  this));
            }
            return ManagementObjectResults;
        }

        private Collection<DiskAttributes> DiskAttributesCollection = new Collection<DiskAttributes>();
        /// <summary>
        /// Starts at -1 and only counts down, giving the negative numbers used in dummy disk ids.
        /// </summary>
        private Int32 diskNum = -1; // for one-off errors where the cx failed LUN discovery
        /// <summary>
        /// Shared across all UpdateDiskAttributes calls in one run. It starts true and can only be
        /// cleared, and SendUnmapCommand reads it to choose the fsutil argument.
        /// </summary>
        private Boolean allLUNsSupportUnmap = true;  //default to yes, turn off if needed
        /// <summary>
        /// Together with the minor version below, this sets the lowest host OS version, 6.2, at
        /// which SendUnmapCommand runs fsutil.
        /// </summary>
        private Int32 hostOSMajorVersionSupportForUnmap = 6; // UNMAP only supported above  version 6.2
        private Int32 hostOSMinorVersionSupportForUnmap = 2;
        /// <summary>
        /// ONTAPVersion values are compared numerically against these two constants to decide
        /// whether a LUN clears allLUNsSupportUnmap.
        /// </summary>
        private UInt32 ontapVersionRR_3 = 0x08010300; // RR.3 vaule: OntapVersion
        private UInt32 ontapVersionRR_4 = 0x08010400; // RR.4 value: OntapVersion

        private Boolean hostInCluster = true;
    }
}
