using System;
using System.Text;

namespace VirtFsService.Util
{
    /// <summary>
    /// String helpers for registry data and file system masks.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Decodes UTF-16 registry or CAP string data up to its first NUL, so a terminated
        /// "abc\0" gives "abc". Null or empty input gives an empty string; an odd last byte is
        /// ignored.
        /// </summary>
        public static string StringFromBytes(this byte[] bytes)
        {
            if (bytes == null || bytes.Length < 2)
            {
                return string.Empty;
            }

            var value = Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1);
            var nul = value.IndexOf('\0');
            return nul < 0 ? value : value.Substring(0, nul);
        }

        /// <summary>
        /// Strips trailing wildcard specs and backslashes from a path or mask, so "C:\Dir\*",
        /// "C:\Dir\*.*", "C:\Dir*" and "C:\Dir\" all give "C:\Dir". Null gives null.
        /// </summary>
        public static string CleanTrailingSpecAndSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var clean = path;
            while (true)
            {
                if (clean.EndsWith("*.*", StringComparison.Ordinal))
                {
                    clean = clean.Substring(0, clean.Length - 3);
                }
                else if (clean.EndsWith("*", StringComparison.Ordinal) || clean.EndsWith("\\", StringComparison.Ordinal))
                {
                    clean = clean.Substring(0, clean.Length - 1);
                }
                else
                {
                    return clean;
                }
            }
        }
    }
}
