using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// A virtual registry key and its values. PathKey is the key's kernel path
    /// (\REGISTRY\MACHINE\..., \REGISTRY\USER\...), the form the registry module works in.
    /// </summary>
    public class VirtualRegKey
    {
        private const string MachinePrefix = @"\REGISTRY\MACHINE";
        private const string UserPrefix = @"\REGISTRY\USER";

        public string PathKey { get; set; }

        /// <summary>
        /// True when the key exists only virtually, so an export must create it.
        /// </summary>
        public bool PureVirtual { get; set; }

        public int CapIndex { get; set; }

        public List<int> AllowedSessions { get; set; } = new List<int>();

        public Dictionary<string, VirtualRegValue> Values { get; set; } =
            new Dictionary<string, VirtualRegValue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The key's path as a user writes it: HKEY_LOCAL_MACHINE\... or HKEY_USERS\....
        /// </summary>
        public string GetUserRegPath()
        {
            if (PathKey.StartsWith(MachinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return "HKEY_LOCAL_MACHINE" + PathKey.Substring(MachinePrefix.Length);
            }
            if (PathKey.StartsWith(UserPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return "HKEY_USERS" + PathKey.Substring(UserPrefix.Length);
            }
            return PathKey;
        }

        /// <summary>
        /// Opens the real key behind this path, or null when it does not exist.
        /// </summary>
        public RegistryKey GetRegistryKey()
        {
            var userPath = GetUserRegPath();
            var separator = userPath.IndexOf('\\');
            var hive = separator < 0 ? userPath : userPath.Substring(0, separator);
            var subKey = separator < 0 ? string.Empty : userPath.Substring(separator + 1);
            var baseKey = hive.Equals("HKEY_USERS", StringComparison.OrdinalIgnoreCase)
                ? RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default)
                : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            return baseKey.OpenSubKey(subKey);
        }
    }
}
