/*
 * Holds one disk's attributes as a plain record of public, mutable fields with no behavior, so
 * callers set each field directly and unset ones keep their defaults: null for strings, zero for
 * numbers.
 */
using System;
using System.Management;
using System.Management.Automation;

namespace galdalor
{
    class DiskAttributes
    {
        public string DiskId;
        public UInt16 LUN;
        public string MPIODisk;
        public string State;
        public string SerialNumber;
        /// <summary>
        /// Size is stored as text, so comparing or sorting it numerically needs parsing first.
        /// </summary>
        public string Size;
        public string DsmName;
        public string LBPolicy;
        public UInt32 PathCount;
        public string LunMode;
        public string Storage;
        public string LunPath;
        public string PnPDeviceID;
        public uint Signature;
        public string Reserved;
        public string ReservationKey;
        public string LUNType;
        public string OntapVersion;
        public string DriveLetters;
    }
}
