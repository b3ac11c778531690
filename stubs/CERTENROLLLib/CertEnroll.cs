// Stand-in for the CERTENROLLLib COM types (Windows certificate enrollment) that src/Crypto/
// CertMgr.cs uses to make a self-signed server certificate. COM is absent here, so the classes
// are plain: the request builds and signs a real X.509 v3 certificate itself (DER, see Der.cs)
// with an RSA key from System.Security.Cryptography, InstallResponse puts it with its key in the
// local machine's personal store, and CreatePFX exports it. ProviderName, KeySpec, MachineContext,
// ExportPolicy and the friendly name are recorded only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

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

    [Flags]
    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2,
    }

    public enum ObjectIdGroupId
    {
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,
    }

    [Flags]
    public enum ObjectIdPublicKeyFlags
    {
        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,
    }

    [Flags]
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

    [Flags]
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
        public string Name { get; private set; }

        internal byte[] RawData { get; private set; }

        /// <summary>
        /// Takes a name such as "CN=host.example.com, O=Org".
        /// </summary>
        public void Encode(string name, X500NameFlags flags)
        {
            RawData = new X500DistinguishedName(name).RawData;
            Name = name;
        }
    }

    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }

        public bool MachineContext { get; set; }

        public int Length { get; set; }

        public X509KeySpec KeySpec { get; set; }

        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        internal RSACryptoServiceProvider Key { get; private set; }

        /// <summary>
        /// Makes an RSA key pair of Length bits (2048 when unset). The key is not persisted.
        /// </summary>
        public void Create()
        {
            var key = new RSACryptoServiceProvider(Length > 0 ? Length : 2048);
            key.PersistKeyInCsp = false;
            Key = key;
        }
    }

    public class CObjectId
    {
        private static readonly Dictionary<string, string> HashOids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SHA1", "1.3.14.3.2.26" },
            { "SHA256", "2.16.840.1.101.3.4.2.1" },
            { "SHA384", "2.16.840.1.101.3.4.2.2" },
            { "SHA512", "2.16.840.1.101.3.4.2.3" },
        };

        public string Value { get; private set; }

        /// <summary>
        /// The algorithm name given to InitializeFromAlgorithmName, e.g. "SHA512"; null otherwise.
        /// </summary>
        public string Name { get; private set; }

        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algorithmFlags, string algorithmName)
        {
            string oid;
            if (algorithmName == null || !HashOids.TryGetValue(algorithmName, out oid))
            {
                throw new NotSupportedException("Unsupported hash algorithm: " + algorithmName);
            }

            Name = algorithmName.ToUpperInvariant();
            Value = oid;
        }

        public void InitializeFromValue(string value)
        {
            Der.Oid(value);
            Value = value;
            Name = null;
        }
    }

    public class CObjectIds : IEnumerable<CObjectId>
    {
        private readonly List<CObjectId> _items = new List<CObjectId>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(CObjectId item)
        {
            _items.Add(item);
        }

        public IEnumerator<CObjectId> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CX509Extension
    {
        internal string Oid { get; set; }

        /// <summary>
        /// DER of the extension value (the content of extnValue).
        /// </summary>
        internal byte[] RawValue { get; set; }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds objectIds)
        {
            Oid = "2.5.29.37";
            RawValue = Der.Sequence(objectIds.Select(o => Der.Oid(o.Value)).ToArray());
        }
    }

    public class CX509Extensions : IEnumerable<CX509Extension>
    {
        private readonly List<CX509Extension> _items = new List<CX509Extension>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(CX509Extension item)
        {
            _items.Add(item);
        }

        public IEnumerator<CX509Extension> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A self-signed certificate request: Encode builds and signs the certificate.
    /// </summary>
    public class CX509CertificateRequestCertificate
    {
        private static readonly Dictionary<string, string> RsaSignatureOids = new Dictionary<string, string>
        {
            { "SHA1", "1.2.840.113549.1.1.5" },
            { "SHA256", "1.2.840.113549.1.1.11" },
            { "SHA384", "1.2.840.113549.1.1.12" },
            { "SHA512", "1.2.840.113549.1.1.13" },
        };

        public CX500DistinguishedName Subject { get; set; }

        public CX500DistinguishedName Issuer { get; set; }

        public DateTime NotBefore { get; set; }

        public DateTime NotAfter { get; set; }

        public CX509Extensions X509Extensions { get; } = new CX509Extensions();

        /// <summary>
        /// The signature hash; SHA256 when unset.
        /// </summary>
        public CObjectId HashAlgorithm { get; set; }

        internal CX509PrivateKey PrivateKey { get; private set; }

        /// <summary>
        /// The signed certificate (DER), set by Encode.
        /// </summary>
        internal byte[] RawData { get; private set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
        {
            if (privateKey == null || privateKey.Key == null)
            {
                throw new InvalidOperationException("The private key has not been created.");
            }

            PrivateKey = privateKey;
        }

        public void Encode()
        {
            if (PrivateKey == null || Subject == null || Subject.RawData == null)
            {
                throw new InvalidOperationException("The request needs a private key and an encoded subject.");
            }

            string hashName = HashAlgorithm?.Name ?? "SHA256";
            string signatureOid;
            if (!RsaSignatureOids.TryGetValue(hashName, out signatureOid))
            {
                throw new NotSupportedException("Unsupported signature hash: " + hashName);
            }

            byte[] algorithm = Der.Sequence(Der.Oid(signatureOid), Der.Null());
            RSAParameters publicKey = PrivateKey.Key.ExportParameters(false);
            byte[] publicKeyInfo = Der.Sequence(
                Der.Sequence(Der.Oid("1.2.840.113549.1.1.1"), Der.Null()),
                Der.BitString(Der.Sequence(Der.Integer(publicKey.Modulus), Der.Integer(publicKey.Exponent))));

            var serial = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(serial);
            }

            serial[0] = (byte) ((serial[0] & 0x7F) | 0x01);

            DateTime notBefore = NotBefore == default(DateTime) ? DateTime.Now : NotBefore;
            DateTime notAfter = NotAfter == default(DateTime) ? notBefore.AddYears(1) : NotAfter;

            var tbs = new List<byte[]>
            {
                Der.Explicit(0, Der.Integer(new byte[] { 2 })),
                Der.Integer(serial),
                algorithm,
                (Issuer ?? Subject).RawData,
                Der.Sequence(Der.Time(notBefore), Der.Time(notAfter)),
                Subject.RawData,
                publicKeyInfo,
            };

            if (X509Extensions.Count > 0)
            {
                var extensions = X509Extensions.Select(e => Der.Sequence(Der.Oid(e.Oid), Der.OctetString(e.RawValue)));
                tbs.Add(Der.Explicit(3, Der.Sequence(extensions.ToArray())));
            }

            byte[] tbsCertificate = Der.Sequence(tbs.ToArray());
            byte[] signature = PrivateKey.Key.SignData(tbsCertificate, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
            RawData = Der.Sequence(tbsCertificate, algorithm, Der.BitString(signature));
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate _request;
        private X509Certificate2 _installed;

        /// <summary>
        /// Recorded only: Mono cannot set a certificate's friendly name.
        /// </summary>
        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate request)
        {
            _request = request;
        }

        /// <summary>
        /// For a self-signed request the "request" is the certificate itself, in base64.
        /// </summary>
        public string CreateRequest(EncodingType encoding)
        {
            CheckEncoding(encoding);
            if (_request == null || _request.RawData == null)
            {
                throw new InvalidOperationException("The request has not been encoded.");
            }

            return Convert.ToBase64String(_request.RawData);
        }

        /// <summary>
        /// Pairs the certificate with the request's private key and adds it to the personal (My)
        /// store of the local machine.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
        {
            CheckEncoding(encoding);
            if (_request == null || _request.PrivateKey == null)
            {
                throw new InvalidOperationException("No request to match the response to.");
            }

            var certificate = new X509Certificate2(Convert.FromBase64String(response))
                .CopyWithPrivateKey(_request.PrivateKey.Key);

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }

            _installed = certificate;
        }

        /// <summary>
        /// The installed certificate with its private key as a PKCS#12 (PFX) blob, in base64.
        /// </summary>
        public string CreatePFX(string password, PFXExportOptions exportOptions, EncodingType encoding)
        {
            CheckEncoding(encoding);
            if (_installed == null)
            {
                throw new InvalidOperationException("No certificate has been installed.");
            }

            return Convert.ToBase64String(_installed.Export(X509ContentType.Pfx, password));
        }

        private static void CheckEncoding(EncodingType encoding)
        {
            if (encoding != EncodingType.XCN_CRYPT_STRING_BASE64)
            {
                throw new NotSupportedException("Only base64 encoding is supported.");
            }
        }
    }
}
