using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using log4net;
using Ninject.Extensions.Logging;
using Ninject.Extensions.Logging.Log4net.Infrastructure;
using VirtFsService.ErrorHandling;
using VirtFsService.Properties;

namespace VirtFsService.Crypto
{
    public class CertMgr : ICertMgr
    {
        /// <summary>
        /// Initializes the configuration functions of the HTTP Server API.
        /// </summary>
        public const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        /// <summary>
        /// Define flags for the configuration record.
        /// </summary>
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;
        /// <summary>
        /// The flag AssignCertificateForUse writes into DefaultFlags; the flags are bits and can be
        /// combined with a bitwise OR.
        /// </summary>
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;

        /// <summary>
        /// Instance logger for setup messages; the skip message in InstallNewSelfSignedCertificate
        /// goes to the static log4net Logger declared further down instead.
        /// </summary>
        private readonly ILogger _logger;

        public CertMgr(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lets the class be built without dependency injection by creating a log4net-backed logger
        /// named after this type.
        /// </summary>
        public CertMgr()
        {
            _logger = new Log4NetLogger(typeof(CertMgr));
        }

        public struct HTTP_SERVICE_CONFIG_IP_LISTEN_PARAM
        {
            public ushort AddrLength;
            public IntPtr pAddress;
        }

        /// <summary>
        /// Managed mirror of the native SSL query: QueryDesc set to HttpServiceConfigQueryExact
        /// plus KeyDesc selects the one binding for a given ip:port, and dwToken is left at zero
        /// because it is not enumerating with HttpServiceConfigQueryNext.
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_SSL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public uint dwToken;
        };

        /// <summary>
        /// Key plus parameters of one SSL binding; AssignCertificateForUse marshals it as input to
        /// the set and delete calls, and GetCertificateAssigned reads it back from the query output
        /// buffer.
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        };

