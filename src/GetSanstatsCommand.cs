/*
 * Reports per-path I/O statistics for LUNs as PathStatsAttributes objects. ProcessRecord chooses
 * which disks to cover: the Disks names, the SerialNumber, or every Win32_DiskDrive when neither
 * is given. It then calls GetandUpdatePathStatsInfo once per disk. That method resolves the LUN
 * serial from the drive object or the parameter, finds the matching LUN-info WMI object, copies
 * each path's performance counters and derives average read and write sizes. A problem with a
 * single disk is written as a non-terminating error so the other disks still report; only
 * unexpected exceptions in ProcessRecord stop the command.
 */
using System;
using System.Management.Automation;
using System.Management;
using System.Collections;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;


namespace galdalor
{
    /// <summary>
    /// Exposed as Get-sanstats; both parameters are optional and can be bound from the pipeline.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "sanstats")]
    public class GetSanstatsCommand : DormedorCommmandBase
    {
        #region Parameters

        /// <summary>
        /// Disk names are expected to end in "disk" followed by digits, matched case-insensitively,
        /// such as Disk3; null means no names were given.
        /// </summary>
        private string[] disks;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks
        {
            get { return disks; }
            set { disks = value; }
        }

        /// <summary>
        /// Used both to select a LUN directly and to cross-check the serial read from a drive.
        /// </summary>
        private string serialNumber;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        #endregion Parameters

        #region Overriders

