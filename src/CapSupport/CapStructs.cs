using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// Values are stored in the CompressionType fields of the header structs; 0 means blocks are
    /// read as stored.
    /// </summary>
    public enum OptCompressionKind : int
    {
        None = 0,
        Lz4 = 1,
    }

    /// <summary>
    /// Header of an optimized stream; InputSize is the total length once every block is expanded.
    /// </summary>
    public struct OptHeader
    {
        public ulong Magic;
        public ulong InputSize;
        public uint Version;
        public uint CompressionType;
    }

    /// <summary>
    /// Each block records both sizes so a reader can size its output buffer before expanding; with
    /// no compression the two are equal.
    /// </summary>
    public struct OptBlockHeader
    {
        public uint CompressedSize;
        public uint UncompressedSize;
    }

    public struct CapHeader
    {
        public ulong Magic;
        public uint Version;
        public uint CompressionType;
    }

    public struct EntryHeader
    {
        public uint EntryType;
        public ulong DataSize;
        public ulong Offset;
    }

    /// <summary>
    /// Trailer of a capture file; DirectoryOffset locates the entry directory and OperationCount
    /// gives how many entries to read from it.
    /// </summary>
    public struct CapFooter
    {
        public ulong MetadataMagic;
        public int MetadataSize;
        public ulong DirectoryOffset;
        public ulong OperationCount;
    }

    /// <summary>
    /// Same field order and widths as the Windows ACL header: revision, a reserved byte, total
    /// size, ACE count, a reserved word.
    /// </summary>
    public struct Acl
    {
        public byte AclRevision;
        public byte Sbz1;
        public ushort AclSize;
        public ushort AceCount;
        public ushort Sbz2;
    }

    /// <summary>
    /// Each string is preceded in the layout by a size field of its own, so the *_size fields and
    /// the strings must stay in matching order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceEntry
    {
        public uint service_type;
        public uint start_type;
        public uint error_control;
        public uint service_name_size;
        public uint display_name_size;
        public uint binary_path_size;
        public uint load_order_group_size;
        public uint dependencies_size;
        public uint service_start_name_size;
        public uint password_size;
        [MarshalAs(UnmanagedType.LPWStr)] public string service_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string display_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string binary_path;
        [MarshalAs(UnmanagedType.LPWStr)] public string load_order_group;
        [MarshalAs(UnmanagedType.LPWStr)] public string dependencies;
        [MarshalAs(UnmanagedType.LPWStr)] public string service_start_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string password;
        [MarshalAs(UnmanagedType.LPWStr)] public string service_security_sddl;
    }

    /// <summary>
    /// CharSet.Auto resolves to Unicode on Windows NT, which agrees with the LPWStr fields below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PrinterDriverEntry
    {
        public uint name_size;
        public uint environment_size;
        public uint driver_path_size;
        public uint data_file_size;
        public uint config_file_size;
        public uint help_file_size;
        public uint dependent_files_size;
        public uint monitor_name_size;
        public uint default_data_size;
        public uint previous_names_size;
        public uint mfg_name_size;
        public uint oem_url_size;
        public uint hardware_id_size;
        public uint provider_size;
        public uint version;
        /// <summary>
        /// The driver date uses the COM FILETIME layout: two 32-bit halves counting 100 ns ticks.
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME driver_date;
        public ulong driver_version;
        [MarshalAs(UnmanagedType.LPWStr)] public string name;
        [MarshalAs(UnmanagedType.LPWStr)] public string environment;
        [MarshalAs(UnmanagedType.LPWStr)] public string driver_path;
        [MarshalAs(UnmanagedType.LPWStr)] public string data_file;
        [MarshalAs(UnmanagedType.LPWStr)] public string config_file;
        [MarshalAs(UnmanagedType.LPWStr)] public string help_file;
        [MarshalAs(UnmanagedType.LPWStr)] public string dependent_files;
        [MarshalAs(UnmanagedType.LPWStr)] public string monitor_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string default_data;
        [MarshalAs(UnmanagedType.LPWStr)] public string previous_names;
        [MarshalAs(UnmanagedType.LPWStr)] public string mfg_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string oem_url;
        [MarshalAs(UnmanagedType.LPWStr)] public string hardware_id;
        [MarshalAs(UnmanagedType.LPWStr)] public string provider;
    }

    /// <summary>
    /// The dacl and dev_mode members are read only when dacl_present or devmode_present is nonzero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterEntry
    {
        public uint dacl_present;
        public uint devmode_present;
        public uint server_name_size;
        public uint printer_name_size;
        public uint share_name_size;
        public uint port_name_size;
        public uint driver_name_size;
        public uint comment_size;
        public uint location_size;
        public uint sep_file_size;
        public uint print_processor_size;
        public uint data_type_size;
        public uint parameters_size;
        public ulong attributes;
        public ulong priority;
        public ulong default_priority;
        public ulong start_time;
        public ulong until_time;
        public ulong status;
        public ulong jobs;
        public ulong average_ppm;
        [MarshalAs(UnmanagedType.LPWStr)] public string server_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string printer_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string share_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string port_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string driver_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string comment;
        [MarshalAs(UnmanagedType.LPWStr)] public string location;
        [MarshalAs(UnmanagedType.LPWStr)] public string sep_file;
        [MarshalAs(UnmanagedType.LPWStr)] public string print_processor;
        [MarshalAs(UnmanagedType.LPWStr)] public string data_type;
        [MarshalAs(UnmanagedType.LPWStr)] public string parameters;
        public CapFileStream.PrinterPortEntry port;
        public CapFileStream.Acl dacl;
        public CapFileStream.DEVMODE dev_mode;
    }

    /// <summary>
    /// Fixed inline buffers of 128 UTF-16 characters each; longer names are cut off when
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterPortEntry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string port_name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitor_name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitor_environemnt;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitor_dll;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string description;

        /// <summary>
        /// Private but still part of the marshalled layout; removing it changes the struct size.
        /// </summary>
        private uint port_type;
    }

    /// <summary>
    /// value_name comes before key_name here, unlike the order of their size fields; keep this
    /// order when reading entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RegistryEntry
    {
        public uint operation;
        public uint data_type;
        public uint key_name_size;
        public uint value_name_size;
        [MarshalAs(UnmanagedType.LPWStr)] public string value_name;
        [MarshalAs(UnmanagedType.LPWStr)] public string key_name;
        public ulong data_size;
        /// <summary>
        /// data holds data_size bytes whose meaning depends on data_type.
        /// </summary>
        public byte[] data;
    }
    
    public struct POINTL
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// target_size and orig_path_size each come right before their own string, unlike the other
    /// entry structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MapEntry
    {
        public uint link_kind;
        public uint kind;
        public uint target_size;
        [MarshalAs(UnmanagedType.LPWStr)] public string target_path;
        public uint orig_path_size;
        [MarshalAs(UnmanagedType.LPWStr)] public string orig_path;
    }

}
