/*
 * Copies a double-null-terminated string list from unmanaged memory into a managed string that
 * keeps the same separators. A zero pointer gives an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Extensions {
    
public static class IntPtrExtension
{
    public static string ToDoubleNull(this IntPtr inputPtr)
    {
        if (inputPtr == IntPtr.Zero)
        {
            return string.Empty;
        }

        var output = new StringBuilder();

        string currEntry;
        var currOffset = inputPtr.ToInt64();
        do
        {
            currEntry = Marshal.PtrToStringAuto(new IntPtr(currOffset));
            if (string.IsNullOrEmpty(currEntry))
            {
                break;
            }

            output.Append($"{currEntry}\0");
            // Skips the entry and its two-byte terminator, so after "ab" the next entry starts 6
            // bytes later. An empty read marks the end of the list.
            currOffset += Encoding.Unicode.GetByteCount(currEntry) + 2;
        } while (!string.IsNullOrEmpty(currEntry));

        output.Append($"\0");

        return output.ToString();	
    }
}
}
