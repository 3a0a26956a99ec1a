using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace ViewImageKing360
{
    /// <summary>
    /// Device information helpers.
    /// </summary>
    public static class DeviceInfoHelperBase
    {
        /// <summary>
        /// 获取设备ID: the MD5 of the machine name and the Windows MachineGuid, as 32 hex
        /// characters. A machine without a MachineGuid hashes its name alone. A static field
        /// initializer calls this, so it never throws; on failure it returns an empty string.
        /// </summary>
        /// <returns>Device code.</returns>
        public static string GetMNum()
        {
            try
            {
                string machineGuid = null;
                try
                {
                    // The 64-bit view finds the value from a 32-bit process as well.
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        machineGuid = key?.GetValue("MachineGuid")?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogHelpBase.LogException(ex, "error_log");
                }

                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + machineGuid));
                    return BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelpBase.LogException(ex, "error_log");
                return string.Empty;
            }
        }
    }
}
