using System;
using Microsoft.Win32;

namespace VirtFsService.Util
{
    /// <summary>
    /// Names the operating system for the log header. The product name comes from the Windows
    /// CurrentVersion key; where that key is absent the runtime's own description is used.
    /// </summary>
    public static class OsInfo
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// For example "Windows Server 2019 Datacenter".
        /// </summary>
        public static string Name
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
                {
                    var productName = key?.GetValue("ProductName") as string;
                    return string.IsNullOrEmpty(productName) ? Environment.OSVersion.VersionString : productName;
                }
            }
        }

        /// <summary>
        /// The version number of the running system, for example "10.0.17763.0".
        /// </summary>
        public static string Version
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }
    }
}
