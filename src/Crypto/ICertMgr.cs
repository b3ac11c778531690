using System.Security;

namespace VirtFsService.Crypto
{
    public interface ICertMgr
    {
        void SetupSsl();
        /// <summary>
        /// The password stays a SecureString so the certificate secret is never held as a plain
        /// string.
        /// </summary>
        void SetupSslFromBinaryData(byte[] certBytes, SecureString certImportPassword);
    }
}
