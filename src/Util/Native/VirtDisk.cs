using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Detaching virtual disks (VHD/VHDX) and removing the folders they were mounted on.
    /// </summary>
    public static class VirtDisk
    {
        private const int VirtualStorageTypeDeviceUnknown = 0;
        private const int VirtualDiskAccessDetach = 0x00040000;
        private const int OpenVirtualDiskFlagNone = 0;
        private const int DetachVirtualDiskFlagNone = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualStorageType
        {
            public int DeviceId;
            public Guid VendorId;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteVolumeMountPointW(string volumeMountPoint);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path,
            int virtualDiskAccessMask, int flags, IntPtr parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        private static extern int DetachVirtualDisk(IntPtr virtualDiskHandle, int flags, int providerSpecificFlags);

        public static void DeleteMountPoint(string mountDirectory)
        {
            // The mount point must end with exactly one backslash. For example, "D:\mnt\\" and
            // "D:\mnt" both become "D:\mnt\".
            if (!DeleteVolumeMountPointW(mountDirectory.TrimEnd('\\') + "\\"))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public static void Unmount(string vhdPath)
        {
            // An unknown device type lets virtdisk take the format, VHD or VHDX, from the file
            // itself.
            var storageType = new VirtualStorageType { DeviceId = VirtualStorageTypeDeviceUnknown };
            IntPtr handle;
            // Virtdisk functions return the Win32 error code rather than setting the last error,
            // so the result goes straight into Win32Exception.
            var result = OpenVirtualDisk(ref storageType, vhdPath, VirtualDiskAccessDetach, OpenVirtualDiskFlagNone,
                IntPtr.Zero, out handle);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            try
            {
                result = DetachVirtualDisk(handle, DetachVirtualDiskFlagNone, 0);
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }
            }
            finally
            {
                // The disk handle is closed even when detaching fails.
                NativeMethods.CloseHandle(handle);
            }
        }
    }
}
