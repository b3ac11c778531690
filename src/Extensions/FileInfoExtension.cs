/*
 * Reports whether a file has zero length. If the length can't be read, as for a missing file, it
 * returns false and hands back the caught exception.
 */
using System;
using System.IO;

namespace VirtFsService.Extensions {
    
public static class FileInfoExtension
{
    public static bool IsEmpty(this FileInfo f, out Exception exception)
    {
        exception = null;
        try
        {
            var info = new FileInfo(f.FullName);
            if (info.Length == 0)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        return false;
    }
}
}
