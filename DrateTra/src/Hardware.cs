/*
 * The machine's hardware sign that a sync sends beside the machine code: a hash of the board's
 * serial and the processor's id as WMI reports them, or null where WMI gives neither.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DrateTra
{
    internal static class Hardware
    {
        private static string mark;
        private static bool read;

        public static string Mark()
        {
            if (read) return mark;
            read = true;
            string text = Value("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") + "|" + Value("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            if (text == "|") return null;
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes("dau|" + text));
            return mark = BitConverter.ToString(hash, 0, 16).Replace("-", "");
        }

        private static string Value(string query, string name)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection found = s.Get())
                    foreach (ManagementObject o in found)
                        using (o)
                        {
                            string value = (o[name] as string ?? "").Trim();
                            if (value.Length > 0) return value;
                        }
            }
            catch (Exception) { }
            return "";
        }
    }
}
