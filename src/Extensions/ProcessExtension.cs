using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Extensions {
    
public static class ProcessExtension
{

    [DllImport("Kernel32.dll")]
    private static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] uint dwFlags,
       [Out] StringBuilder lpExeName, [In, Out] ref uint lpdwSize);

    /// <summary>
    /// Returns the path of the main module for the process.
    /// If the path cannot be queried, will return null.
    /// </summary>
    /// <param name="process"></param>
    /// <returns></returns>
    public static string GetMainModuleFileName(this Process process, int capacity = 1024)
    {
        var fileNameBuilder = new StringBuilder(capacity);
        // The size passed in counts characters. On success the API writes back the length it used.
        var bufferSize = (uint)fileNameBuilder.Capacity + 1;
        // Returns null when the query fails, for example when the buffer is too small for the
        // path.
        return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferSize) ? fileNameBuilder.ToString() : null;
    }
}
}