        protected override void ProcessRecord()
        {
            try
            {
                // With Disks set, each name is handled separately, and a bad name only writes an
                // error, so the remaining names still run.
                if (disks != null)
                {
                    foreach( var disk in disks)
                    {
                        // The result chooses between looking the LUN up by serial and looking the
                        // disk up in Win32_DiskDrive.
                        bool isValidDisk = ValidateDisk(disk);

                        if (isValidDisk == false)
                        {
                            // An invalid name can still be reported when a serial is given; the
                            // name then only labels the output rows.
                            if (serialNumber == null)
                            {
                                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not valid"),
                                                            "Specified " + disk + " not valid",
                                                            ErrorCategory.InvalidArgument, this));
                            }
                            else
                            {
                                WriteVerbose("Getting Path Info from serialNumber");
                                GetandUpdatePathStatsInfo(disk, serialNumber, null);
                            }
                        }
                        else
                        {
                            // Builds the DeviceID to match from the trailing digits of the name:
                            // Disk3 gives the path \\.\PHYSICALDRIVE3 with every backslash
                            // doubled. A name with no trailing digits leaves the group empty, so
                            // the value ends in PHYSICALDRIVE.
                            string deviceId = "\\\\\\\\.\\\\PHYSICALDRIVE" + Regex.Match(disk, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                            ManagementObjectCollection drives = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", deviceId );

                            // No drive with that DeviceID produces a not-found error for this name
                            // only.
                            if (drives.Count == 0)
                            {
                                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not found"),
                                                           "Specified " + disk + " not found",
                                                            ErrorCategory.InvalidArgument, this));
                        
                            }
                            else
                            {
                                WriteVerbose("Got Win32_DiskDrive objects. Count " + drives.Count);

                                // Each matching drive is passed together with the user's
                                // SerialNumber, which the helper then uses only for a mismatch
                                // warning.
                                foreach (ManagementObject driveobj in drives)
                                {
                                    GetandUpdatePathStatsInfo(disk, serialNumber, driveobj);
                                }
                            }
                        }

                    }
                }
                else
                {
                    if (serialNumber != null)
                    {
                        // With only a serial, the label Unknown becomes the DiskId of every output
                        // row, because no drive object is available.
                        GetandUpdatePathStatsInfo("Unknown", serialNumber, null);
                    }
                    else
                    {
                        // With neither parameter, every physical disk is tried; drives with an
                        // empty Model or no LUN-info object are handled inside the helper.
                        ManagementObjectCollection diskobjs = GetWmiObjects("CIMV2", "Win32_DiskDrive");

                        foreach (ManagementObject driveobj in diskobjs)
                        {
                           // Derives the DiskN label from the DeviceID's trailing digits, so
                           // \\.\PHYSICALDRIVE0 gives Disk0.
                           string disk = "Disk" + Regex.Match(Utility.GetPropertyValue<string>(driveobj, "DeviceID"),
                                            @"PHYSICALDRIVE(?<1>\d+)$",
                                            RegexOptions.IgnoreCase).Groups[1].ToString();

                            GetandUpdatePathStatsInfo(disk, serialNumber, driveobj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the per-disk handling ends the command with an
                // OpenError carrying the message and stack trace.
                ThrowTerminatingError(
                    new ErrorRecord(
                        new Exception(
                            String.Format("An unexpected Error while performing get-sanstats.\n Details: {0} \n Stack Trace : {1}", ex.Message, ex.StackTrace)),
                        "Operation failed to complete",
                        ErrorCategory.OpenError, this
                    )
                );

            }
        }
        #endregion Overriders

        #region Utility
        /// <summary>
        /// Emits path statistics for one LUN. When a drive object is given, its SerialNumber, PnP
        /// instance name and Model take priority over the serialNumber argument, which then only
        /// triggers a warning on mismatch.
        /// </summary>
        private void GetandUpdatePathStatsInfo(string disk, string serialNumber, ManagementObject diskobject)
        {
            String lunSerialNumber = null;
            String product = null;
            String instanceName = null;
            ManagementObjectCollection lunInfoObj = null;
            bool found = false;

            if ( diskobject != null)
            {
                lunSerialNumber = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
                instanceName = Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(diskobject, "PnPDeviceID"));
                product = Utility.GetPropertyValue<string>(diskobject, "Model");

                // Drives reporting no Model are skipped silently, with no error and no output.
                if (string.IsNullOrEmpty(product) == true)
                {
                    return;
                }

                // A mismatch only produces a warning; the lookup continues with the drive's own
                // serial.
                if (serialNumber != null && lunSerialNumber != null && string.Compare(lunSerialNumber, serialNumber) != 0)
                {
                    WriteWarning("Serial Number " + serialNumber + " does not match with disk " + disk);
                }
                WriteVerbose("Getting lun info from disk id");
                
            }
            else if (serialNumber != null)
            {

                lunSerialNumber = serialNumber;
                WriteVerbose("Getting lun info from serial number");
            }
            else
            {
                // Without either a drive or a serial there is nothing to look up, so this writes
                // an error and returns.
                WriteError(new ErrorRecord(new Exception("Invalid Serial Number and Disk Id"), 
                                                         "Invalid Serial Number and Disk Id",
                                                         ErrorCategory.InvalidArgument, 
                                                         this));
                return;
            }

            // The serial is the preferred lookup key; the instance name derived from the PnP ID is
            // used only when the drive reports no serial.
            if (lunSerialNumber != null)
            {
                lunInfoObj = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", lunSerialNumber);
            }
            else
            {
                lunInfoObj = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", instanceName);
            }
            

            if (lunInfoObj != null)
            {

                try
                {
                    foreach (ManagementObject mobj in lunInfoObj)
                    {
                        // Without a serial, the first returned object is accepted, since the query
                        // was already filtered by instance name.
                        if (lunSerialNumber != null && 
                            string.Compare(lunSerialNumber, Utility.GetPropertyValue<string>(mobj, "SerialNumber")) == 0)
                        {
                            found = true;
                        }
                        else if ( lunSerialNumber == null && lunInfoObj.Count > 0)
                        {
                            found = true;
                        }

                        if (found == false)
                        {
                            continue;
                        }

                        // One output row per path of the matched LUN.
                        Collection<PathStatsAttributes> paths = new Collection<PathStatsAttributes>();

                        ManagementBaseObject[] mBaseObj = Utility.GetPropertyValue<ManagementBaseObject[]>(mobj, "Paths");

                        foreach (ManagementBaseObject path in mBaseObj)
                        {
                            PathStatsAttributes pStats = new PathStatsAttributes();
                            if (diskobject != null)
                            {
                                // With a drive object, DiskId comes from its DeviceID
                                // (\\.\PHYSICALDRIVE2 gives Disk2), replacing the disk label the
                                // caller passed.
                                pStats.DiskId = "Disk" + Regex.Match(
                                    Utility.GetPropertyValue<string>(diskobject, "DeviceID"),
                                                                    @"PHYSICALDRIVE(?<1>\d+)$",
                                                                    RegexOptions.IgnoreCase).Groups[1].ToString();
                            }
                            else
                            {
                                pStats.DiskId = disk;
                            }
                            pStats.PathId = Utility.GetPropertyValue<uint>(path, "PathId").ToString("X8");
                            WriteVerbose("Obtaining Paths stats for "
                                        + pStats.PathId
                                        + " "
                                        + pStats.DiskId);

                            // Every counter below is read as uint from the path's nested
                            // PerformanceData object.
                            ManagementBaseObject perfObj = Utility.GetPropertyValue<ManagementBaseObject>(path, "PerformanceData");
                            pStats.NumberReads = Utility.GetPropertyValue<uint>(perfObj, "NumberReads");
                            pStats.NumberWrites = Utility.GetPropertyValue<uint>(perfObj, "NumberWrites");
                            pStats.TotalBytesRead = Utility.GetPropertyValue<uint>(perfObj, "BytesRead");
                            pStats.TotalBytesWritten = Utility.GetPropertyValue<uint>(perfObj, "BytesWritten");
                            pStats.NumberIoErrors = Utility.GetPropertyValue<uint>(perfObj, "Errors");
                            pStats.OutstandingRequests = Utility.GetPropertyValue<uint>(perfObj, "QueueDepth");
                            pStats.NumberFailOvers = Utility.GetPropertyValue<uint>(perfObj, "FailOvers");
                            pStats.MinBytesRead = Utility.GetPropertyValue<uint>(perfObj, "MinReadSize");
                            pStats.MaxBytesRead = Utility.GetPropertyValue<uint>(perfObj, "MaxReadSize");
                            pStats.MinBytesWritten = Utility.GetPropertyValue<uint>(perfObj, "MinWriteSize");
                            pStats.MaxBytesWritten = Utility.GetPropertyValue<uint>(perfObj, "MaxWriteSize");

                            // The average size is integer division of bytes by count, so it is
                            // truncated: 10 reads totalling 40,965 bytes give 4096. A zero count
                            // yields 0 instead of dividing by zero.
                            if (pStats.NumberReads > 0)
                            {
                                pStats.AvgBytesRead = pStats.TotalBytesRead/ pStats.NumberReads;
                            }
                            else
                            {
                                pStats.AvgBytesRead = 0;
                            }

                            if (pStats.NumberWrites > 0)
                            {
                                pStats.AvgBytesWritten = pStats.TotalBytesWritten/ pStats.NumberWrites;
                            }
                            else
                            {
                                pStats.AvgBytesWritten = 0;
                            }


                            paths.Add(pStats);
                        }
                        // Rows go out one at a time, followed by a newline string that separates
                        // LUNs.
                        WriteObject(paths, true);
                        WriteObject("\n");

                        // Only the first matching LUN object is reported.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures while reading this LUN become a non-terminating ReadError, so the
                    // caller's remaining disks are still processed.
                    WriteError(new ErrorRecord(ex, "Caught exception " + ex.Message + " while iterating through lun objects", ErrorCategory.ReadError, this));
                    return;
                }
            }
            else if (product != null)
            {
                // When the lookup gave nothing and the drive's Model matches this pattern (the
                // name followed by whitespace), the disk is reported as unclaimed; any other model
                // returns silently.
                if (Regex.IsMatch(product, "GALDALOR\\s+", RegexOptions.IgnoreCase))
                {
                    WriteError(new ErrorRecord(new Exception("Specified GALDALOR LUN " + disk + " not claimed by ONTAP DSM"),
                                                "Specified GALDALOR LUN " + disk + " not claimed by ONTAP DSM",
                                                 ErrorCategory.InvalidArgument, this));
                    return;
                }
            }
            else
            {
                // Reached only when there is no drive Model, which happens on the serial-only
                // route when no LUN-info object was returned.
                WriteError(new ErrorRecord(new Exception("No LUNs found for SerialNumber "+ serialNumber),
                                            "No LUNs found for SerialNumber " + serialNumber,
                                             ErrorCategory.InvalidArgument, this));
                return;
            }
        }

        /// <summary>
        /// A shorter variant that queries by serial only and writes an error when the query returns
        /// no objects. It emits rows for every returned LUN without rechecking the serial. The rows
        /// carry counts, errors, queue depth and failovers, leave the size fields at 0, and always
        /// use the passed label as DiskId.
        /// </summary>
        private void GetandUpdatePathStatsInfo1(string disk, string serialNumber, ManagementObject diskobject)
        {
            String lunSerialNumber = null;
            if (diskobject != null)
            {
                lunSerialNumber = Utility.GetPropertyValue<string>(diskobject, "SerialNumber");
            }
            else if ( serialNumber != null)
            {
                lunSerialNumber = serialNumber;
            }

            // With no drive and no serial, lunSerialNumber is still null when it is passed to the
            // query.
            ManagementObjectCollection lunInfoObj = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", lunSerialNumber );


            if (lunInfoObj.Count == 0)
            {
                WriteError(new ErrorRecord(new Exception("Specified " + disk + " not claimed by ONTAP DSM"),
                                                          "Specified " + disk + " not claimed by ONTAP DSM",
                                                          ErrorCategory.InvalidArgument, 
                                                           this));
                return;
            }

            foreach (ManagementObject mobj in lunInfoObj)
            {
                Collection<PathStatsAttributes> paths = new Collection<PathStatsAttributes>();

                ManagementBaseObject[] mBaseObj = Utility.GetPropertyValue<ManagementBaseObject[]>(mobj, "Paths");

                foreach (ManagementBaseObject path in mBaseObj)
                {
                    PathStatsAttributes pStats = new PathStatsAttributes();
                    pStats.DiskId = disk;
                    

                    pStats.PathId = Utility.GetPropertyValue<uint>(path, "PathId").ToString("X8");
                    WriteVerbose("Obtaining Paths stats for "
                                + pStats.PathId
                                + " "
                                + pStats.DiskId);

                    ManagementBaseObject perfObj = Utility.GetPropertyValue<ManagementBaseObject>(path, "PerformanceData");

                    pStats.NumberReads = Utility.GetPropertyValue<uint>(perfObj, "NumberReads");
                    pStats.NumberWrites = Utility.GetPropertyValue<uint>(perfObj, "NumberWrites");
                    pStats.TotalBytesRead = Utility.GetPropertyValue<uint>(perfObj, "BytesRead");
                    pStats.TotalBytesWritten = Utility.GetPropertyValue<uint>(perfObj, "BytesWritten");
                    pStats.NumberIoErrors = Utility.GetPropertyValue<uint>(perfObj, "Errors");
                    pStats.OutstandingRequests = Utility.GetPropertyValue<uint>(perfObj, "QueueDepth");
                    pStats.NumberFailOvers = Utility.GetPropertyValue<uint>(perfObj, "FailOvers");

                    paths.Add(pStats);
                }
                WriteObject(paths, true);
                WriteObject("\n");
            }
        }
        #endregion Utility
    }
}
