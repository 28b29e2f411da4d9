/*
 * Resets the per-LUN counters held by the ONTAPDSM_LUNINFO WMI class, either for the named disks
 * or for every instance on the target computer. Each disk name is checked by ValidateDisk and
 * turned into a Win32_DiskDrive DeviceID. The drive's serial number, or an instance name built
 * from its PnPDeviceID when there is no serial, selects the LUN objects on which ClearCounters is
 * invoked. Per-disk problems are written as non-terminating errors so later disks still run, while
 * any exception ends the cmdlet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Management;
using System.Management.Automation;

namespace galdalor
{
    [Cmdlet(VerbsCommon.Clear, "sanstats")]
    public class ClearSanstatsCommand : DormedorCommmandBase
    {
        /**********************************************************
         * Cmdlet Parameters
         ***********************************************************/
        private string[] disks;
        /// <summary>
        /// Names such as disk3. When the parameter is not bound the field stays null and every LUN
        /// is cleared; an empty array clears nothing.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks
        {
            get { return disks; }
            set
            {
                disks = value;
            }
        }

        /*******************************************************************************
         * ProcessRecord (Clear-SanStats) 
         * 
         * Clears the DSM counters of the given disks, or of all disks
         * 
         *******************************************************************************/
        protected override void ProcessRecord()
        {
            // Reset for every LUN object below, so a match never carries over to the next object.
            bool match = false;
            try
            {
                if (disks != null)
                {
                    foreach (string d in disks)
                    {
                        bool result = ValidateDisk(d);
                        if (!result)
                        {
                            // A name that fails ValidateDisk is reported and skipped; later names
                            // are still processed.
                            WriteError(new ErrorRecord(new Exception("Specified " + d + " not valid"),
                                "Specified " + d + " not valid",
                                ErrorCategory.InvalidArgument, this));
                            continue;
                        }
                        // The trailing number is taken, so disk3 gives \\\\.\\PHYSICALDRIVE3. The
                        // doubled backslashes are WQL escapes, so the query compares against the
                        // DeviceID \\.\PHYSICALDRIVE3. A null or empty name passes ValidateDisk
                        // but yields no number here.
                        string PhysicalDrive = @"\\\\.\\PHYSICALDRIVE" + Regex.Match(d, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1].ToString();
                        ManagementObjectCollection objDriveColl = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", PhysicalDrive);
                        if (objDriveColl.Count == 0)
                        {
                            WriteError(new ErrorRecord(new Exception("Specified " + d + " not found"),
                                "Specified " + d + " not found",
                                ErrorCategory.InvalidArgument, this));
                            continue;
                        }
                        foreach (ManagementObject objDrive in objDriveColl)
                        {
                            // Computed for every drive, but used only when the drive reports no
                            // serial number.
                            string InstanceName = Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(objDrive, "PnPDeviceID"));
                            string SerialNumber = Utility.GetPropertyValue<string>(objDrive, "SerialNumber");
                            ManagementObjectCollection objColl = null;
                            // The serial number is the preferred key; the instance-name query is
                            // the fallback when WMI returns no serial.
                            if (SerialNumber != null)
                            {
                                objColl = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", SerialNumber);
                            }
                            else                                
                            {
                                objColl = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", InstanceName);
                            }           
                            string Model = Utility.GetPropertyValue<string>(objDrive, "Model");
                            // Drives without a model string are skipped silently, because the
                            // vendor check below needs it.
                            if (String.IsNullOrEmpty(Model))
                            {
                                continue;
                            }
                            // Only drives whose model contains the GALDALOR vendor text are
                            // reported as unclaimed; other drives with no LUN object are passed
                            // over without output.
                            if (objColl.Count == 0 && Regex.IsMatch(Model, @"GALDALOR\s+", RegexOptions.IgnoreCase))
                            {
                                WriteError(new ErrorRecord(new Exception("Specified " + d + " not claimed by ONTAP DSM"),
                                    "Specified " + d + " not claimed by ONTAP DSM",
                                    ErrorCategory.InvalidArgument, this));
                                continue;
                            }

                            foreach (ManagementObject obj in objColl)
                            {
                                match = false;
                                // With a serial number, only objects whose SerialNumber equals it
                                // are cleared; without one, every object returned by the
                                // instance-name query is cleared.
                                if (SerialNumber != null && SerialNumber.Equals(Utility.GetPropertyValue<string>(obj, "SerialNumber")))
                                {
                                    match = true;
                                }
                                else if (SerialNumber == null && objColl.Count > 0)
                                {
                                    match = true;
                                }
                                if (match == true)
                                {
                                    // Called with no input parameters, and its output is not read.
                                    obj.InvokeMethod("ClearCounters", null, null);
                                }
                            }
                        }
                    }
                }
                else // No targetted disks. hence apply on all disks 
                {
                    // With no Disks bound, every ONTAPDSM_LUNINFO instance on the target is
                    // cleared without validation or a vendor check.
                    ManagementObjectCollection objColl = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO");
                    foreach (ManagementObject obj in objColl)
                    {
                        obj.InvokeMethod("ClearCounters", null, null);
                    }
                }
            }
            catch (Exception eint)
            {
                // Any exception, including one raised by a failed WMI lookup, stops the cmdlet
                // with a terminating error; counters already cleared for earlier disks stay
                // cleared.
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing Clear-SanStats.\n Details: {0} \n Stack Trace : {1}",
                    eint.Message, eint.StackTrace)), "Operation failed to complete",
                    ErrorCategory.NotSpecified, this));
            }
        }
    }
}
