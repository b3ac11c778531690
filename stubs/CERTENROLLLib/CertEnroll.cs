// Stand-in for the CERTENROLLLib COM types (Windows certificate enrollment) that src/Crypto/
// CertMgr.cs names to make a self-signed server certificate. Nothing in the service reaches them
// (nothing calls the certificate setup, and the API is served over http), so these are only the
// types and members CertMgr.cs names, in the plainest form that compiles: no key or certificate
// is made, and the two calls that would hand one back throw.
using System;
using System.Collections.Generic;

namespace CERTENROLLLib
{
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NONE = 0,
    }

    public enum X509KeySpec
    {
        XCN_AT_SIGNATURE = 2,
    }

    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2,
    }

    public enum ObjectIdGroupId
    {
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,
    }

    public enum ObjectIdPublicKeyFlags
    {
        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,
    }

    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone = 0,
    }

    public enum X509CertificateEnrollmentContext
    {
        ContextMachine = 2,
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64 = 1,
    }

    public enum InstallResponseRestrictionFlags
    {
        AllowUntrustedCertificate = 2,
    }

    public enum PFXExportOptions
    {
        PFXExportChainWithRoot = 2,
    }

    public class CX500DistinguishedName
    {
        public void Encode(string name, X500NameFlags flags)
        {
        }
    }

    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        public void Create()
        {
        }
    }

    public class CObjectId
    {
        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algorithmFlags, string algorithmName)
        {
        }

        public void InitializeFromValue(string value)
        {
        }
    }

    public class CObjectIds : List<CObjectId>
    {
    }

    public class CX509Extension
    {
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds objectIds)
        {
        }
    }

    public class CX509CertificateRequestCertificate
    {
        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public List<CX509Extension> X509Extensions { get; } = new List<CX509Extension>();
        public CObjectId HashAlgorithm { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
        {
        }

        public void Encode()
        {
        }
    }

    public class CX509Enrollment
    {
        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate request)
        {
        }

        public string CreateRequest(EncodingType encoding)
        {
            throw new NotSupportedException("Certificate enrollment is not available here.");
        }

        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
        {
        }

        public string CreatePFX(string password, PFXExportOptions exportOptions, EncodingType encoding)
        {
            throw new NotSupportedException("Certificate enrollment is not available here.");
        }
    }
}
