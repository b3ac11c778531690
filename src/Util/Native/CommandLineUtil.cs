using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// An utility class to determine a process parameters.
    /// </summary>
    public class CommandLineUtil
    {
        #region Methods
        /// <summary>
        /// Parses with the shell's quoting rules and returns one block that holds both the pointer
        /// array and the strings, so a single LocalFree releases it all.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);
        /// <summary>
        /// Transform combined command line into array
        /// </summary>
        private static string[] SplitArgs(string unsplitArgumentLine)
        {
            int numberOfArgs;
            IntPtr ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);

            // CommandLineToArgvW returns NULL upon failure.
            if (ptrToSplitArgs == IntPtr.Zero)
                throw new ArgumentException("Unable to split argument.", new Win32Exception());

            // Make sure the memory ptrToSplitArgs to is freed, even upon failure.
            try
            {
                // The strings are copied into managed memory before the finally block frees the
                // native block.
                string[] splitArgs = new string[numberOfArgs];

                // Walk the array returned by CommandLineToArgvW, which contains #numberOfArgs pointers.
                for (int i = 0; i < numberOfArgs; i++)
                {
                    // Each entry is a pointer, so the offset steps by IntPtr.Size: 8 bytes in a
                    // 64-bit process, 4 in a 32-bit one.
                    splitArgs[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrToSplitArgs, i * IntPtr.Size));
                }

                return splitArgs;
            }
            finally
            {
                // Free memory obtained by CommandLineToArgvW.
                _ = LocalFree(ptrToSplitArgs);
            }
        }
        /// <summary>
        /// Converts combined command line into executable and arguments
        /// </summary>
        public static void GetCommandParts(string commandLine, out string executable, out string arguments)
        {
            arguments = string.Empty;
            string[] split = SplitArgs(commandLine);
            // With no parts there is no executable to return, so the caller gets an exception.
            if (split.Length == 0) throw new Win32Exception("No parts found in command line: " + commandLine);
            executable = split[0];
            // Splitting removed the quotes, so parts holding a space are quoted again. For
            // example, C:\Program Files\a.exe becomes "C:\Program Files\a.exe".
            if (executable.Contains(" ")) executable = "\"" + executable + "\"";
            for (int i = 1; i < split.Length; i++)
            {
                string part = split[i];
                if (part.Contains(" ")) part = "\"" + part + "\"";
                arguments += part + " ";
            }
            // Drops the separator after the last part, so [a.exe, -x, my file] gives the arguments
            // -x "my file".
            arguments = arguments.TrimEnd(' ');
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);
        #endregion
    }
}
