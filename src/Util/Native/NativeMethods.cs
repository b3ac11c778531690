using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// kernel32 handle and path functions shared by the utility classes.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns the length copied without the terminator, the size needed including the
        /// terminator when cchBuffer is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

        /// <summary>
        /// The 8.3 form of an existing path, or null when the path does not exist or the call
        /// fails.
        /// </summary>
        public static string GetShortPathName(string path)
        {
            return CallPathFunction(GetShortPathNameW, path);
        }

        /// <summary>
        /// The long form of an existing path, or null when the path does not exist or the call
        /// fails.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            return CallPathFunction(GetLongPathNameW, path);
        }

        /// <summary>
        /// Calls once with a MAX_PATH buffer and again with the size asked for when that is too
        /// small.
        /// </summary>
        private static string CallPathFunction(Func<string, StringBuilder, uint, uint> function, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var buffer = new StringBuilder(260);
            var length = function(path, buffer, (uint)buffer.Capacity);
            if (length > buffer.Capacity)
            {
                buffer = new StringBuilder((int)length);
                length = function(path, buffer, (uint)buffer.Capacity);
            }

            if (length == 0 || length > buffer.Capacity)
            {
                return null;
            }

            return buffer.ToString();
        }
    }
}
