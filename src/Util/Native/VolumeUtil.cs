using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Volume names (\\?\Volume{GUID}\) of mount points.
    /// </summary>
    public static class VolumeUtil
    {
        private const int MaxVolumeNameLength = 50;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string volumeMountPoint,
            StringBuilder volumeName, uint bufferLength);

        /// <summary>
        /// The volume name of a mount point such as "C:\" (the trailing backslash is required).
        /// </summary>
        public static string GetVolumeName(string mountPoint)
        {
            var volumeName = new StringBuilder(MaxVolumeNameLength);
            if (!GetVolumeNameForVolumeMountPointW(mountPoint, volumeName, (uint)volumeName.Capacity))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return volumeName.ToString();
        }
    }
}
