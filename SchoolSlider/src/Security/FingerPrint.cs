using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Security
{
    /// <summary>
    /// Identifies this computer and the course database for the licence.
    /// </summary>
    public class FingerPrint
    {
        private static string fingerPrint = string.Empty;

        /// <summary>
        /// A hash of the processor, BIOS and motherboard ids read through WMI. Computed on the
        /// first call and kept.
        /// </summary>
        public static string Value()
        {
            if (string.IsNullOrEmpty(fingerPrint))
            {
                string ids = identifier("Win32_Processor", "ProcessorId") + "|"
                    + identifier("Win32_BIOS", "SerialNumber") + "|"
                    + identifier("Win32_BaseBoard", "SerialNumber");
                using (SHA256 sha = SHA256.Create())
                {
                    fingerPrint = ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(ids)));
                }
            }
            return fingerPrint;
        }

        /// <summary>
        /// The hex SHA-256 hash of the file's bytes.
        /// </summary>
        public static string GetFileHash(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// "0A1b" gives { 0x0A, 0x1B }.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// The first non-empty value of the property among the instances of the WMI class.
        /// </summary>
        private static string identifier(string wmiClass, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    object value = mo[property];
                    if (value != null && value.ToString().Trim().Length > 0)
                    {
                        return value.ToString().Trim();
                    }
                }
            }
            return "";
        }
    }
}
