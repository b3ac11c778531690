using System;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Util;
using DataType = VirtFsService.CapSupport.DataType;

namespace VirtFsService.Extensions {
public static class CbRegExtensions
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


    /// <summary>
    /// Maps a .NET registry kind to the capture data type. Unknown is treated as a string, and any
    /// unlisted kind maps to NONE.
    /// </summary>
    public static int ToValueDataType(this RegistryValueKind valueKind)
    {
        switch (valueKind)
        {
            case RegistryValueKind.None:
                return (int)DataType.NONE;
            case RegistryValueKind.Unknown:
                return (int)DataType.STRING;
            case RegistryValueKind.String:
                return (int)DataType.STRING;
            case RegistryValueKind.ExpandString:
                return (int)DataType.EXPANDSTRING;
            case RegistryValueKind.Binary:
                return (int)DataType.BINARY;
            case RegistryValueKind.DWord:
                return (int)DataType.DWORD;
            case RegistryValueKind.MultiString:
                return (int)DataType.MULTISTRING;
            case RegistryValueKind.QWord:
                return (int)DataType.QWORD;
        }

        return (int)DataType.NONE;
    }
}
}
