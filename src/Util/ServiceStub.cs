using VirtFsService.Util.Native;

namespace VirtFsService.Util
{
    /// <summary>
    /// Helpers for handing the service executable's path to the installer.
    /// </summary>
    public static class ServiceStub
    {
        /// <summary>
        /// The 8.3 short form of path, so the path holds no spaces when passed on a command line.
        /// The path is returned unchanged when the volume has no short form for it.
        /// </summary>
        public static string GetShortName(string path)
        {
            var shortPath = NativeMethods.GetShortPathName(path);
            return string.IsNullOrEmpty(shortPath) ? path : shortPath;
        }
    }
}
