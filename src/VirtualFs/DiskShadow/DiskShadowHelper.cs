/*
 * Derives the cache-key prefix for a remote object: the MD5 digest of the string's UTF-8 bytes,
 * rendered by ToHex.
 */
using System.Security.Cryptography;
using System.Text;
using VirtFsService.Extensions;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public static class DiskShadowHelper
    {
        public static string CalculateHash(string remotePath)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(
                    Encoding.UTF8.GetBytes(remotePath)).ToHex(true);
            }
        }

    }
}
