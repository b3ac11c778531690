/*
 * Models one registry value by name, type code, data and state flags, and converts raw value bytes
 * into typed data. GetValueFromByteArray maps a type code to a string, string array, integer or
 * the untouched bytes, using ToMultiString to split multi-string buffers. GetValueDataSize works
 * in the other direction and measures Data by its runtime type. Name, Kind, Data and Updated are
 * serialized to JSON, while Deleted, DataGotten and VirtualValue are not.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using VirtFsService.Util;

namespace VirtFsService.VirtualReg
{
    public class VirtualRegValue
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// These match the Windows registry value type codes that GetValueFromByteArray switches
        /// on.
        /// </summary>
        private const int RegNone = 0;
        private const int RegSz = 1;
        private const int RegExpandSz = 2;
        private const int RegBinary = 3;
        private const int RegDword = 4;
        private const int RegDwordBigEndian = 5;
        private const int RegLink = 6;
        private const int RegMultiSz = 7;
        private const int RegQword = 11;

        public string Name { get; set; }
        public int Kind { get; set; }
        public object Data { get; set; }
        public bool Updated { get; set; }

        [JsonIgnore]
        public bool Deleted { get; set; }

        [JsonIgnore]
        public bool DataGotten { get; set; }

        [JsonIgnore]
        public bool VirtualValue { get; set; }

        /// <summary>
        /// A fresh value has no Data, so GetValueDataSize reports 0 for it until Data is set.
        /// </summary>
        public VirtualRegValue()
        {
            DataGotten = true;
            Data = null;
        }

        /// <summary>
        /// Returns the byte count the data would take as a registry value, chosen by the runtime
        /// type of Data.
        /// </summary>
        public static uint GetValueDataSize(VirtualRegValue value)
        {
            if (value.Data == null)
            {
                return 0;
            }

            uint size = 0;

            if (value.Data is string)
            {
                // Strings are counted as UTF-16 without a terminator, so "abc" gives 6.
                size = (uint) Encoding.Unicode.GetByteCount(value.Data.ToString());
            }
            else if (value.Data is byte[])
            {
                size = (uint) ((byte[])value.Data).Length;
            }
            else if (value.Data is string[])
            {
                // Each element adds 2 bytes for its null but no final extra terminator is counted,
                // so {"a","bc"} gives 4 + 6 = 10.
                foreach (string s in (string[])value.Data)
                {
                    //Account for \0.
                    size += (uint)(Encoding.Unicode.GetByteCount(s) + 2);
                }
            }
            else
            {
                // Other types use the marshalled size of their runtime type, so a boxed int gives
                // 4 and a long gives 8.
                return (uint)Marshal.SizeOf(value.Data.GetType());
            }

            return size;
        }

        /// <summary>
        /// The DWORD and QWORD cases read the first 4 or 8 bytes with BitConverter. Big-endian
        /// DWORD, binary, none and unknown codes come back as the raw array, and an unknown code is
        /// also logged.
        /// </summary>
        public static object GetValueFromByteArray(int dataType, byte[] valueBytes)
        {
            switch (dataType)
            {
                case RegSz:
                    return StringUtil.StringFromBytes(valueBytes);
                case RegBinary:
                    return valueBytes;
                case RegDword:
                    return BitConverter.ToInt32(valueBytes, 0);
                case RegDwordBigEndian:
                    return valueBytes;
                case RegExpandSz:
                    return StringUtil.StringFromBytes(valueBytes);
                case RegQword:
                    return BitConverter.ToInt64(valueBytes, 0);
                case RegMultiSz:
                    return ToMultiString(valueBytes);
                case RegLink:
                    return StringUtil.StringFromBytes(valueBytes);
                case RegNone:
                    return valueBytes;
                default:
                    Logger.Error("Unknown value kind: " + dataType);
                    return valueBytes;
            }
        }

        public static string[] ToMultiString(byte[] inputBytes)
        {
            if (inputBytes == null || inputBytes.Length == 0)
            {
                Logger.Debug("Empty byte array passed to 'ToMultiString' conversion method.");
                return new string[0];
            }

            List<string> strings = new List<string>();
            StringBuilder currentString = new StringBuilder();

            //Read in 2 byte intervals as we are using a unicode format.
            for (int i = 0; i < inputBytes.Length; i++, i++)
            {
                char c = BitConverter.ToChar(inputBytes, i);

                // Each null closes the current string, so consecutive nulls yield empty entries.
                // For example, UTF-16 bytes for "a\0b\0\0" give {"a","b",""}.
                if (c == '\0')
                {
                    //We have a string break. Add current string to strings and reset the currentString.
                    strings.Add(currentString.ToString());
                    currentString.Clear();
                }
                else
                {
                    //No string break. Append char to current string and continue processing.
                    currentString.Append(c);
                }
            }

            //The last string in the stream won't have a terminating \0, so catch this and handle properly.
            if (!String.IsNullOrEmpty(currentString.ToString()))
            {
                // A final run without its null is still kept, but an empty run after the last null
                // is dropped.
                strings.Add(currentString.ToString());
            }

            return strings.ToArray();
        }
    }
}