        /// <summary>
        /// pIpPort points at serialized sockaddr bytes, which have to stay pinned until the native
        /// call that reads them returns.
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            public IntPtr pIpPort;
        }

        /// <summary>
        /// Unicode with LPWStr fields means the three strings are marshaled as pointers to UTF-16
        /// text, which is the layout the native structure expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            /// <summary>
            /// Byte count of the hash at pSslHash; with GetCertHash this is the 20-byte SHA-1
            /// thumbprint.
            /// </summary>
            public int SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            public uint DefaultCertCheckMode;
            public int DefaultRevocationFreshnessTime;
            public int DefaultRevocationUrlRetrievalTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            /// <summary>
            /// Bitmask of the HTTP_SERVICE_CONFIG_SSL_FLAG_* constants declared above.
            /// </summary>
            public uint DefaultFlags;
        };


        /// <summary>
        /// Returns a Win32 error code instead of throwing, with 0 meaning success, which is why
        /// callers compare it against NOERROR.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpInitialize(HTTPAPI_VERSION Version, uint Flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation, Int32 ConfigInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// When the output buffer is too small, the call reports ERROR_INSUFFICIENT_BUFFER and
        /// writes the required size to pReturnLength; GetCertificateAssigned uses this to size its
        /// second call.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpQueryServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pInputConfigInfo, Int32 InputConfigInfoLength, IntPtr pOutputConfigInfo, Int32 OutputConfigInfoLength, [Optional] out Int32 pReturnLength, IntPtr pOverlapped);

        /// <summary>
        /// Used to remove an existing binding for the same ip:port so it can be written again with
        /// new parameters.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation, Int32 ConfigInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(uint Flags, IntPtr pReserved);

        /// <summary>
        /// Delegates to InstallNewSelfSignedCertificate, which returns without creating anything
        /// when the currently bound thumbprint is found in LocalMachine My.
        /// </summary>
        public void SetupSsl()
        {
            var certificatePath = Path.Combine(Directory.GetCurrentDirectory(), "Certificates");
            _logger.Info($"Creating new self-signed certificate to use for SSL communication. You can configure your own using the netsh command.");
            InstallNewSelfSignedCertificate(certificatePath);
        }

        public void SetupSslFromBinaryData(byte[] certBytes, System.Security.SecureString certImportPassword)
        {
            // The private key goes to a persisted machine key container, so the bound machine
            // certificate keeps a usable key.
            var newCertificate = new X509Certificate2(certBytes, certImportPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            // The certificate has to be in the LocalMachine My store before binding, because
            // AssignCertificateForUse names that store and identifies the certificate only by its
            // hash.
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.MaxAllowed);
            certStore.Add(newCertificate);
            byte[] certificateHash = newCertificate.GetCertHash();
            AssignCertificateForUse(certificateHash);
        }

        /// <summary>
        /// The file is imported only to read its hash; no store is written here, so the binding
        /// resolves only if a certificate with that hash is already in LocalMachine My.
        /// </summary>
        protected void InstallLocalCertificate(string outDir, string certFile)
        {
            X509Certificate2 x509cert = new X509Certificate2();
            x509cert.Import(certFile);
            byte[] certificateHash = x509cert.GetCertHash();
            AssignCertificateForUse(certificateHash);
        }

        /// <summary>
        /// Returns the default, all-zero struct when initialization or the query fails. The out
        /// pointer becomes non-zero only once the retry buffer is allocated, and pointer fields
        /// such as pSslHash refer into it, so the caller reads them first and then frees it with
        /// Marshal.FreeCoTaskMem. Because it is set before the retry runs, it can be non-zero while
        /// the returned struct is still default.
        /// </summary>
        public HTTP_SERVICE_CONFIG_SSL_SET GetCertificateAssigned(out IntPtr currentAssignedUnmanaged)
        {
            currentAssignedUnmanaged = IntPtr.Zero;
            var version = new HTTPAPI_VERSION(1, 0);
            uint returnCode;
            var matches = Regex.Matches(Settings.Default.SiteUrl, PortRegex);
            if (matches.Count == 0 || matches[0].Groups.Count < 2)
            {
                throw new VirtFsException("Unable to locate port in siteurl property of app.config. Please check the configuration file for errors.");
            }

            int port = Convert.ToInt32(matches[0].Groups[1].Value);

            // If configuration mode cannot be initialized, the method falls through to the default
            // struct and leaves the out pointer at zero, which callers read as "no binding".
            returnCode = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (returnCode == NOERROR)
            {
                HTTP_SERVICE_CONFIG_SSL_QUERY inputConfigInfoQuery = new HTTP_SERVICE_CONFIG_SSL_QUERY();
                inputConfigInfoQuery.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact;
                inputConfigInfoQuery.KeyDesc = new HTTP_SERVICE_CONFIG_SSL_KEY() { pIpPort = CreateSockaddrStructure(new IPEndPoint(IPAddress.Parse("0.0.0.0"), port)).AddrOfPinnedObject() };
                inputConfigInfoQuery.dwToken = 0;
                var inputConfigInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_QUERY)));
                Marshal.StructureToPtr(inputConfigInfoQuery, inputConfigInfoPtr, true);

                HTTP_SERVICE_CONFIG_SSL_SET currentConfig = new HTTP_SERVICE_CONFIG_SSL_SET();
                IntPtr pOutput = Marshal.AllocCoTaskMem(0);
                Int32 pOutputLen = 0;
                // The first call passes a zero-length buffer to learn the size. When a binding
                // exists it fails with ERROR_INSUFFICIENT_BUFFER and writes the needed byte count
                // to pOutputLen; any other result skips the retry and leaves the result default.
                returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                                                                                            inputConfigInfoPtr, Marshal.SizeOf(inputConfigInfoQuery),
                                                                                            pOutput, pOutputLen, out pOutputLen, IntPtr.Zero);
                if (ERROR_INSUFFICIENT_BUFFER == returnCode) //not enough room in the buffer
                {
                    // The buffer is sized exactly from the first call and handed to the caller
                    // through the out parameter rather than freed here, because the returned
                    // struct's pointers refer into it.
                    pOutput = Marshal.AllocCoTaskMem(pOutputLen);
                    currentAssignedUnmanaged = pOutput;
                    returnCode = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                                                                                                 inputConfigInfoPtr, Marshal.SizeOf(inputConfigInfoQuery),
                                                                                                 pOutput, pOutputLen, out pOutputLen, IntPtr.Zero);
                }

                if (returnCode == NOERROR)
                {
                    // PtrToStructure copies only the fixed part into managed memory; pSslHash
                    // stays a raw pointer into pOutput.
                    currentConfig = (HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(pOutput, typeof(HTTP_SERVICE_CONFIG_SSL_SET));
                }


                // Pairs with the successful HttpInitialize above; the query input buffer is freed
                // after that.
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                Marshal.FreeCoTaskMem(inputConfigInfoPtr);
                return currentConfig;
            }
            // The fallback result has every field at zero or null, so SslHashLength is 0 and
            // pSslHash is IntPtr.Zero.
            return new HTTP_SERVICE_CONFIG_SSL_SET
            {
            };
        }

        protected void AssignCertificateForUse(byte[] hash)
        {
            var returnCode = HttpInitialize(new HTTPAPI_VERSION(1, 0), HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (NOERROR == returnCode)
            {
                HTTP_SERVICE_CONFIG_SSL_SET inputConfigInfo = new HTTP_SERVICE_CONFIG_SSL_SET();
                HTTP_SERVICE_CONFIG_SSL_KEY inputConfigInfoKey = new HTTP_SERVICE_CONFIG_SSL_KEY();
                HTTP_SERVICE_CONFIG_SSL_PARAM inputConfigInfoParam = new HTTP_SERVICE_CONFIG_SSL_PARAM();

                var matches = Regex.Matches(Settings.Default.SiteUrl, PortRegex);
                if (matches.Count == 0 || matches[0].Groups.Count < 2)
                {
                    throw new VirtFsException("Unable to locate port in siteurl property of app.config. Please check the configuration file for errors.");
                }

                int port = Convert.ToInt32(matches[0].Groups[1].Value);
                // Builds the sockaddr bytes inline the same way CreateSockaddrStructure does:
                // Serialize yields a 16-byte IPv4 SocketAddress, which is copied into a pinned
                // array so pIpPort stays valid during the native calls.
                var socketAddress = new IPEndPoint(IPAddress.Parse("0.0.0.0"), port).Serialize();
                byte[] socketBytes = new byte[socketAddress.Size];
                GCHandle pinnedSocketBytes = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
                for (int i = 0; i < socketAddress.Size; i++)
                {
                    socketBytes[i] = socketAddress[i];
                }
                inputConfigInfoKey.pIpPort = pinnedSocketBytes.AddrOfPinnedObject();

                // Pins the caller's hash array so pSslHash keeps pointing at it through the set,
                // delete and second set calls.
                GCHandle pinnedHash = GCHandle.Alloc(hash, GCHandleType.Pinned);
                // A new GUID on every call, so each rewrite of the binding carries a different
                // application id.
                inputConfigInfoParam.AppId = Guid.NewGuid();
                inputConfigInfoParam.DefaultCertCheckMode = 0;
                inputConfigInfoParam.DefaultFlags = HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT;
                inputConfigInfoParam.DefaultRevocationFreshnessTime = 0;
                inputConfigInfoParam.DefaultRevocationUrlRetrievalTimeout = 0;
                // StoreName.My.ToString() gives "My", the store SetupSslFromBinaryData adds to and
                // InstallNewSelfSignedCertificate searches.
                inputConfigInfoParam.pSslCertStoreName = StoreName.My.ToString();
                inputConfigInfoParam.pSslHash = pinnedHash.AddrOfPinnedObject();
                inputConfigInfoParam.SslHashLength = hash.Length;
                inputConfigInfo.ParamDesc = inputConfigInfoParam;
                inputConfigInfo.KeyDesc = inputConfigInfoKey;

                IntPtr inputConfigInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_SET)));
                // fDeleteOld is false because the block was just allocated and holds no previously
                // marshaled structure.
                Marshal.StructureToPtr(inputConfigInfo, inputConfigInfoPtr, false);

                returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, inputConfigInfoPtr,
                                                                                            Marshal.SizeOf(inputConfigInfo), IntPtr.Zero);
                if (ERROR_ALREADY_EXISTS == returnCode)
                {

                    returnCode = HttpDeleteServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, inputConfigInfoPtr, Marshal.SizeOf(inputConfigInfo), IntPtr.Zero);
                    if (NOERROR == returnCode)
                    {
                        returnCode = HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, inputConfigInfoPtr, Marshal.SizeOf(inputConfigInfo), IntPtr.Zero);
                    }
                }

                // Frees the buffer and ends configuration mode before the result check, so a
                // failing set still releases these.
                Marshal.FreeCoTaskMem(inputConfigInfoPtr);
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }

            if (NOERROR != returnCode)
            {
                throw new Win32Exception(Convert.ToInt32(returnCode));
            }

        }

        /// <summary>
        /// Skips everything when the bound thumbprint exists in LocalMachine My. Otherwise it
        /// creates a 2048-bit machine key and a self-signed SHA512 certificate for CN=&lt;host
        /// FQDN&gt; valid for seven years, installs it, adds it to the TrustedPublisher and Root
        /// stores, and binds its hash. A binding whose certificate was removed from My, or no
        /// binding at all, leads to a new certificate.
        /// </summary>
        protected void InstallNewSelfSignedCertificate(string certificateDirectory)
        {
            // See if we have a certificate assigned for use already. If it is present in the
            // local machine store, don't do anything.
            IntPtr currentCertificateAssignmentInfoPtr;
            var assignedCertInfo = GetCertificateAssigned(out currentCertificateAssignmentInfoPtr);
            string strDNSName = Util.MachineResolver.GetHostFqdn();
            var fullyQualifiedName = "CN=" + strDNSName;
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.MaxAllowed);
            // A non-zero pointer means the query reached its retry; the hash bytes are copied out
            // of the native buffer before it is freed.
            if (currentCertificateAssignmentInfoPtr != IntPtr.Zero)
            {
                byte[] sslHashBytes = new byte[assignedCertInfo.ParamDesc.SslHashLength];
                for (int i = 0; i < sslHashBytes.Length; i++)
                {
                    sslHashBytes[i] = Marshal.ReadByte(assignedCertInfo.ParamDesc.pSslHash, i);
                }
                // BitConverter gives "AB-CD-..." and removing the dashes yields the contiguous
                // uppercase hex form FindByThumbprint matches, such as "ABCD...".
                string sslHash = BitConverter.ToString(sslHashBytes).Replace("-", "");
                Marshal.FreeCoTaskMem(currentCertificateAssignmentInfoPtr);

                // validOnly is false, so an expired or untrusted certificate with this thumbprint
                // still counts as present and stops a new one from being made.
                var existingCerts = certStore.Certificates.Find(X509FindType.FindByThumbprint, sslHash, false);

                if (existingCerts.Count > 0)
                {
                    Logger.Info("SSL certificate with hash: " + sslHash + " already assigned for use. Skipping SSL configuration.");
                    return;
                }
            }

            // The same distinguished name serves as subject and issuer below, which makes the
            // certificate self-signed.
            var objDN = new CERTENROLLLib.CX500DistinguishedName();
            objDN.Encode(fullyQualifiedName, CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NONE);

            var objPrivateKey = new CERTENROLLLib.CX509PrivateKey();
            // create the Private Key object to get our private and public keys...
            objPrivateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
            // A machine-context key lives in the machine key store rather than a user profile,
            // matching the LocalMachine certificate it is paired with.
            objPrivateKey.MachineContext = true;
            objPrivateKey.Length = 2048;
            objPrivateKey.KeySpec = CERTENROLLLib.X509KeySpec.XCN_AT_SIGNATURE;
            // Plaintext export is allowed so CreatePFX further down can include the private key in
            // the exported blob.
            objPrivateKey.ExportPolicy = CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;

            objPrivateKey.Create();


            // This SHA512 object becomes the certificate's signature hash algorithm when assigned
            // to HashAlgorithm.
            var hashobj = new CERTENROLLLib.CObjectId();
            hashobj.InitializeFromAlgorithmName(CERTENROLLLib.ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                                          CERTENROLLLib.ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                                          CERTENROLLLib.AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

            var oid = new CERTENROLLLib.CObjectId();
            oid.InitializeFromValue("1.3.6.1.5.5.7.3.1"); // Server Authentication
            var oidlist = new CERTENROLLLib.CObjectIds();
            oidlist.Add(oid);
            // The Enhanced Key Usage extension carries only the server-authentication OID.
            var objEKU = new CERTENROLLLib.CX509ExtensionEnhancedKeyUsage();
            objEKU.InitializeEncode(oidlist);

            var objCertificate = new CERTENROLLLib.CX509CertificateRequestCertificate();
            // Machine enrollment context with an empty template name, since no certificate
            // authority is involved.
            objCertificate.InitializeFromPrivateKey(CERTENROLLLib.X509CertificateEnrollmentContext.ContextMachine, objPrivateKey, "");
            objCertificate.Subject = objDN;
            objCertificate.Issuer = objDN;// the issuer and the subject are the same
            // Validity runs from the current local time to seven years later.
            objCertificate.NotBefore = DateTime.Now;
            objCertificate.NotAfter = DateTime.Now.AddYears(7);
            objCertificate.X509Extensions.Add((CERTENROLLLib.CX509Extension)objEKU);
            objCertificate.HashAlgorithm = hashobj;
            objCertificate.Encode();

            var objEnroll = new CERTENROLLLib.CX509Enrollment();
            objEnroll.InitializeFromRequest(objCertificate);
            objEnroll.CertificateFriendlyName = strDNSName;
            // For a self-signed request, the encoded output is already the signed certificate;
            // InstallResponse feeds it back with AllowUntrustedCertificate because its issuer is
            // not yet trusted, placing it with its key in the machine's personal store.
            var strCSR = objEnroll.CreateRequest(CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64); // Output the request in base64
            objEnroll.InstallResponse(CERTENROLLLib.InstallResponseRestrictionFlags.AllowUntrustedCertificate, strCSR, CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64, "");

            // Exports with an empty password and the chain included; the blob is base64, so it is
            // decoded before loading.
            var pfx = objEnroll.CreatePFX("", CERTENROLLLib.PFXExportOptions.PFXExportChainWithRoot, CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64);

            var certificate = new X509Certificate2(Convert.FromBase64String(pfx), "",
                X509KeyStorageFlags.Exportable);
            certStore.Close();
            X509Store trustedStore = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            trustedStore.Open(OpenFlags.MaxAllowed);
            // Adding the self-signed certificate to the machine's Root store makes its chain
            // trusted on this machine.
            trustedStore.Add(certificate);
            trustedStore.Close();

            X509Store trustedRootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            trustedRootStore.Open(OpenFlags.MaxAllowed);
            trustedRootStore.Add(certificate);
            trustedRootStore.Close();

            _logger.Info($"Setting up the certificate for use with SSL communication");

            // The exported copy has the same thumbprint as the installed one, so the binding finds
            // the certificate in My.
            byte[] certificateHash = certificate.GetCertHash();
            AssignCertificateForUse(certificateHash);
        }

        /// <summary>
        /// Returns the handle rather than the address so the byte array stays pinned while its
        /// address is in use; freeing the handle unpins it.
        /// </summary>
        private GCHandle CreateSockaddrStructure(IPEndPoint ipEndPoint)
        {
            SocketAddress socketAddress = ipEndPoint.Serialize();
            byte[] socketBytes = new byte[socketAddress.Size];
            GCHandle pinnedSocketBytes = GCHandle.Alloc(socketBytes, GCHandleType.Pinned);
            for (int i = 0; i < socketAddress.Size; i++)
            {
                socketBytes[i] = socketAddress[i];
            }

            return pinnedSocketBytes;
        }

        /// <summary>
        /// Parses a native sockaddr back into an IPEndPoint. The first two bytes give the family,
        /// which selects the structure size: 16 bytes for IPv4 and 28 for IPv6. Any other family
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private IPEndPoint ReadSockaddrStructure(IntPtr pSockaddrStructure)
        {
            AddressFamily family = (AddressFamily)Marshal.ReadInt16(pSockaddrStructure);
            int addressLength;
            IPEndPoint endpoint;

            switch (family)
            {
                case AddressFamily.InterNetwork:
                    addressLength = 16;
                    endpoint = new IPEndPoint(IPAddress.Any, 0);
                    break;
                case AddressFamily.InterNetworkV6:
                    addressLength = 28;
                    endpoint = new IPEndPoint(IPAddress.IPv6Any, 0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("pSockaddrStructure", "Unknown address family");
            }

            byte[] socketBytes = new byte[addressLength];
            Marshal.Copy(pSockaddrStructure, socketBytes, 0, addressLength);
            // The family passed here does not matter, because the copy loop overwrites the first
            // two bytes, where the family is stored, with the native value.
            SocketAddress socketAddress = new SocketAddress(AddressFamily.Unknown, addressLength);
            for (int i = 0; i < addressLength; i++)
            {
                socketAddress[i] = socketBytes[i];
            }

            // The Any endpoint with port 0 serves only as a template for its family; Create builds
            // a new endpoint from the copied address and port.
            return (IPEndPoint)endpoint.Create(socketAddress);
        }

        private const string PortRegex = @"https://.*:(\d*)";

        /// <summary>
        /// Win32 result codes compared against the uint values returned by the httpapi calls.
        /// </summary>
        static int NOERROR = 0;
        static int ERROR_ALREADY_EXISTS = 183;
        static uint ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Class-wide log4net logger, separate from the injected _logger instance field.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Two ushorts packed into four bytes and passed by value to HttpInitialize; both callers
        /// request version 1.0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// The numeric values 0 to 3 follow the native enumeration's order; every call here passes
        /// HttpServiceConfigSSLCertInfo.
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_ID : int
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,    // SSL Certificate info.
            HttpServiceConfigUrlAclInfo,     // URL reservation info.
            HttpServiceConfigMax
        }

        /// <summary>
        /// HttpServiceConfigQueryExact (0) reads one binding by key; HttpServiceConfigQueryNext
        /// would enumerate bindings using dwToken.
        /// </summary>
        public enum HTTP_SERVICE_CONFIG_QUERY_TYPE : int
        {
            HttpServiceConfigQueryExact,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }


    }
}
