/*
 * Sets the load-balance policy for disks handled by the ONTAP DSM, through WMI. With disk names,
 * each "DiskN" is checked, turned into a physical-drive DeviceID and matched to Win32_DiskDrive;
 * without names, every Win32_DiskDrive is processed and its name is built from its DeviceID. Both
 * routes require ShouldProcess and then either Force or ShouldContinue. SetLBPolicy looks up the
 * disk's LUN info and current policy by instance name or serial number and skips disks already on
 * the requested policy. For other disks it adjusts primary-path flags where the policy needs one,
 * then hands the policy object to DsmSetLoadBalancePolicy, which invokes the WMI method and
 * returns its status.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Management;

namespace galdalor
{
    [Cmdlet("Set", "sandisk", SupportsShouldProcess = true)]
    public class SetSandiskCommand : DormedorCommmandBase
    {
        /// <summary>
        /// When this is null, ProcessRecord takes the all-disks route instead of resolving
        /// individual names.
        /// </summary>
        private string[] disks;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] Disks
        {
            get
            {
                return this.disks;
            }
            set
            {
                this.disks = value;
            }
        }

        /// <summary>
        /// Stores the number LBHashtable gives for the policy name. This number is compared against
        /// the disk's current policy and written into the policy object.
        /// </summary>
        private int lbpolicy;
        /// <summary>
        /// ValidateSet limits the input to these six names before the setter runs, so the hashtable
        /// lookup only sees these names, lowercased.
        /// </summary>
        [ValidateSet("Auto", "FO", "WP", "RR", "RRwS", "DLQD")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public string Lbpolicy
        {
            get
            {
                return lbpolicies[this.lbpolicy];
            }
            set
            {
                this.lbpolicy = (int)LBHashtable[value.ToLower()];
            }
        }


        
        protected override void ProcessRecord()
        {

            try
            {
                if (disks != null)
                {
                    // ShouldProcess comes first so -WhatIf and -Confirm are honored even when
                    // Force is set.
                    if (ShouldProcess("The command modifies the Load balance policy of the specified disks", "Are you sure you want to perform the operation?", "Please Confirm"))
                    {
                        // Force skips only this second prompt. Without Force, ShouldContinue must
                        // also be accepted.
                        if (this.Force || ShouldContinue("Are you sure you want to perform the operation?", "The command modifies the Load balance policy of the Specified Disk"))
                        {
                            foreach (string diskname in disks)
                            {
                                // An invalid name is reported as a non-terminating error, and the
                                // loop moves on to the next name.
                                bool isValid = ValidateDisk(diskname);
                                if (!isValid)
                                {
                                    WriteError(new ErrorRecord(new Exception("Specified " + diskname + " not valid"), "Specified " + diskname + " not valid", ErrorCategory.InvalidArgument, this));
                                }
                                else
                                {
                                    // Takes the trailing digits of the name. For example, "Disk3"
                                    // gives "3", and the verbatim literal keeps its doubled
                                    // backslashes, producing \\\\.\\PHYSICALDRIVE3 as the DeviceID
                                    // filter value.
                                    string WMIDeviceID = @"\\\\.\\PHYSICALDRIVE" + Regex.Match(diskname, @"disk(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1];
                                    ManagementObjectCollection wmidrives = GetWmiObjects("CIMV2", "Win32_DiskDrive", "DeviceID", WMIDeviceID);
                                    // No matching drive is reported as a non-terminating error, so
                                    // the remaining names are still processed.
                                    if (wmidrives.Count == 0)
                                    {
                                        WriteError(new ErrorRecord(new Exception("Specified " + diskname + " not found"), "Specified " + diskname + " not found", ErrorCategory.InvalidArgument, this));
                                    }
                                    else
                                    {
                                        foreach (ManagementObject drive in wmidrives)
                                        {
                                            SetLBPolicy(diskname, drive);
                                        }
                                    }                             
                                }
                            }
                        }
                    }
                }
                else if (ShouldProcess("The command modifies the Load balance policy for all the disks managed by ONTAP DSM", "Are you sure you want to perform the operation?", "Please Confirm"))
                {
                    if (this.Force || ShouldContinue("Are you sure you want to perform the operation?", "The command modifies the Load balance policy for all the Disks managed by ONTAP DSM"))
                    {
                        foreach (ManagementObject drive in GetWmiObjects("CIMV2", "Win32_DiskDrive"))
                        {

                            // The reverse of the mapping above. A DeviceID ending in
                            // PHYSICALDRIVE2 gives "Disk2", which SetLBPolicy uses only in its
                            // messages.
                            string diskname = "Disk" +
                                Regex.Match(Utility.GetPropertyValue<string>(drive, "DeviceID"), @"PHYSICALDRIVE(?<1>\d+)$", RegexOptions.IgnoreCase).Groups[1];

                            SetLBPolicy(diskname, drive);
                        }
                    }
                }
                
              
            }
            catch (Exception e)
            {
                // Any exception, including a non-zero status thrown by SetLBPolicy, ends the
                // cmdlet. Disks not yet reached are left unchanged.
                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while executing Set-Sandisk.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }
        }

       /// <summary>
       /// Resolves the disk's instance name from its PnPDeviceID, which is also the key for the
       /// policy query and the set call. The disk name is used only for messages.
       /// </summary>
       private void SetLBPolicy(string disk, ManagementObject diskobject)
       {
           string instancename =  null;
           ManagementObjectCollection wmiLunInfo = null;
           
               instancename= Utility.GetInstanceNamefromDevice(Utility.GetPropertyValue<string>(diskobject, "PnPDeviceID"));
               string serialnumber=Utility.GetPropertyValue<string>(diskobject, "SerialNumber");

               // The LUN info lookup uses the serial number when the drive reports one and falls
               // back to the instance name otherwise.
               if (serialnumber == null)
               {
               //if wmi class does not have serialnumber then use the instancename as a reference
                   wmiLunInfo = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "InstanceName", instancename);
               }
               else
               {
                   wmiLunInfo = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", serialnumber);
               }

               string diskmodel = Utility.GetPropertyValue<string>(diskobject, "Model");
               // Drives with no model are skipped silently, before any claim check or policy
               // change.
               if (String.IsNullOrEmpty(diskmodel))
               {
                   return;
               }
               // Only a drive whose model matches "GALDALOR" followed by whitespace, with no LUN
               // info, is reported as unclaimed. Other drives without LUN info go on to the policy
               // query.
               if (wmiLunInfo.Count == 0 && Regex.IsMatch(diskmodel, @"GALDALOR\s+", RegexOptions.IgnoreCase))
               {
                   WriteError(new ErrorRecord(new Exception("Specified " + disk + " not claimed by ONTAP DSM"), "Specified " + disk + " not claimed by ONTAP DSM", ErrorCategory.InvalidArgument, this));
                   return;
               }
               foreach (ManagementObject mobject in GetWmiObjects("wmi", "DSM_QueryLBPolicy", "InstanceName", instancename))
               {
                   WriteVerbose("Obtaining Load Balance Policy  for " + disk);
                   ManagementBaseObject lbpolicy = Utility.GetPropertyValue<ManagementBaseObject>(mobject, "LoadBalancePolicy");
                   // When the current policy already equals the requested one, nothing is written
                   // and no status is checked.
                   if (this.lbpolicy != Utility.GetPropertyValue<uint>(lbpolicy, "LoadBalancePolicy"))
                   {
                       WriteVerbose("Current Policy " + Utility.GetPropertyValue<uint>(lbpolicy, "LoadBalancePolicy"));
                       WriteVerbose("New Policy " + this.lbpolicy);
                       // Failover, weighted paths and the value 8 go through primary-path handling
                       // before the policy is set. Other policies skip it.
                       if (this.lbpolicy == (int)LBPOLICIES.DSM_LB_FAILOVER || this.lbpolicy == (int)LBPOLICIES.DSM_LB_WEIGHTED_PATHS || this.lbpolicy == 8)
                       {

                           ManagementBaseObject[] DsmPaths = Utility.GetPropertyValue<ManagementBaseObject[]>(lbpolicy, "DSM_Paths");
                           bool isSetPrimary = false;
                           // Keeps the first path already flagged primary and clears the flag on
                           // every other path. For example, flags [0,1,1] become [0,1,0].
                           foreach (ManagementBaseObject dsmpath in DsmPaths)
                           {

                               if (Utility.GetPropertyValue<uint>(dsmpath, "PrimaryPath") == 1 && !isSetPrimary)
                               {
                                   WriteVerbose("Setting Path 0x" + Utility.GetPropertyValue<ulong>(dsmpath, "DsmPathId").ToString("X") + "as PrimaryPath");
                                   isSetPrimary= true;
                               }
                               else
                               {

                                   dsmpath.Properties["PrimaryPath"].Value = 0;
                               }

                           }
                           // When no path was flagged, the first path becomes primary. For
                           // example, [0,0] becomes [1,0].
                           if (!isSetPrimary)
                           {
                               foreach (ManagementBaseObject dsmpath in DsmPaths)
                               {
                                   dsmpath.Properties["PrimaryPath"].Value = 1;
                                   WriteVerbose("Setting Path 0x" + Utility.GetPropertyValue<ulong>(dsmpath, "DsmPathId").ToString("X") + "as PrimaryPath");
                                   break;
           
                               }
                           }

                           // The edited array is assigned back, so the policy object sent below
                           // carries the new primary flags.
                           lbpolicy.Properties["DSM_Paths"].Value = DsmPaths;
                       }
                       lbpolicy.Properties["LoadBalancePolicy"].Value = this.lbpolicy;
                       // A non-zero status is thrown as an exception. ProcessRecord's handler
                       // turns it into a terminating error.
                       uint status = DsmSetLoadBalancePolicy(lbpolicy, instancename);
                       if (status != 0)
                       {
                           throw new Exception("Set-sandisk failed with error 0x" + status.ToString("X"));
                       }
                   }
               }
           }
       

    
    
       /// <summary>
       /// Invokes DsmSetLoadBalancePolicy on each DSM_LB_Operations instance matching the instance
       /// name, passing the whole policy object. It returns the Status of the last call made.
       /// </summary>
       public uint DsmSetLoadBalancePolicy(ManagementBaseObject LBPolicy, string InstanceName)
       {
           try
           {
               ManagementBaseObject status = null;
               WriteVerbose("Setting Load balance policy ");
               foreach (ManagementObject mobject in GetWmiObjects("wmi", "DSM_LB_Operations", "InstanceName", InstanceName))
               {

                   ManagementBaseObject LBParams = mobject.GetMethodParameters("DsmSetLoadBalancePolicy");
                   LBParams["LoadBalancePolicy"] = LBPolicy;
                   status = mobject.InvokeMethod("DsmSetLoadBalancePolicy", LBParams, null);
               }
               return (uint)status["Status"];
           }
           catch (Exception e)
           {
               ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred during setting LBpolicy.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            // ThrowTerminatingError throws, so this return is never reached at run time. It only
            // gives the catch path a value to return.
            return 1;
           }
       }

    }

    
}
