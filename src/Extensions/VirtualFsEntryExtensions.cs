/*
 * Detects entries under the fonts folder by a case-insensitive path prefix and registers their
 * files with GDI.
 */
using System.Runtime.InteropServices;
using log4net;
using VirtFsService.Model;

namespace VirtFsService.Extensions {
public static class VirtualFsEntryExtensions
{
    [DllImport("gdi32.dll")]
    static extern int AddFontResource(string lpszFilename);

    public static bool IsFont(this VirtualFsEntry entry)
    {
        return entry.Path.StartsWith(@"c:\windows\fonts", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool AddFont(this VirtualFsEntry entry)
    {
        var result = AddFontResource(entry.Path);
        // AddFontResource returns the number of fonts added, so only exactly one counts as
        // success.
        return result == 1;
    }
}
}
