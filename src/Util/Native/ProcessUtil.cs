using System;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace VirtFsService.Util.Native
{
    public static class ProcessUtil
    {
        /// <summary>
        /// Starts processes in a user's session with that user's token, and reads the tokens of
        /// running processes.
        /// </summary>
        public static class ProcessAsUser
        {
            private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            private const uint ProcessQueryInformation = 0x0400;
            private const uint TokenDuplicate = 0x0002;
            private const uint TokenQuery = 0x0008;
            /// <summary>
            /// Asks for every access right the caller is allowed on the copied token.
            /// </summary>
            private const uint MaximumAllowed = 0x02000000;
            /// <summary>
            /// DuplicateTokenEx takes an impersonation level even when it builds a primary token.
            /// </summary>
            private const int SecurityImpersonation = 2;
            private const int TokenPrimary = 1;
            private const uint CreateUnicodeEnvironment = 0x00000400;
            private const uint CreateNoWindow = 0x08000000;
            private const short SwShow = 5;
            private const short SwHide = 0;
            private const int StartfUseShowWindow = 0x00000001;

            /// <summary>
            /// Unicode marshalling makes the string fields wide-character pointers, as
            /// CreateProcessAsUserW expects.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct StartupInfo
            {
                /// <summary>
                /// Must hold the structure's size; Launch sets it from Marshal.SizeOf.
                /// </summary>
                public int cb;
                public string lpReserved;
                public string lpDesktop;
                public string lpTitle;
                public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct ProcessInformation
            {
                public IntPtr hProcess, hThread;
                public int dwProcessId, dwThreadId;
            }

            [DllImport("wtsapi32.dll", SetLastError = true)]
            private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr attributes,
                int impersonationLevel, int tokenType, out IntPtr newToken);

            [DllImport("userenv.dll", SetLastError = true)]
            private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

            [DllImport("userenv.dll", SetLastError = true)]
            private static extern bool DestroyEnvironmentBlock(IntPtr environment);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CreateProcessAsUserW(IntPtr token, string applicationName, string commandLine,
                IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
                IntPtr environment, string currentDirectory, ref StartupInfo startupInfo,
                out ProcessInformation processInformation);

            /// <summary>
            /// Runs the command line as the user logged on to the session, on that user's desktop.
            /// </summary>
            public static bool Launch(string commandLine, int sessionId, bool visible)
            {
                IntPtr userToken;
                // WTSQueryUserToken works only for a caller running as LocalSystem. It fails for a
                // session with no logged-on user.
                if (!WTSQueryUserToken((uint)sessionId, out userToken))
                {
                    Logger.Error($"No user token for session: {sessionId}. Error: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                var environment = IntPtr.Zero;
                try
                {
                    CreateEnvironmentBlock(out environment, userToken, false);
                    var startupInfo = new StartupInfo
                    {
                        cb = Marshal.SizeOf(typeof(StartupInfo)),
                        lpDesktop = "winsta0\\default",
                        dwFlags = StartfUseShowWindow,
                        wShowWindow = visible ? SwShow : SwHide
                    };
                    ProcessInformation processInformation;
                    // CreateEnvironmentBlock builds a Unicode block, so CreateUnicodeEnvironment
                    // must be set whenever that block is passed. CreateNoWindow keeps a hidden
                    // console program from opening a console.
                    var flags = CreateUnicodeEnvironment | (visible ? 0 : CreateNoWindow);
                    // With no application name, the program is the first token of the command
                    // line, so a path with spaces must be quoted.
                    if (!CreateProcessAsUserW(userToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                        environment, null, ref startupInfo, out processInformation))
                    {
                        Logger.Error($"Failed to launch: {commandLine}. Error: {Marshal.GetLastWin32Error()}");
                        return false;
                    }
                    // Both handles are closed at once; the process keeps running, and the caller
                    // gets neither its id nor its exit code.
                    NativeMethods.CloseHandle(processInformation.hThread);
                    NativeMethods.CloseHandle(processInformation.hProcess);
                    return true;
                }
                finally
                {
                    // The environment block is destroyed only when one was created.
                    if (environment != IntPtr.Zero)
                    {
                        DestroyEnvironmentBlock(environment);
                    }
                    // The user token is closed on every path after a successful query, including a
                    // failed launch.
                    NativeMethods.CloseHandle(userToken);
                }
            }

            /// <summary>
            /// A primary token copied from the process's token, or IntPtr.Zero when the process
            /// can't be opened. The caller closes it.
            /// </summary>
            public static IntPtr GetPrimaryToken(int processId)
            {
                // Query-information access is what OpenProcessToken needs on the process handle.
                var process = OpenProcess(ProcessQueryInformation, false, processId);
                if (process == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                try
                {
                    IntPtr token;
                    // Duplicate access is required by DuplicateTokenEx; query access lets it read
                    // the token.
                    if (!OpenProcessToken(process, TokenDuplicate | TokenQuery, out token))
                    {
                        return IntPtr.Zero;
                    }
                    try
                    {
                        IntPtr primaryToken;
                        // CreateProcessAsUser needs a primary token. The copy outlives the source
                        // token, which is closed below, and it belongs to the caller.
                        return DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation,
                            TokenPrimary, out primaryToken) ? primaryToken : IntPtr.Zero;
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(token);
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(process);
                }
            }
        }
    }
}
