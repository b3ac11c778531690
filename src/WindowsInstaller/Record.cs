using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// WindowsInstaller.Record Interface 
    /// </summary>
    [ComImport, Guid("000C1093-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Record
    {
        /// <summary>
        /// FieldCount property
        /// </summary>
        /// <returns>Variant (Integer)</returns>
        [DispId(0)]
        int FieldCount { [DispId(0)] get; }

        /// <summary>
        /// StringData property
        /// </summary>
        /// <param name="Field">Variant ([in], Integer) </param>
        /// <returns>Variant (String)</returns>
        [IndexerName("StringData")]
        [DispId(1)]
        string this[[In] int Field] { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
