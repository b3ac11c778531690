/*
 * Wraps a handle to the local Local Security Authority policy object. A constructor opens the
 * handle with an access mask and stores it in `policy`; every instance method passes that handle
 * to advapi32 to read or write a private data value by key, or to grant the service logon right to
 * an account given as a SID string. Native results are NTSTATUS codes; they are converted with
 * LsaNtStatusToWinError, and any nonzero value becomes an exception. Dispose or the finalizer
 * closes the handle once.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Native counted Unicode string layout. Length and MaximumLength are in bytes, not characters,
    /// and the buffer need not end with a null.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    struct LSA_UNICODE_STRING
    {
        public UInt16 Length;
        public UInt16 MaximumLength;
        public IntPtr Buffer;

        /// <summary>
        /// Allocates an unmanaged copy of the string that only Clean frees. For "abc", Length is 6
        /// bytes and MaximumLength is 8, which leaves room for the terminator that
        /// StringToHGlobalUni writes.
        /// </summary>
        public void SetTo(string str)
        {
            Buffer = Marshal.StringToHGlobalUni( str );
            Length = (ushort)( str.Length * 2 );
            MaximumLength = (ushort)( Length + 2 );
        }

        /// <summary>
        /// Halving Length turns bytes into characters, so only the counted part is read and no
        /// terminator is needed.
        /// </summary>
        public override string ToString()
        {
            return Marshal.PtrToStringUni( Buffer, Length / 2 );
        }

        /// <summary>
        /// Resetting Buffer to zero means a second call frees nothing.
        /// </summary>
        public void Clean()
        {
            if ( Buffer != IntPtr.Zero )
                Marshal.FreeHGlobal( Buffer );
            Buffer = IntPtr.Zero;
            Length = 0;
            MaximumLength = 0;
        }
    }

    public class LSAPolicy : IDisposable
    {
        #region Constants
        private const Int32 SECURITY_MAX_SID_SIZE = 68;
        #endregion
        #region States

        /// <summary>
        /// Flags are ORed into one mask, which the constructor casts to Int32 for LsaOpenPolicy.
        /// </summary>
        [Flags]
        public enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION   = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION   = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION  = 0x00000004L,
            POLICY_TRUST_ADMIN              = 0x00000008L,
            POLICY_CREATE_ACCOUNT           = 0x00000010L,
            POLICY_CREATE_SECRET            = 0x00000020L,
            POLICY_CREATE_PRIVILEGE         = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS   = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN          = 0x00000200L,
            POLICY_SERVER_ADMIN             = 0x00000400L,
            POLICY_LOOKUP_NAMES             = 0x00000800L,
            POLICY_NOTIFICATION             = 0x00001000L
        };

        #endregion
        #region Methods

        #region imports
        /// <summary>
        /// Both strings are marshaled by the custom marshaler type named here. The return value is
        /// an NTSTATUS code, not a Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaRetrievePrivateData(
            IntPtr policyHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler" )]
            string KeyName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler" )]
            ref string PrivateData
        );

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaStorePrivateData(IntPtr policyHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler" )]
            string KeyName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler" )]
            string PrivateData
        );

        #endregion

        #region struct

        /// <summary>
        /// LsaOpenPolicy requires this structure to be passed, with every field zero.
        /// </summary>
        [StructLayout( LayoutKind.Sequential )]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        #endregion
        #region fields
        /// <summary>
        /// Handle from LsaOpenPolicy. Zero means the handle is closed; Dispose checks it so
        /// LsaClose runs only once.
        /// </summary>
        private IntPtr policy;

        /// <summary>
        /// Takes an array of rights and their count. It returns NTSTATUS, which the caller converts
        /// only on failure.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true, SetLastError = true)]
        private static extern UInt32 LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            uint CountOfRights
        );

        /// <summary>
        /// Name of the right that lets an account log on as a service.
        /// </summary>
        private string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";

        #endregion
        #region private helpers
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern long LsaClose( IntPtr ObjectHandle );

        /// <summary>
        /// A null SystemName opens the policy of the local computer.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern UInt32 LsaOpenPolicy(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "VirtFsService.Util.Native.LSAStringMarshaler" )]
            ref string SystemName,        // name of target system
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,   // object attributes
            Int32 DesiredAccess,       // desired access
            out IntPtr PolicyHandle  // receives policy handle
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ConvertStringSidToSid(
            string StringSid,
            out IntPtr ptrSid);


        [DllImport("advapi32.dll")]
        private static extern UInt32 LsaNtStatusToWinError( UInt32 status );
        #endregion

        #endregion

        /// <summary>
        /// Requests all thirteen rights in LSA_AccessPolicy.
        /// </summary>
        public LSAPolicy() : this( LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION
                | LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION
                | LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION
                | LSA_AccessPolicy.POLICY_TRUST_ADMIN
                | LSA_AccessPolicy.POLICY_CREATE_ACCOUNT
                | LSA_AccessPolicy.POLICY_CREATE_SECRET
                | LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE
                | LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS
                | LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS
                | LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN
                | LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                LSA_AccessPolicy.POLICY_LOOKUP_NAMES | LSA_AccessPolicy.POLICY_NOTIFICATION )
        {
        }

        public LSAPolicy( LSA_AccessPolicy access )
        {
            // Null system name means the local machine.
            string system = null;
            var objectAttributes = new LSAPolicy.LSA_OBJECT_ATTRIBUTES();

            objectAttributes.Length = 0;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;


            // Zero means success. Any other code throws, so a constructed instance always holds an
            // open handle.
            var res = LsaNtStatusToWinError( LsaOpenPolicy( ref system, ref objectAttributes, ( int ) access, out policy ) );
            if ( res != 0 )
                throw new Win32Exception( ( int ) res, "OpenPolicy failed: " );
        }


        ~LSAPolicy()
        {
            Dispose( false );
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Closes the handle and zeroes it, so repeated Dispose calls and the later finalizer do
        /// nothing.
        /// </summary>
        public void Dispose( Boolean disposing )
        {
            if ( policy != IntPtr.Zero )
            {
                LsaClose( policy );
                policy = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Retrieved LSA Secret value
        /// </summary>
        /// <param name="key">Name of secret</param>
        public string RetrievePrivateData( string key )
        {
            // Passed by ref and filled by the native call through the custom marshaler.
            string private_data = null;

            var res = LsaNtStatusToWinError( LsaRetrievePrivateData( policy, key, ref private_data ) );
            if ( res != 0 ) throw new Exception( "RetreivePrivateData failed: " + res );
            return private_data;
        }

        /// <summary>
        /// Writes value under key with the policy handle. A nonzero converted status throws an
        /// exception.
        /// </summary>
        public void StorePrivateData( string key, string value )
        {
            var res = LsaNtStatusToWinError( LsaStorePrivateData( policy, key, value ) );
            
            if ( res != 0 ) throw new Exception( "RetreivePrivateData failed: " + res );
        }
        /// <summary>
        /// Grants logon as Windows Service right to specified user.
        /// </summary>
        /// <param name="userSid">user sid string</param>
        public void GrantServiceLogonRight( string userSid )
        {
            // Starts at zero, so the finally block frees only a SID that ConvertStringSidToSid
            // actually allocated, even when conversion fails.
            var sid_ptr = IntPtr.Zero;

            try
            {
                if ( !ConvertStringSidToSid( userSid, out sid_ptr ) )
                    throw new Win32Exception( Marshal.GetLastWin32Error() );

                // Length counts bytes without the terminator and MaximumLength includes it.
                // "SeServiceLogonRight" has 19 characters, giving 38 and 40.
                var user_rights = new LSA_UNICODE_STRING[ 1 ]; // one user right
                user_rights[ 0 ] = new LSA_UNICODE_STRING
                {
                    Buffer = Marshal.StringToHGlobalUni( SE_SERVICE_LOGON_NAME ),
                    Length = (UInt16)( SE_SERVICE_LOGON_NAME.Length * 2 ),
                    MaximumLength = (UInt16)( ( SE_SERVICE_LOGON_NAME.Length + 1 ) * 2 ),
                };

                // The count of 1 matches the one-element array.
                var result = LsaAddAccountRights( policy, sid_ptr, user_rights, 1 );

                if ( result != 0 )
                    throw new Win32Exception( (int) LsaNtStatusToWinError( result ) );
            }
            finally
            {
                // ConvertStringSidToSid allocates the SID with LocalAlloc, so it has to be
                // released with LocalFree.
                if ( sid_ptr != IntPtr.Zero ) RegistryUtil.LocalFree( sid_ptr );
            }
        }
    }
}
