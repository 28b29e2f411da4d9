/*
 * Reports the I/O errors recorded for the paths of one LUN, chosen by serial number, as a stream
 * of PathErrorAttributes objects. ProcessRecord requires SerialNumber and passes it to
 * GetAndUpdateSanpatherrors. That method queries the LUN-info WMI class, takes the first LUN whose
 * serial matches, and reads each path's metric entries. It keeps only entries with a nonzero NT
 * status, classifies them against the three static status tables, rebuilds a wall-clock time from
 * the estimated boot time, and gets the text from GetDescriptionFromAction. Any exception along
 * the way becomes a terminating error that carries the original message and stack trace.
 */
using System;
using System.Management.Automation;
using System.Management;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace galdalor
{
    /// <summary>
    /// Exposed as the Get-sanpatherrors cmdlet; SerialNumber can be bound from the pipeline either
    /// by value or by a property of the same name.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "sanpatherrors")]
    public class GetSanpatherrorsCommand : DormedorCommmandBase
    {
        #region Parameters

        /// <summary>
        /// Read directly by ProcessRecord and by the verbose path messages; null means no serial
        /// was supplied.
        /// </summary>
        private string serialNumber;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        #endregion Parameters

        #region Internal types

        /// <summary>
        /// Mirrors the action byte stored in each metric entry, numbered 0 to 5 in declaration
        /// order, so action 2 is RetryIt. A byte outside that range still casts to this enum, and
        /// GetDescriptionFromAction then falls through to its default case.
        /// </summary>
        private enum ERROR_ACTION : int
        {
            Unhandled = 0,
            FailOver,
            RetryIt,
            UnconditionalRetry,
            DoNothing,
            DsmRetryForReservationMove
        }

        /// <summary>
        /// Numbering starts at 1, so Failover is 1, RetryExhaustion is 2 and Other is 3; Other is
        /// the fallback whenever no table holds the status.
        /// </summary>
        private enum ErrorCatagory : int
        {
            Failover = 1,
            RetryExhaustion,
            Other
        }


        #region What should be part of shared library between DSM and MPIO
        /// <summary>
        /// Keys are boxed as uint, so lookups must also pass a uint; a boxed int of the same value
        /// is not Equal to a boxed uint, so the lookup would miss.
        /// </summary>
        private static Hashtable NtStatusTable = new Hashtable
        {
                    { (uint) 0xC000009D, ErrorCatagory.Failover },
                    { (uint) 0xC00000C0, ErrorCatagory.Failover },
                    { (uint) 0xC000000E, ErrorCatagory.Failover },
                    { (uint) 0xC0000056, ErrorCatagory.Failover }
                };

        /// <summary>
        /// Consulted first during classification, so a match here decides the category even when
        /// the SRB or NT status would map elsewhere; keys are uint, like the NT table.
        /// </summary>
        private static Hashtable SCSIStautusTable = new Hashtable
                {

                    { (uint) 0x2062900, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x20B2F00, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2062A03, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2062A04, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2062A05, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2062A06, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2062A07, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2050CA0, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2056800, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2020401, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2020404, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2060401, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2060403, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2032700, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2030C00, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2030C02, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2040C02, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2033000, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x2045D12, ErrorCatagory.RetryExhaustion },
                    { (uint) 0x8000000, ErrorCatagory.RetryExhaustion }, // STATUS_IO_TIMEOUT retryit
                    { (uint) 0x14000000, ErrorCatagory.RetryExhaustion }, // STATUS_IO_RETRY ? retryit
                    { (uint) 0x28000000, ErrorCatagory.RetryExhaustion }, // STATUS_IO_RETRY_TIMEOUT  retryit
                    { (uint) 0x2052500, ErrorCatagory.Failover },
                    { (uint) 0x202040C, ErrorCatagory.Failover }
                };

        /// <summary>
        /// Keys are boxed bytes, matching the byte srbStatus read from each metric entry; an int
        /// key with the same value would never be found by that lookup.
        /// </summary>
        private static Hashtable srbStatusTable = new Hashtable
                {

                    { (byte) 2, ErrorCatagory.RetryExhaustion },
                    { (byte) 3, ErrorCatagory.RetryExhaustion },
                    { (byte) 5, ErrorCatagory.RetryExhaustion },
                    { (byte) 9, ErrorCatagory.RetryExhaustion },
                    { (byte) 11,  ErrorCatagory.RetryExhaustion },
                    { (byte) 14,  ErrorCatagory.RetryExhaustion },
                    { (byte) 15,  ErrorCatagory.RetryExhaustion },
                    { (byte) 16,  ErrorCatagory.RetryExhaustion },
                    { (byte) 7,   ErrorCatagory.Failover },
                    { (byte) 8,   ErrorCatagory.Failover },
                    { (byte) 10,  ErrorCatagory.Failover },
                    { (byte) 17,  ErrorCatagory.Failover },
                    { (byte) 19,  ErrorCatagory.Failover },
                    { (byte) 20,  ErrorCatagory.Failover },
                    { (byte) 32,  ErrorCatagory.Failover }
                };
        #endregion What should be part of shared library between DSM and MPIO
        #endregion Internal types

        #region Utility

        /// <summary>
        /// Builds the Description text from an action-specific sentence followed by the three hex
        /// status strings, each prefixed with 0x and joined by colons. For example, FailOver with
        /// statuses "1A", "0" and "7" ends in "Error: 0x1A:0x0:0x7".
        /// </summary>
        private string GetDescriptionFromAction(ERROR_ACTION action, string ntStatus, string scsiStatus, string srbStatus)
        {
            // Kept when the action matches no case, so an unknown action still gets a sentence,
            // but without the trailing colon.
            string description = "IO failed with an Error";

            switch (action)
            {
                case ERROR_ACTION.Unhandled:
                    description = "IO failed with an Error:";
                    break;
                case ERROR_ACTION.FailOver:
                    description = "IO error resulted in a new path selection. Error:";
                    break;
                case ERROR_ACTION.RetryIt:
                    description = "IO was retried on the same path. Error:";
                    break;
                case ERROR_ACTION.UnconditionalRetry:
                    description = "IO was retried without affecting the number of retries. Error:";
                    break;
                case ERROR_ACTION.DoNothing:
                    description = "IO failed with an Error:";
                    break;
                case ERROR_ACTION.DsmRetryForReservationMove:
                    description = "IO error rersulted in a failover to let reservation move";
                    break;
                default:
                    break;
            }

            // The statuses arrive unpadded from ToString("X"), so a zero status shows as 0x0.
            description = description + " 0x" + ntStatus + ":0x" + scsiStatus + ":0x" + srbStatus;
            return description;
        }

        #endregion Utility

        #region Overriders

        /// <summary>
        /// Runs once per pipeline input; the parameter is declared optional, but a serial is
        /// required here.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // Without a serial, a terminating error is raised before any WMI query runs.
                if (serialNumber == null)
                {
                    ThrowTerminatingError(
                        new ErrorRecord(
                            new Exception(
                                "Invalid SerialNumber"),
                                "Operation failed to complete",
                            ErrorCategory.InvalidArgument, this
                        )
                    );
                }

                GetAndUpdateSanpatherrors(serialNumber);
            }
            catch (Exception ex)
            {
                // Every failure is reported as a terminating OpenError whose message embeds the
                // original message and stack trace, including failures thrown by the helper.
                ThrowTerminatingError(
                    new ErrorRecord(
                        new Exception(
                            String.Format("An unexpected Error while performing get-sanpatherrors.\n Details: {0} \n Stack Trace : {1}", ex.Message, ex.StackTrace)),
                        "Operation failed to complete",
                        ErrorCategory.OpenError, this
                    )
                );

            }
        }
        #endregion Overriders

        /// <summary>
        /// Emits error entries for the first LUN returned by the query whose SerialNumber equals
        /// srNumber under a case-sensitive compare. Later LUNs are never read, because the loop
        /// breaks after emitting.
        /// </summary>
        private void GetAndUpdateSanpatherrors(string srNumber)
        {
            ManagementObjectCollection moc = null;
            bool found = false;

            uint numEntries = 0;
            uint ntStatus = 0;
            uint scsiStatus = 0;
            byte srbStatus = 0;
            ErrorCatagory errorType = ErrorCatagory.Other;

            // Queries by SerialNumber; a null result returns with no output and no error.
            moc = GetWmiObjects("wmi", "ONTAPDSM_LUNINFO", "SerialNumber", srNumber);

            if (moc == null)
            {
                return;
            }
            try
            {
                foreach (ManagementObject obj in moc)
                {
                    // Rechecks each returned object's serial instead of relying on the query
                    // filter; once found is true it stays true, but the break below ends the loop
                    // at that point.
                    if (srNumber != null && string.Compare(srNumber, Utility.GetPropertyValue<string>(obj, "SerialNumber")) == 0)
                    {
                        found = true;
                    }

                    if (found == false)
                    {
                        continue;
                    }


                    // One collection per LUN, holding only the entries that carried an NT status.
                    Collection<PathErrorAttributes> paths = new Collection<PathErrorAttributes>();

                    ManagementBaseObject[] moObjects = Utility.GetPropertyValue<ManagementBaseObject[]>(obj, "Paths");

                    foreach (ManagementBaseObject path in moObjects)
                    {
                        // PathId is shown as eight uppercase hex digits, so 0x1000100 is written
                        // as 01000100.
                        WriteVerbose(
                            "Obtaining Paths errors for " +
                            Utility.GetPropertyValue<uint>(path, "PathId").ToString("X8") +
                            " " +
                            serialNumber);


                        // The loop below reads this many entries from Metrics, so the array must
                        // hold at least NumberOfMetricEntries elements; otherwise indexing throws,
                        // and the outer catch turns that into a terminating error.
                        numEntries = Utility.GetPropertyValue<uint>(path, "NumberOfMetricEntries");

                        ManagementBaseObject[] metricEntries = Utility.GetPropertyValue<ManagementBaseObject[]>(path, "Metrics");
                        
                        WriteVerbose("NumOfMetricEntries: " + numEntries);
                        

                        for (int i = 0; i < numEntries; i++)
                        {
                            // These are direct unboxing casts, so the WMI values must be boxed
                            // exactly as uint, byte and uint; any other type throws
                            // InvalidCastException, which ends the command through the catch
                            // below.
                            ntStatus = (uint)metricEntries[i].Properties["NtStatus"].Value;
                            srbStatus = (byte)metricEntries[i].Properties["srbStatus"].Value;
                            scsiStatus = (uint)metricEntries[i].Properties["scsiStatus"].Value;
                            WriteVerbose("MetricData " + i + " NtStatus: " + ntStatus + " SCSIStatus: " + scsiStatus + " srbStatus: " + srbStatus);

                            // Entries whose NT status is 0 are skipped entirely, so only failed
                            // I/Os are reported.
                            if (ntStatus > 0)
                            {
                                // The order of precedence is SCSI status, then SRB status, then NT
                                // status, and a nonzero status missing from its table yields Other
                                // without checking the later tables. For example, scsiStatus 0
                                // with srbStatus 7 gives Failover from the SRB table, while
                                // scsiStatus 0x123 with the same srbStatus gives Other.
                                if (SCSIStautusTable.ContainsKey(scsiStatus))
                                {
                                    errorType = (ErrorCatagory)SCSIStautusTable[scsiStatus];
                                    WriteVerbose("scsiError present in the table. catagory :" + errorType);
                                }
                                else if (scsiStatus > 0)
                                {
                                    errorType = ErrorCatagory.Other;
                                }
                                else if (srbStatusTable.ContainsKey(srbStatus))
                                {
                                    errorType = (ErrorCatagory)srbStatusTable[srbStatus];
                                    WriteVerbose("srbStatus present in the table. catagory :" + errorType);
                                }
                                else if (srbStatus > 0)
                                {
                                    errorType = ErrorCatagory.Other;
                                }
                                else if (NtStatusTable.ContainsKey(ntStatus))
                                {
                                    errorType = (ErrorCatagory)NtStatusTable[ntStatus];
                                    WriteVerbose("ntStatus present in the table. catagory :" + errorType);
                                }
                                else
                                {
                                    errorType = ErrorCatagory.Other;
                                }

                                // Status fields are stored as unpadded uppercase hex without a 0x
                                // prefix; for example, srbStatus 10 becomes "A".
                                PathErrorAttributes pathError = new PathErrorAttributes();
                                pathError.serialNumber = srNumber;
                                pathError.pathId = Utility.GetPropertyValue<uint>(path, "PathId").ToString("X8");
                                pathError.NtStatus = ntStatus.ToString("X");
                                pathError.SrbStatus = srbStatus.ToString("X");
                                WriteVerbose("SrbStatus: " + pathError.SrbStatus);
                                pathError.ScsiStatus = scsiStatus.ToString("X");
                                WriteVerbose("ScsiStatus: " + pathError.ScsiStatus);
                                // Raw timestamp of the entry, added to the estimated boot time as
                                // 100-nanosecond ticks.
                                pathError.ticks = Utility.GetPropertyValue<ulong>(metricEntries[i], "timestamp");
                                WriteVerbose("ticks: " + pathError.ticks);

                                using PerformanceCounter upTime = new PerformanceCounter("System", "System Up Time");
                                // The first NextValue call primes the counter and its result is
                                // discarded; the second reading gives the uptime in seconds.
                                upTime.NextValue();
                                System.TimeSpan uTicks = TimeSpan.FromSeconds(upTime.NextValue());
                                // Boot time is estimated as the current time minus the uptime, so
                                // the estimate can shift slightly from one entry to the next.
                                DateTime boottime = DateTime.Now.Subtract(uTicks);
                                WriteVerbose("boot time: " + boottime.ToString());
                                
                                // For example, with an uptime of 3600 s and ticks of 600,000,000
                                // (60 s), TimeStamp falls 60 seconds after the estimated boot,
                                // which is 59 minutes before now.
                                pathError.TimeStamp = boottime.AddTicks((long)pathError.ticks);
                                WriteVerbose("Timestamp: " + pathError.TimeStamp.ToString());
                                pathError.action = Utility.GetPropertyValue<byte>(metricEntries[i], "action");
                                WriteVerbose("Action: " + pathError.action.ToString());
                                // The raw action byte is cast to ERROR_ACTION, so a value above 5
                                // still produces the generic sentence.
                                pathError.Description = this.GetDescriptionFromAction((ERROR_ACTION)pathError.action, pathError.NtStatus, pathError.ScsiStatus, pathError.SrbStatus);
                                paths.Add(pathError);
                            }
                        }
                    }
                    // Passing true enumerates the collection, so each PathErrorAttributes goes
                    // down the pipeline on its own; an empty collection emits nothing ahead of the
                    // newline string.
                    WriteObject(paths, true);
                    WriteObject("\n");

                    // Only the first matching LUN is reported.
                    break;
                }

            }
            catch (Exception ex)
            {
                // Failures during enumeration, property reads or casts become a terminating
                // OpenError carrying the message and stack trace.
                ThrowTerminatingError(
                    new ErrorRecord(
                        new Exception(
                            String.Format("An unexpected Error while performing get-sanpatherrors.\n Details: {0} \n Stack Trace : {1}", ex.Message, ex.StackTrace)),
                        "Operation failed to complete",
                        ErrorCategory.OpenError, this
                    )
                );
            }
        }
    }
}
