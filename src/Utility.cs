/*
 * Provides helpers for the cmdlets: hex-to-text conversion, building a LUN instance name from a
 * PnP device ID, and reading WMI properties that fall back to default values.
 */
using System;
using System.Text;
using System.Management;
using System.Text.RegularExpressions;
using System.Globalization;

namespace galdalor
{
    /// <summary>
    /// Utility class defines Miscellaneous functions
    /// </summary>
    public static class Utility
    {
        public static string HexString2Ascii(string hexString)
        {
            
            StringBuilder sb = new StringBuilder();

            try
            {
                // Reads pairs of hex digits. For example, "4142" gives "AB", and an odd trailing
                // digit is ignored. A parse error stops the loop and keeps what was built so far,
                // so "41zz" gives "A".
                for (int i = 0; i <= hexString.Length - 2; i += 2)
                {
                    sb.Append(Convert.ToString(Convert.ToChar(Int32.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber))));
                }
            }
            catch
            {
                
            }
            
            return sb.ToString();
        }

        public static string GetInstanceNamefromDevice(string PnPDevice)
        {
            Match m = Regex.Match(PnPDevice, @"MPIO\\DISK&VEN_GALDALOR&PROD_LUN(?<3>.*)&REV(?<1>.*)\\(?<2>.+)$", RegexOptions.IgnoreCase);
            string instanceName = @"MPIO\\Disk&Ven_GALDALOR&Prod_LUN" + m.Groups[3].ToString() + @"&Rev" + m.Groups[1].ToString() + @"\\" + m.Groups[2].ToString().ToLower() + "_0";
            return instanceName;
        }

        public static T GetPropertyValue<T>(ManagementObject ManagementObject, string Property)
        {
            try
            {
                return (T)ManagementObject.Properties[Property].Value;
            }
            catch
            {
                // A missing property, a null value cast to a value type, or a type mismatch all
                // give default(T): null for strings and arrays, 0 for uint.
                return default(T);
            }

        }
        public static T GetPropertyValue<T>(ManagementBaseObject ManagementBaseObject, string Property)
        {
            try
            {
                return (T)ManagementBaseObject.Properties[Property].Value;
            }
            catch
            {
                return default(T);
            }

        }
    }
}
