/*
 * Declares plain data holders whose public fields are filled by the cmdlets and written to the
 * pipeline, where PowerShell shows those fields as properties of each output object.
 */
using System;
using System.Management;
using System.Management.Automation;
using Microsoft.Win32;

namespace galdalor
{
    #region Get Ontap statistics internal types
    internal class OntapdsmAttributes
    {
        public UInt32 PathVerifyEnabled;
        public UInt32 PathVerificationPeriod;
        public UInt32 RetryCount;
        public UInt32 RetryInterval;
        public UInt32 PDORemovePeriod;
        public string DefaultLoadBalancePolicy;
        public string SupportedLoadBalancePolicies;
        public UInt32 InquiryRetryCount;
        public UInt32 InquiryTimeout;
        public UInt32 ReservationTimeout;
        public UInt32 ReservationRetryCount;
        public UInt32 ReservationRetryInterval;
        public string PersistentReservationKey;
        public UInt32 PathVerificationRetryCount;
        public UInt32 PathVerificationTimeout;
        public UInt32 EventLogLevel;
        public UInt32 iSCSILeastPreferred;
        public UInt32 DriverMajorVersion;
        public UInt32 DriverMinorVersion;
        public UInt32 ProductBuild;
        public UInt32 QfeNumber;
    }

    #endregion Get Ontap statistics internal types

    #region Get Ontap Paths internal types
    internal class PathAttributes
    {
        public String DiskId;
        public String PathId;
        public String DsmId;
        public String OperationalState;
        public String AdminState;
        public String Protocol;
        public bool Preferred;
        public UInt32 Weight;
        public String TargetAdapter;
        public String TargetGroupId;
        public String TargetPortId;
    }
    #endregion Get Ontap Paths internal types

    #region Get Ontap statistics internal types
    /// <summary>
    /// One row of Get-sanstats output per path; the Min, Max and Avg fields are filled only by
    /// GetandUpdatePathStatsInfo.
    /// </summary>
    internal class PathStatsAttributes
    {
      
        /// <summary>
        /// A DiskN label derived from the drive's DeviceID, or the caller's label, such as Unknown,
        /// when no drive object exists.
        /// </summary>
        public String DiskId;
        public String PathId;
        public UInt32 NumberReads;
        public UInt32 MinBytesRead;
        public UInt32 MaxBytesRead;
        /// <summary>
        /// TotalBytesRead divided by NumberReads and truncated, or 0 when there were no reads;
        /// AvgBytesWritten follows the same rule.
        /// </summary>
        public UInt32 AvgBytesRead;
        public UInt32 TotalBytesRead;
        public UInt32 NumberWrites;
        public UInt32 MinBytesWritten;
        public UInt32 MaxBytesWritten;
        public UInt32 AvgBytesWritten;
        public UInt32 TotalBytesWritten;
        public UInt32 NumberIoErrors;
        public UInt32 OutstandingRequests;
        public UInt32 NumberFailOvers;
    }

    /// <summary>
    /// One row of Get-sanpatherrors output per metric entry with a nonzero NT status.
    /// </summary>
    internal class PathErrorAttributes
    {
        public String serialNumber;
        public String pathId;
        /// <summary>
        /// The three status fields hold unpadded uppercase hex without 0x, while pathId holds eight
        /// zero-padded digits.
        /// </summary>
        public String SrbStatus;          
        public String NtStatus;           
        public String ScsiStatus;         
        /// <summary>
        /// Raw entry timestamp; TimeStamp is the estimated boot time plus this many 100-nanosecond
        /// ticks.
        /// </summary>
        public ulong ticks;         
        public DateTime TimeStamp; 
        public String Description;
        /// <summary>
        /// Raw action byte, read as ERROR_ACTION when Description is built.
        /// </summary>
        public byte action;

    }
    #endregion Get Ontap statistics internal types
}
