/*
 * Converts a .NET RegistryValueKind into the integer value of the aliased RegKind enum. Each named
 * kind maps to its counterpart, except Unknown.
 */
using System;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Util;
using DataType = VirtFsService.CapSupport.CapFileStream.RegKind;

namespace VirtFsService.Extensions {
public static class CbRegExtensions
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


    public static int ToValueDataType(this RegistryValueKind valueKind)
    {
        switch (valueKind)
        {
            case RegistryValueKind.None:
                return (int)DataType.None;
            // Unknown is treated as a plain string rather than None.
            case RegistryValueKind.Unknown:
                return (int)DataType.String;
            case RegistryValueKind.String:
                return (int)DataType.String;
            case RegistryValueKind.ExpandString:
                return (int)DataType.ExpandSz;
            case RegistryValueKind.Binary:
                return (int)DataType.Binary;
            case RegistryValueKind.DWord:
                return (int)DataType.Dword;
            case RegistryValueKind.MultiString:
                return (int)DataType.MultiString;
            case RegistryValueKind.QWord:
                return (int)DataType.Qword;
        }

        // Reached only by values outside the named members, such as (RegistryValueKind)11, which
        // map to None.
        return (int)DataType.None;
    }
}
}
