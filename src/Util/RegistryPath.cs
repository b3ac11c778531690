using System;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace VirtFsService.Util
{
    /// <summary>
    /// Converts registry paths as users write them (HKLM\..., HKEY_CURRENT_USER\...) into the
    /// kernel form the native registry filter works with (\REGISTRY\MACHINE\...,
    /// \REGISTRY\USER\&lt;sid&gt;\...).
    /// </summary>
    public static class RegistryPath
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string KernelMachine = @"\REGISTRY\MACHINE";
        private const string KernelUser = @"\REGISTRY\USER";
        private const string KernelSystem = KernelMachine + @"\SYSTEM";
        private const string CurrentControlSet = "CurrentControlSet";
        private const string DefaultControlSet = "ControlSet001";

        /// <summary>
        /// Maps a user registry path to its kernel path. HKCU paths go under the given user SID
        /// ("*" stands for every user), HKCR goes to the machine's SOFTWARE\Classes, HKCC to the
        /// current hardware profile, and a CurrentControlSet segment under SYSTEM is replaced by
        /// controlSetName. For example, with sid "*" and "ControlSet001",
        /// "HKLM\SYSTEM\CurrentControlSet\Services\x" gives
        /// "\REGISTRY\MACHINE\SYSTEM\ControlSet001\Services\x" and "HKCU\Software\x" gives
        /// "\REGISTRY\USER\*\Software\x". A path already in kernel form only has its control set
        /// replaced. Trailing backslashes are dropped.
        /// </summary>
        public static string GetKernelRegPath(string userRegPath, string userSid, string controlSetName)
        {
            if (string.IsNullOrEmpty(userRegPath))
            {
                return userRegPath;
            }

            var path = userRegPath.Trim().TrimEnd('\\');
            var separator = path.IndexOf('\\');
            var root = separator < 0 ? path : path.Substring(0, separator);
            var rest = separator < 0 ? string.Empty : path.Substring(separator);

            string kernelRoot;
            switch (root.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    kernelRoot = KernelMachine;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    kernelRoot = KernelUser + "\\" + userSid;
                    break;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    kernelRoot = KernelMachine + @"\SOFTWARE\Classes";
                    break;
                case "HKU":
                case "HKEY_USERS":
                    kernelRoot = KernelUser;
                    break;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    kernelRoot = KernelSystem + @"\" + CurrentControlSet + @"\Hardware Profiles\Current";
                    break;
                case "":
                    // A leading backslash: the path is already in kernel form.
                    if (path.StartsWith(KernelMachine + "\\", StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith(KernelUser + "\\", StringComparison.OrdinalIgnoreCase) ||
                        path.Equals(KernelMachine, StringComparison.OrdinalIgnoreCase) ||
                        path.Equals(KernelUser, StringComparison.OrdinalIgnoreCase))
                    {
                        kernelRoot = string.Empty;
                        break;
                    }

                    throw new ArgumentException("Unknown registry root in path: " + userRegPath + ".");
                default:
                    throw new ArgumentException("Unknown registry root in path: " + userRegPath + ".");
            }

            var kernelPath = kernelRoot + rest;
            return ReplaceControlSet(kernelPath, controlSetName);
        }

        /// <summary>
        /// The name of the control set the machine booted with, read from HKLM\SYSTEM\Select
        /// "Current", for example "ControlSet001". ControlSet001 is assumed when the value is
        /// absent.
        /// </summary>
        public static string GetCurrentControlSetName()
        {
            using (var select = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Select"))
            {
                var current = select?.GetValue("Current");
                if (current is int)
                {
                    return "ControlSet" + ((int)current).ToString("000");
                }
            }

            Logger.Debug("No current control set recorded. Using " + DefaultControlSet + ".");
            return DefaultControlSet;
        }

        /// <summary>
        /// Joins two registry or file path parts with exactly one backslash between them, so
        /// "a\" and "\b" give "a\b". An empty part gives the other part.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
            {
                return path2;
            }

            if (string.IsNullOrEmpty(path2))
            {
                return path1;
            }

            return path1.TrimEnd('\\') + "\\" + path2.TrimStart('\\');
        }

        /// <summary>
        /// Replaces the CurrentControlSet segment right under \REGISTRY\MACHINE\SYSTEM.
        /// </summary>
        private static string ReplaceControlSet(string kernelPath, string controlSetName)
        {
            var prefix = KernelSystem + "\\" + CurrentControlSet;
            if (string.IsNullOrEmpty(controlSetName) ||
                !kernelPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return kernelPath;
            }

            var rest = kernelPath.Substring(prefix.Length);
            if (rest.Length > 0 && rest[0] != '\\')
            {
                // A longer segment name such as CurrentControlSetX is left alone.
                return kernelPath;
            }

            return KernelSystem + "\\" + controlSetName + rest;
        }
    }
}
