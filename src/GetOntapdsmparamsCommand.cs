using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;

namespace galdalor
{
    /// <summary>
    /// This cmdlet is used to return the current ontapdsm parameters
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "Ontapdsmparams")]
    public class GetOntapdsmparamsCommand : DormedorCommmandBase
    {
        /*******************************************************************************
         * ProcessRecord (Get-OntapdsmParams) 
         * 
         * Returns a list of ontapdsm parameters
         * 
         *******************************************************************************/
        protected override void ProcessRecord()
        {
            // One result object is filled from two sources, MPIO_REGISTERED_DSM and the ONTAPDSM
            // class. Fields that are not found keep their default values.
            OntapdsmAttributes ont = new OntapdsmAttributes();

            // Errors in this block are non-terminating, so the ONTAPDSM values below are still
            // read and written out.
            try
            {
                using ManagementObjectCollection objColl = GetWmiObjects("wmi", "MPIO_REGISTERED_DSM");
                foreach (ManagementObject mObj in objColl)
                {
                    ManagementBaseObject[] DsmParams = Utility.GetPropertyValue<ManagementBaseObject[]>(mObj, "DsmParameters");
                    WriteVerbose("Obtaining Ontapdsm MPIO parameters");
                    foreach (ManagementBaseObject mObjElems in DsmParams)
                    {
                        // The name test ignores case. If several registered DSMs match, the values
                        // of the last one win. A DSM entry with no name throws here and ends this
                        // block through the catch below.
                        if (Utility.GetPropertyValue<string>(mObjElems, "DsmName").ToUpper().Contains("ONTAP"))
                        {
                            ManagementBaseObject DsmCounters = Utility.GetPropertyValue<ManagementBaseObject>(mObjElems, "DsmCounters");
                            ont.PathVerificationPeriod = Utility.GetPropertyValue<UInt32>(DsmCounters, "PathVerificationPeriod");
                            ont.PathVerifyEnabled = Utility.GetPropertyValue<UInt32>(DsmCounters, "PathVerifyEnabled");
                            ont.PDORemovePeriod = Utility.GetPropertyValue<UInt32>(DsmCounters, "PDORemovePeriod");
                            ont.RetryCount = Utility.GetPropertyValue<UInt32>(DsmCounters, "RetryCount");
                            ont.RetryInterval = Utility.GetPropertyValue<UInt32>(DsmCounters, "RetryInterval");                           
                            WriteVerbose("Obtaining Ontapdsm Driver Version");
                            ManagementBaseObject DsmVersion = Utility.GetPropertyValue<ManagementBaseObject>(mObjElems, "DsmVersion");
                            ont.DriverMajorVersion = Utility.GetPropertyValue<UInt32>(DsmVersion, "MajorVersion");
                            ont.DriverMinorVersion = Utility.GetPropertyValue<UInt32>(DsmVersion, "MinorVersion");
                            ont.ProductBuild = Utility.GetPropertyValue<UInt32>(DsmVersion, "ProductBuild");
                            ont.QfeNumber = Utility.GetPropertyValue<UInt32>(DsmVersion, "QfeNumber");
                        }
                    }
                }
            }
            catch (Exception eint)
            {
                WriteError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while Obtaining MPIO ontapdsm parameters.\n Details: {0} \n Stack Trace : {1}",
                    eint.Message, eint.StackTrace)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
            }
            // Obtain Ontap DSM Registery values
            try
            {
                ManagementObject mngobj = null;
                try
                {
                    WriteVerbose("Obtaining Ontapdsm parameters");
                    using ManagementObjectCollection objRegColl = GetWmiObjects("wmi", "ONTAPDSM");
                    foreach (ManagementObject obj in objRegColl)
                    {
                        mngobj = obj;
                        break; // Will have single object in collection anyway. 
                    }
                }
                catch (Exception eint)
                {
                    ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("Data ONTAP DSM not found.\n {0}",
                        eint.Message)), "Operation failed to complete",
                        ErrorCategory.OpenError, this));
                }
                // If the ONTAPDSM class returns no object, nothing is written and no error is
                // raised.
                if (mngobj != null)
                {
                    uint defLb = 0;
                    WriteVerbose("Obtaining DefaultLoadBalancePolicy ");
                    defLb = Utility.GetPropertyValue<UInt32>(mngobj, "DefaultLoadBalancePolicy");
                    // The raw policy number is used directly as the key into lbpolicies.
                    ont.DefaultLoadBalancePolicy = lbpolicies[defLb];
                    WriteVerbose("Obtaining InquiryRetryCount ");
                    ont.InquiryRetryCount = Utility.GetPropertyValue<UInt32>(mngobj, "InquiryRetryCount");
                    WriteVerbose("Obtaining InquiryTimeout ");
                    ont.InquiryTimeout = Utility.GetPropertyValue<UInt32>(mngobj, "InquiryTimeout");
                    WriteVerbose("Obtaining ReservationTimeout ");
                    ont.ReservationTimeout = Utility.GetPropertyValue<UInt32>(mngobj, "ReservationTimeout");
                    WriteVerbose("Obtaining ReservationRetryCount ");
                    ont.ReservationRetryCount = Utility.GetPropertyValue<UInt32>(mngobj, "ReservationRetryCount");
                    WriteVerbose("Obtaining ReservationRetryInterval ");
                    ont.ReservationRetryInterval = Utility.GetPropertyValue<UInt32>(mngobj, "ReservationRetryInterval");
                    try
                    {
                        WriteVerbose("Obtaining PersistentReservationKey ");
                        // Each of the first eight bytes is written in hex without padding, so 0x0A
                        // becomes "A" and 0x1F becomes "1F". Get-sandisk pads each byte to two
                        // digits instead. A missing or shorter key throws and is reported only as
                        // a warning, leaving the field unset.
                        byte[] ReservationKey = Utility.GetPropertyValue<Byte[]>(mngobj, "ReservationKey");
                        ont.PersistentReservationKey = String.Concat(ReservationKey[0].ToString("X"), ":", ReservationKey[1].ToString("X"), 
                            ":", ReservationKey[2].ToString("X"), ":", ReservationKey[3].ToString("X"), ":", ReservationKey[4].ToString("X"), 
                            ":", ReservationKey[5].ToString("X"), ":", ReservationKey[6].ToString("X"), ":", ReservationKey[7].ToString("X"));
                    }                    
                    catch
                    {
                        WriteWarning("PersistentReservationKey Not Found");
                    }
                    WriteVerbose("Obtaining PathVerificationRetryCount ");
                    ont.PathVerificationRetryCount = Utility.GetPropertyValue<UInt32>(mngobj, "PathVerificationRetryCount");
                    WriteVerbose("Obtaining PathVerificationTimeout ");
                    ont.PathVerificationTimeout = Utility.GetPropertyValue<UInt32>(mngobj, "PathVerificationTimeout");
                    WriteVerbose("Obtaining ErrorEventLogLevel ");
                    ont.EventLogLevel = Utility.GetPropertyValue<UInt32>(mngobj, "EventLogLevel");
                    WriteVerbose("Obtaining iSCSILeastPreferred value ");
                    ont.iSCSILeastPreferred = Utility.GetPropertyValue<UInt32>(mngobj, "iSCSILeastPreferred");
                    // This is fixed text and is not read from the DSM.
                    ont.SupportedLoadBalancePolicies = "FO, RR, RRwS, DLQD, WP, Auto";
                    WriteObject(ont, true);
                }
            }
            catch (Exception eint)
            {
                ThrowTerminatingError(new ErrorRecord(new Exception(String.Format("An unexpected Error occurred while executing get-Ontapdsmparams.{0} \n ",
                    eint.Message)), "Operation failed to complete",
                    ErrorCategory.OpenError, this));
            }
        }
    }
}
