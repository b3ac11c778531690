/*
 * Converts strings to UTF-16 little-endian bytes and byte arrays to hex text. Null and empty
 * strings count as zero bytes.
 */
using System.Text;

namespace VirtFsService.Extensions {
    
public static class StringExtensions
{
    public static uint GetByteCount(this string strInput)
    {
        if (string.IsNullOrEmpty(strInput))
        {
            return 0;
        }

        return (uint)Encoding.Unicode.GetByteCount(strInput);
    }

    public static byte[] GetBytes(this string strInput)
    {
        return string.IsNullOrEmpty(strInput) ? new byte[0] : Encoding.Unicode.GetBytes(strInput);
    }

    public static byte[] GetBytesFixed(this string strInput, int bufferSize)
    {
        // The result is zero-padded to bufferSize, and the string's UTF-16 bytes must fit or
        // Array.Copy throws. For example, "ab" with size 8 gives 61 00 62 00 00 00 00 00.
        var fixedBuffer = new byte[bufferSize];
        var strBuffer = strInput.GetBytes();
        System.Array.Copy(strBuffer, fixedBuffer, strBuffer.Length);

        return fixedBuffer;
    }

    public static string ToHex(this byte[] bytes, bool upperCase)
    {
        var result = new StringBuilder(bytes.Length * 2);

        for (var i = 0; i < bytes.Length; i++)
            result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

        return result.ToString();
    }
}
}
