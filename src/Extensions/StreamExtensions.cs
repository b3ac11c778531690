/*
 * Reads a stream from its current position until Read returns zero and returns every byte read. It
 * copies through a buffer of 16 KiB by default.
 */
using System.IO;

namespace VirtFsService.Extensions {
    
public static class StreamExtensions
{
    public static byte[] ReadEntireStream(this Stream input, int bufferSize = 16 * 1024)
    {
        var buffer = new byte[bufferSize];
        using (var ms = new MemoryStream())
        {
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }
    }
}
}
