using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	/// <summary>
	/// WindowsInstaller.Installer Interface 
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("000C1090-0000-0000-C000-000000000046")]
	public interface Installer
	{
		/// <summary>
		/// GetShortcutTarget property
		/// </summary>
		/// <param name="ShortcutPath">Variant ([in], String) </param>
		/// <returns>Record</returns>
		[DispId(46)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Record get_GetShortcutTarget([In, MarshalAs(UnmanagedType.BStr)] string ShortcutPath);

		/// <summary>
		/// ComponentPath property
		/// </summary>
		/// <param name="Product">Variant ([in], String) </param>
		/// <param name="Component">Variant ([in], String) </param>
		/// <returns>Variant (String)</returns>
		[IndexerName("ComponentPath")]
		[DispId(31)]
		string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Component] { [DispId(31)] [return: MarshalAs(UnmanagedType.BStr)] get; }
	}
}
