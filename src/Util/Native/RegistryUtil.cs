using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Registry security helpers.
    /// </summary>
    public static class RegistryUtil
    {
        /// <summary>
        /// Frees memory the system allocated with LocalAlloc, such as a SID from
        /// ConvertStringSidToSid. Returns IntPtr.Zero on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// The key's access rules as a self-relative security descriptor holding only the DACL,
        /// the form RegSetKeySecurity takes with DACL_SECURITY_INFORMATION.
        /// </summary>
        public static byte[] GetRegKeyDaclBytes(RegistryKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            var security = key.GetAccessControl(AccessControlSections.Access);
            return security.GetSecurityDescriptorBinaryForm();
        }
    }
}
