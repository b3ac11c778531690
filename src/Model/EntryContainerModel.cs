/*
 * Turns the captured file and registry entries into flat lists of capture-format records. Each
 * file entry becomes one map record. Each registry key can yield, in this order, a key-security
 * record when it is listed in the SecuredRegKeys setting, a create record when it is purely
 * virtual, and one set-value record per updated value. String fields are paired with their UTF-16
 * byte counts, and value data is serialized by ObjectToByteArray.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using VirtFsService.CapSupport;
using VirtFsService.Properties;
using VirtFsService.Util.Native;
using VirtFsService.VirtualReg;

namespace VirtFsService.Model
{
    public class EntryContainerModel
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        public IList<VirtualFsEntry> FsEntries { get; set; }
        public IList<VirtualRegKey> RegEntries { get; set; }

        /// <summary>
        /// Both out lists are always created, so callers get empty lists rather than null when
        /// either source list is null.
        /// </summary>
        public void ExportCapEntries(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries)
        {
            regEntries = new List<RegistryEntry>();
            mapEntries = new List<MapEntry>();

            if (RegEntries != null)
            {
                AddRegEntries(regEntries);
            }

            if (FsEntries != null)
            {
                AddMapEntries(mapEntries);
            }
        }

        private void AddMapEntries(List<MapEntry> mapEntries)
        {
            foreach (var f in FsEntries)
            {
                var mapEntry = new MapEntry
                {
                    orig_path = f.Path,

                    target_path = f.TargetPath,
                    target_size = (uint)Encoding.Unicode.GetByteCount(f.TargetPath),
                    link_kind = (uint)CapFileStream.LinkKind.FileLog,
                    kind = (uint)(f.Directory ? CapFileStream.MapKind.Directory : CapFileStream.MapKind.File)
                };
                // Sizes are UTF-16 byte counts without a terminator: "C:\a" has 4 characters, so
                // it counts as 8 bytes.
                mapEntry.orig_path_size = (uint)Encoding.Unicode.GetByteCount(mapEntry.orig_path);

                mapEntries.Add(mapEntry);
            }

        }

        private void AddRegEntries(List<RegistryEntry> regEntries)
        {
            // A missing setting is replaced by an empty collection, and then no security records
            // are produced.
            var securedRegKeys = Settings.Default.SecuredRegKeys ?? new StringCollection();

            foreach (var regKey in RegEntries)
            {
                Logger.Debug($"Processing registry entry: {regKey.PathKey}.");
               
                foreach (var securedKey in securedRegKeys)
                {
                    // Matching is exact apart from case, so a subkey of a secured key does not
                    // match.
                    if (securedKey.Equals(regKey.PathKey, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug($"Found secured key: {securedKey} in captured entries. Saving security information.");
                        try
                        {
                            var regEntry = new RegistryEntry
                            {
                                data_size = 0,
                                data_type = 0, // All other types
                                operation = (uint)CapFileStream.RegOperationKind.SetKeySecurity,
                                key_name = regKey.GetUserRegPath(),
                            };
                            regEntry.key_name_size = (uint)Encoding.Unicode.GetByteCount(regEntry.key_name);

                            // A failure here is logged and the loop moves on to the remaining
                            // secured keys. The break after a successful add keeps one security
                            // record per key.
                            var daclBytes = RegistryUtil.GetRegKeyDaclBytes(regKey.GetRegistryKey());
                            regEntry.data_size = (ulong)daclBytes.Length;
                            regEntry.data_type = 0; // All other types
                            regEntry.data = daclBytes;

                            regEntries.Add(regEntry);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Failed to create registry key security entry for key: {securedKey}. Error: {ex.Message}");
                        }
                    }
                }

                // The create record is placed after any security record and before the key's value
                // records.
                if (regKey.PureVirtual) 
                {
                    var regEntry = new RegistryEntry
                    {
                        data_size = 0,
                        data_type = 0,
                        operation = (uint)CapFileStream.RegOperationKind.Create,
                        key_name = regKey.GetUserRegPath(),
                    };
                    regEntry.key_name_size = (uint)Encoding.Unicode.GetByteCount(regEntry.key_name);
                    regEntries.Add(regEntry);
                }


                foreach (var v in regKey.Values.Values)
                {
                    Logger.Debug($"Processing key: {regKey.PathKey}. Value: {v.Name}");
                    // Only values marked Updated are exported; the others produce no record.
                    if (v.Updated)
                    {
                        var regEntry = new RegistryEntry
                        {
                            data_size = 0,
                            data_type = (uint)v.Kind,
                            operation = (uint)CapFileStream.RegOperationKind.SetValue,
                            key_name = regKey.GetUserRegPath(),
                            value_name = v.Name
                        };
                        regEntry.key_name_size = (uint)Encoding.Unicode.GetByteCount(regEntry.key_name);
                        regEntry.value_name_size = (uint)Encoding.Unicode.GetByteCount(regEntry.value_name);

                        Logger.Debug($"New Reg Entry Created Key Name: {regEntry.key_name}");


                        // Null data leaves data null and data_size at 0.
                        if (v.Data != null)
                        {
                            Logger.Debug($"Processing value: {v.Name} data: {v.Data}. " +
                                               $"type: {v.Data?.GetType()}");
                            regEntry.data = ObjectToByteArray(v.Data);

                            if (regEntry.data != null)
                            {
                                regEntry.data_size = (ulong)regEntry.data.LongLength;
                            }
                        }

                        Logger.Debug($"Adding registry entry for: {regEntry.key_name}. Val name: {regEntry.value_name}. Data size: {regEntry.data_size}. Data: {regEntry.data}.");

                        regEntries.Add(regEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes registry value data. Byte arrays come back as the same reference, string
        /// arrays as a multi-string block, other non-string values through BitConverter.GetBytes,
        /// and strings as UTF-16 without a terminator. Null yields null.
        /// </summary>
        public static byte[] ObjectToByteArray(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is byte[])
            {
                return obj as byte[];
            }

            if (obj is string[] arr)
            {
                var bytes = new List<byte>();
                foreach (var s in arr)
                {
                    bytes.AddRange(Encoding.Unicode.GetBytes(s));
                    // Each string gets a two-byte terminator and the block gets one more. For
                    // example, {"a","b"} gives 61 00 00 00 62 00 00 00 00 00, ten bytes.
                    bytes.AddRange(new byte[2]);
                }

                bytes.AddRange(new byte[2]);

                return bytes.ToArray();
            }

            if (!(obj is string))
            {
                // The overload is looked up by the exact runtime type, so an int gives 4 bytes and
                // a long gives 8, in machine byte order. Only types that have a GetBytes overload,
                // such as int, long or uint, are covered here.
                return typeof(BitConverter).GetMethod("GetBytes", new[] { obj.GetType() }).Invoke(null, new[] { obj }) as byte[];
            }

            return Encoding.Unicode.GetBytes(obj.ToString());
        }
    }
}
