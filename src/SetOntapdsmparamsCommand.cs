/*
 * Writes multipath DSM tuning values through WMI in three stages that must run in order. First it
 * scans the registered DSMs for one whose name contains "ONTAP", keeping its context and its
 * counters object. Next, for each MPIO_WMI_METHODS instance, it copies the requested MPIO values
 * into that counters object and sends it back with SetDSMCounters and the context. Last, it sets
 * the requested ONTAPDSM properties on the first ONTAPDSM instance and saves them with Put. Every
 * parameter setter raises a flag, and only flagged values are written, so anything not given keeps
 * its current value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Collections;
using System.Diagnostics;

namespace galdalor
{
    [Cmdlet("Set", "Ontapdsmparams")]
    public class SetOntapdsmparamsCommand : DormedorCommmandBase
    {
        /// <summary>
        /// Backing value for the MPIO counter. Its default of 0 is never sent unless the setter
        /// ran, because the paired flag controls writing.
        /// </summary>
        private uint pathverificationperiod = 0;
        
        [Alias("PVP")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint PathVerificationPeriod
        {
            get 
            {
                return this.pathverificationperiod;
            }
            set
            {
                this.pathverificationperiod = value;
                // The setter runs only when the parameter is bound. This flag is how ProcessRecord
                // tells an explicit 0 apart from a parameter that was never given.
                PVPspecified = true;
            }
        }

        private bool PVPspecified = false;

        /// <summary>
        /// The range check (0 or 1) happens in ProcessRecord's MPIO stage, not here. An invalid
        /// value is therefore reported there as a non-terminating error.
        /// </summary>
        private uint pathverifyenabled = 0;

        [Alias("PVE")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint PathVerifyEnabled
        {
            get
            {
                return this.pathverifyenabled;
            }
            set
            {
                this.pathverifyenabled = value;
                PVEspecified = true;
            }
        }

        private bool PVEspecified = false;

        /// <summary>
        /// Like the retry values below it, this goes into the MPIO counters object, not the
        /// ONTAPDSM instance.
        /// </summary>
        private uint pdoremoveperiod = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("PDORP")]
        public uint PDORemovePeriod
        {
            get
            {
                return this.pdoremoveperiod;
            }
            set
            {
                this.pdoremoveperiod = value;
                PDORPspecified = true;
            } 
        }

        private bool PDORPspecified = false;

        private uint retrycount = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("RC")]
        public uint RetryCount
        {
            get
            {
                return this.retrycount;
            }
            set
            {
                this.retrycount = value;
                RCspecified = true;
            }
        }

        private bool RCspecified = false;

        private uint retryinterval = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("RI")]
        public uint RetryInterval
        {
            get 
            {
                return this.retryinterval;
            }
            set
            {
                this.retryinterval = value;
                RIspecified = true;
            }
        }

        private bool RIspecified = false;

        /// <summary>
        /// Holds the number that LBHashtable maps the policy name to. The getter turns it back into
        /// a name through lbpolicies.
        /// </summary>
        private int defaultloadbalancepolicy = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("DLBP")]
        public string DefaultLoadBalancePolicy
        {
            get
            {
                // Looks up the stored number in lbpolicies, so the name reported back is the
                // table's spelling and not the caller's.
                return lbpolicies[defaultloadbalancepolicy];
            }
            set
            {
               // The input is lowercased before the lookup, so "RR" and "rr" reach the same key. A
               // name missing from the table gives null, and the (int) unboxing throws, so
               // parameter binding fails before ProcessRecord runs.
               defaultloadbalancepolicy = (int)LBHashtable[value.ToLower()];
               WriteVerbose("Valiue: " + value +" Default LBP: "+ defaultloadbalancepolicy);
               DLBPspecified = true;
            }
        }

        private bool DLBPspecified = false;

        /// <summary>
        /// This value and the uint parameters after it are written to the ONTAPDSM WMI instance in
        /// the third stage of ProcessRecord, not to the MPIO counters.
        /// </summary>
        private uint inquiryretrycount = 0;

        [Alias("IRC")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint InquiryRetryCount
        {
            get
            {
                return this.inquiryretrycount;
            }
            set
            {
                this.inquiryretrycount = value;
                IRCspecified = true;
            }
        }

        private bool IRCspecified = false;

        private uint inquirytimeout = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("IT")]
        public uint InquiryTimeout
        {
            get
            {
                return this.inquirytimeout;
            }
            set
            {
                this.inquirytimeout = value;
                ITspecified = true;
            }
        }

        private bool ITspecified = false;

        private uint reservationtimeout=0;

        [Alias("RT")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint ReservationTimeout
        {
            get
            {
                return this.reservationtimeout;
            }
            set
            {
                this.reservationtimeout = value;
                RTspecified = true;
            }
        }

        private bool RTspecified = false;

        private uint reservationretrycount=0;

        [Alias("RRC")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint ReservationRetryCount
        {
            get
            {
                return this.reservationretrycount;
            }
            set
            {
                this.reservationretrycount = value;
                RRCspecified = true;
            }
        }

        private bool RRCspecified = false;

        private uint reservationretryinterval = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("RRI")]
        public uint ReservationRetryInterval
        {
            get
            {
                return this.reservationretryinterval;
            }
            set
            {
                this.reservationretryinterval = value;
                RRIspecified = true;
            }
        }

        private bool RRIspecified = false;

        private uint pathverificationretrycount = 0;

        [Alias("PVRC")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint PathVerificationRetryCount
        {
            get
            {
                return this.pathverificationretrycount;
            }
            set
            {
                this.pathverificationretrycount = value;
                PVRCspecified = true;
            }
        }

        private bool PVRCspecified = false;

        private uint pathverificationtimeout = 0;

        [Alias("PVT")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint PathVerificationTimeout
        {
            get
            {
                return this.pathverificationtimeout;
            }
            set
            {
                this.pathverificationtimeout = value;
                PVTspecified = true;
            }
        }

        private bool PVTspecified = false;

        /// <summary>
        /// Accepted range 0–3, enforced in ProcessRecord. A value outside it aborts the whole
        /// ONTAPDSM stage.
        /// </summary>
        private uint eventloglevel = 0;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [Alias("ELL")]
        public uint EventLogLevel
        {
            get
            {
                return this.eventloglevel;
            }
            set
            {
                this.eventloglevel = value;
                ELLspecified = true;
            }
        }

        private bool ELLspecified = false;

        /// <summary>
        /// Accepted range 0–1, enforced in ProcessRecord before the property is set.
        /// </summary>
        private uint leastpreferrediscsi=0;

        [Alias("LPISCSI")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public uint iSCSILeastPreferred
        {
            get
            {
                return this.leastpreferrediscsi;
            }
            set
            {
                this.leastpreferrediscsi = value;
                LPISCSIspecified = true;
            }
        
        }

        private bool LPISCSIspecified=false;
        /// <summary>
        /// Runs the three stages in order. The MPIO stage needs the context and the counters object
        /// found in the first stage. Because it edits the counters object read from the DSM,
        /// counters the caller did not name are sent back with their current values.
        /// </summary>
        protected override void ProcessRecord()
        {
            // A context of 0 is the sentinel for "no ONTAP DSM seen yet", which the checks below
            // rely on.
            ulong DSMcontext = 0;
            ManagementBaseObject DsmCounters = null;
            try
            {
                // Each registered-DSM object carries an array of per-DSM parameter entries. All
                // entries are scanned, not just the first.
                foreach (ManagementObject mobject in GetWmiObjects("wmi", "MPIO_REGISTERED_DSM"))
                {
                    ManagementBaseObject[] DSMParams = Utility.GetPropertyValue<ManagementBaseObject[]>(mobject, "DsmParameters");
                    foreach (ManagementBaseObject dsmParam in DSMParams)
                    {
                        WriteVerbose("Checking DsmName");
                        // The match is a case-insensitive substring test through ToUpper. If
                        // several entries match, the last one wins, because each match overwrites
                        // the context and the counters.
                        if (Utility.GetPropertyValue<string>(dsmParam, "DsmName").ToUpper().Contains("ONTAP"))
                        {
                            WriteVerbose("Obtaining Ontapdsm Context");
                            DSMcontext = Utility.GetPropertyValue<ulong>(dsmParam, "DsmContext");
                            WriteVerbose("Setting ontapdsm context " + DSMcontext.ToString("X"));
                            WriteVerbose("Setting DSM_COUNTERS");
                            DsmCounters = Utility.GetPropertyValue<ManagementBaseObject>(dsmParam, "DsmCounters");
                        
                        }
                    }
                    // Checked after each registered-DSM object's entries are scanned. The context
                    // carries over between objects, so an object with no ONTAP entry passes once
                    // an earlier object has matched.
                    if (DSMcontext == 0)
                    {
                        throw new Exception("Data ONTAP DSM not found");
                    }
                    if (DsmCounters == null)
                    {
                        throw new Exception("Data ONTAP DSM Counters Not Found");
                    }
                }
            }
            catch(Exception e)
            {
                // ThrowTerminatingError ends the cmdlet here, so neither the MPIO stage nor the
                // ONTAPDSM stage runs without a context.
                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while getting DSMcontext.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }

            try
            {
                ManagementBaseObject setinfo = null;
                WriteVerbose("Obtaining MPIO Methods");
                foreach (ManagementObject mobject in GetWmiObjects("wmi", "MPIO_WMI_METHODS"))
                {
                    // A fresh parameter object is built for each MPIO_WMI_METHODS instance, and
                    // the context from the first stage is filled in before any counters.
                    setinfo = mobject.GetMethodParameters("SetDSMCounters");
                    setinfo["DsmContext"] = DSMcontext;
                    // Only flagged counters are changed on the shared counters object. The rest
                    // keep the values read in the first stage.
                    if (PVPspecified)
                    {
                        WriteVerbose("Setting PathVerificationPeriod to " + this.pathverificationperiod);
                        DsmCounters.SetPropertyValue("PathVerificationPeriod", this.pathverificationperiod);
                    }
                    if (PVEspecified)
                    {
                        // A value above 1 throws before SetDSMCounters is invoked. Counters
                        // already set for this instance are then never sent, and the remaining
                        // instances are skipped.
                        if (pathverifyenabled > 1)
                        {
                            throw new Exception("PathVerifyEnabled value not valid need to be 0 or 1");
                        }
                        WriteVerbose("Setting PathVerifyEnabled to " + this.pathverifyenabled);
                        DsmCounters.SetPropertyValue("PathVerifyEnabled", this.pathverifyenabled);
                    }
                    if (PDORPspecified)
                    {
                        WriteVerbose("Setting PDORemovePeriod to " + this.pdoremoveperiod);
                        DsmCounters.SetPropertyValue("PDORemovePeriod", this.pdoremoveperiod);
                    }
                    if (RCspecified)
                    {
                        WriteVerbose("Setting RetryCount to " + this.retrycount);
                        DsmCounters.SetPropertyValue("RetryCount", this.retrycount);
                    }
                    if (RIspecified)
                    {
                        WriteVerbose("Setting RetryInterval to " + this.retryinterval);
                        DsmCounters.SetPropertyValue("RetryInterval", this.retryinterval);
                    }
                    // The whole counters object is passed, so the method receives every counter,
                    // changed or not.
                    setinfo["DsmCounters"] = DsmCounters;
                    mobject.InvokeMethod("SetDSMCounters", setinfo, null);
                }
                
            }
            catch (Exception e)
            {
                // WriteError is non-terminating, so a failure in the MPIO stage still lets the
                // ONTAPDSM stage run.
                WriteError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while executing Set-Ontapdsmparams for MPIO parameters.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }
            try
            {
                WriteVerbose("Obtaining ONTAPDSM Methods");
                foreach (ManagementObject mobject in GetWmiObjects("wmi", "ONTAPDSM"))
                {
                    if (DLBPspecified)
                    {
                        // A value below DSM_LB_FAILOVER or above DSM_LB_VENDOR_SPECIFIC is
                        // rejected unless it equals 8, which is accepted despite being outside
                        // that range. Unknown names already fail in the setter, so this check only
                        // applies to numbers the table produces.
                        if (defaultloadbalancepolicy < (int)LBPOLICIES.DSM_LB_FAILOVER || defaultloadbalancepolicy > (int)LBPOLICIES.DSM_LB_VENDOR_SPECIFIC)
                        {
                            if (defaultloadbalancepolicy != 8)
                            {
                                throw new Exception("DefaultLoadBalancePolicy value not valid");
                            }
                        }
                        WriteVerbose("Setting DefaultLoadBalancePolicy to " + this.defaultloadbalancepolicy);
                        // SetPropertyValue changes only the local copy of the instance. Nothing
                        // reaches WMI until Put below, so a later validation failure discards
                        // every earlier change.
                        mobject.SetPropertyValue("DefaultLoadBalancePolicy", this.defaultloadbalancepolicy);

                    }


                    if (IRCspecified)
                    {
                        WriteVerbose("Setting InquiryRetryCount to " + this.inquiryretrycount);
                        mobject.SetPropertyValue("InquiryRetryCount", this.inquiryretrycount);
                    }

                    if (ITspecified)
                    {
                        WriteVerbose("Setting InquiryTimeout to " + this.inquirytimeout);
                        mobject.SetPropertyValue("InquiryTimeout", this.inquirytimeout);
                    }

                    if (RTspecified)
                    {
                        WriteVerbose("Setting ReservationTimeout to " + this.reservationtimeout);
                        mobject.SetPropertyValue("ReservationTimeout", this.reservationtimeout);
                    }
                
                    if(RRCspecified)
                    {
                        WriteVerbose("Setting ReservationRetryCount to " + this.reservationretrycount);
                        mobject.SetPropertyValue("ReservationRetryCount", this.reservationretrycount);
                    }
                    if (RRIspecified)
                    {
                        WriteVerbose("Setting ReservationRetryInterval to " + this.reservationretryinterval);
                        mobject.SetPropertyValue("ReservationRetryInterval", this.reservationretryinterval);
                    }
                    if (PVRCspecified)
                    {
                        WriteVerbose("Setting PathVerificationRetryCount to " + this.pathverificationretrycount);
                        mobject.SetPropertyValue("PathVerificationRetryCount", this.pathverificationretrycount);
                    }
                    if (PVTspecified)
                    {
                        WriteVerbose("Setting PathVerificationTimeout to " + this.pathverificationtimeout);
                        mobject.SetPropertyValue("PathVerificationTimeout", this.pathverificationtimeout);
                    }
                    if (ELLspecified)
                    {
                        // For example, EventLogLevel 4 throws here. Put is then never reached, and
                        // no ONTAPDSM property is saved, including any set above.
                        if (eventloglevel > 3)
                        {
                            throw new Exception("EventLogLevel value not valid [0-3]");
                        }
                        WriteVerbose("Setting EventLogLevel to " + this.eventloglevel);
                        mobject.SetPropertyValue("EventLogLevel", this.eventloglevel);
                    }
                    if (LPISCSIspecified)
                    {
                        if (leastpreferrediscsi > 1)
                        {
                            throw new Exception("iSCSILeastPreferred value not valid [0-1]");
                        }
                        WriteVerbose("Setting iSCSILeastPreferred to " + this.leastpreferrediscsi);
                        mobject.SetPropertyValue("iSCSILeastPreferred", this.leastpreferrediscsi);
                    }
                    // Put commits all accumulated property changes in one write. The break means
                    // only the first ONTAPDSM instance returned is updated.
                    mobject.Put();
                    break;
                }
            }
            catch (Exception e)
            {
                // The ONTAPDSM stage failing is terminating, unlike the MPIO stage, so the error
                // stops the pipeline.
                ThrowTerminatingError(new ErrorRecord(new Exception(string.Format("An unexpected Error occurred while executing Set-Ontapdsmparams.\n Details: {0} \n Stack Trace : {1}", e.Message, e.StackTrace)), "Operation failed to complete", ErrorCategory.OpenError, this));
            }
        }

       
    }
}
