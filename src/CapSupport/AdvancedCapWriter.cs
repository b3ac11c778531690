/*
 * Builds a CAP image in memory and rewrites the metadata at the end of an existing CAP file.
 * CreateFromEntries writes a header and then one record per map, registry, service, printer driver
 * and printer entry. Each record starts with a 24-byte header, and every such header is also added
 * to one shared list. WriteDirectory writes that list between two all-zero records. WriteFooter
 * then appends UTF-16 JSON metadata and a 28-byte footer holding the directory offset and the
 * operation count. UpdateCapMetadata reads an existing footer through AdvancedCapReader and
 * rewrites only the metadata and footer, keeping the directory offset and count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using VirtFsService.ErrorHandling;
using VirtFsService.Extensions;

namespace VirtFsService.CapSupport
{
    public class AdvancedCapWriter
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Written as the header magic and as MetadataMagic in every footer; UpdateCapMetadata
        /// compares a file's footer against it to decide whether JSON metadata already sits before
        /// the footer.
        /// </summary>
        private const ulong CapMagic = 0x0035306D696C6C73;

        /// <summary>
        /// Format version stamped into the header by WriteHeader.
        /// </summary>
        private const uint CapVersion = 1;
        /// <summary>
        /// Length argument given to GetBytesFixed for each of the five port strings of a printer
        /// record.
        /// </summary>
        public const int PrinterBufferSize = 256;

        /// <summary>
        /// Writes the sections in a fixed order: header, maps, sorted registry entries, services,
        /// printer drivers, printers, directory, footer. Any list may be null; it then adds no
        /// records and counts 0 toward the footer's total. regEntries is sorted in place, so the
        /// caller's list comes back reordered.
        /// </summary>
        public MemoryStream CreateFromEntries(List<RegistryEntry> regEntries, List<MapEntry> mapEntries, List<ServiceEntry> serviceEntries, List<PrinterEntry> printerEntries, List<PrinterDriverEntry> printerDriverEntries)
        {
            var capFileStream = new MemoryStream();
            // Disposing capWriter would also close capFileStream, so the writer is only flushed
            // before the stream is returned.
            var capWriter = new BinaryWriter(capFileStream);

            Logger.Debug("Writing CAP stream.");
            // Every Write method appends here the header of each record it writes, in file order,
            // and WriteDirectory later writes these headers out as the directory.
            var allEntryHeaders = new List<EntryHeader>();

            WriteHeader(capWriter);
            WriteMapEntries(capWriter, mapEntries, allEntryHeaders);

            // Sort all registry entries by key name size / operation
            regEntries?.Sort((first, second) => {
                // Example: entries with key_name_size 10 and 20 sort the 10 first; two entries
                // both of size 10 with operations 2 and 1 sort operation 1 first.
                if (first.key_name_size < second.key_name_size)
                    return -1;

                if (first.key_name_size > second.key_name_size)
                    return 1;

                if (first.operation < second.operation)
                    return -1;

                if (first.operation > second.operation)
                    return 1;

                // Equal operations return 0, so List.Sort (an unstable sort) may leave such entries
                // in any order.
                return 0;
            });
            
            // Registry records go out in the sorted order, so their directory entries follow that
            // order too.
            WriteRegEntries(capWriter, regEntries, allEntryHeaders);
            WriteServiceEntries(capWriter, serviceEntries, allEntryHeaders);
          
            Logger.Debug("Writing printer driver entries.");
            WritePrinterDriverEntries(capWriter, printerDriverEntries, allEntryHeaders);

            Logger.Debug("Writing printer entries.");
            WritePrinterEntries(capWriter, printerEntries, allEntryHeaders);
            
            // Write directory, bookmarking the directory's offset
            ulong dirOffset;
            // dirOffset receives the position just after the opening zero record, not the start of
            // that record.
            WriteDirectory(capWriter, allEntryHeaders, out dirOffset);
            // The count sums every list's Count; a null list counts 0, as each Write method skips it.
            WriteFooter(capWriter, dirOffset, (ulong)((mapEntries?.Count ?? 0) + (regEntries?.Count ?? 0) + (serviceEntries?.Count ?? 0) +
                (printerDriverEntries?.Count ?? 0) + (printerEntries?.Count ?? 0)), new CapMetadata());
            // Flush pushes everything given to the writer into the MemoryStream before it is
            // rewound, so the caller reads the full image from position 0.
            capWriter.Flush();
            capFileStream.Seek(0, SeekOrigin.Begin);
            Logger.Debug("CAP write complete.");

            return capFileStream;
        }

        /// <summary>
        /// Replaces the JSON metadata at the end of capFile with update and rewrites the footer
        /// with its old DirectoryOffset and OperationCount, so entries and directory stay
        /// untouched. An IOException is logged and surfaces as VirtFsException; other exceptions
        /// propagate after the finally block closes the file.
        /// </summary>
        public void UpdateCapMetadata(string capFile, CapMetadata update)
        {
            // Starts as null so the finally block closes the file only when File.Open succeeded.
            FileStream capFileStream = null;
            try
            {
                capFileStream = File.Open(capFile, FileMode.Open, FileAccess.ReadWrite); // read/write but no share.
                CapMetadata existingMetadata;
                // The footer read here supplies DirectoryOffset and OperationCount, which
                // WriteFooter writes back unchanged below.
                CapFooter footer = AdvancedCapReader.GetFooterAndMetadata(capFile, capFileStream, out existingMetadata);
                Logger.Debug("Got existing metadata from file (if present): " + (existingMetadata?.Id ?? "No metadata present."));
                
                // If metadata magic matches, then there is already metadata in this cap.
                if (footer.MetadataMagic == CapMagic && footer.MetadataSize > 0)
                {
                    // Example: with 200 bytes of existing JSON, the seek lands 228 bytes before
                    // the end, at the start of the old JSON. If the new JSON is 150 bytes, the
                    // write ends 50 bytes short of the old end, and SetLength drops those stale
                    // bytes. Larger JSON simply grows the file.
                    Logger.Debug($"Replacing existing metadata with new metadata. Existing metadata size: {footer.MetadataSize} bytes.");
                    // Seek to the beginning of the JSON string.
                    capFileStream.Seek(-28 - footer.MetadataSize, SeekOrigin.End); // JSON + Footer
                }
                else
                {
                    // Without metadata, the new JSON overwrites the old 28-byte footer and the new
                    // footer follows it.
                    Logger.Debug("No metadata present in file: " + capFile + ". Updating with given metadata.");
                    // Just seek to before the footer and write JSON + Footer
                    capFileStream.Seek(-28, SeekOrigin.End); // Just footer
                }

                // Now write metadata JSON to the cap.
                WriteFooter(new BinaryWriter(capFileStream, Encoding.Unicode, true), footer.DirectoryOffset, footer.OperationCount, update);
                
                // Truncate.
                capFileStream.SetLength(capFileStream.Position);
            }
            catch (IOException e)
            {
                Logger.Error("Failed to update CAP metadata. Error: " + e.Message);
                // Callers see only VirtFsException; the IOException's message is kept in the log.
                throw new VirtFsException();
            }
            finally
            {
                // Regardless of outcome, close the file.
                capFileStream?.Close();
            }
        }

        /// <summary>
        /// Writes the directory as 24-byte records with the same layout every entry header uses:
        /// EntryType, four zero bytes, DataSize, Offset. An all-zero record opens the list and
        /// another closes it. With no entries, dirOffset points straight at the closing record.
        /// </summary>
        protected void WriteDirectory(BinaryWriter writer, List<EntryHeader> allHeaders, out ulong dirOffset)
        {
            // Dir starts with an empty entry
            EntryHeader firstDirectoryEntry = new EntryHeader() {DataSize = 0, EntryType = 0, Offset = 0};
            // Open bracket
            writer.Write(firstDirectoryEntry.EntryType);
            // Four zero bytes follow the four-byte type, placing DataSize 8 bytes into the record.
            writer.Write(new byte[4]);
            writer.Write(firstDirectoryEntry.DataSize);
            writer.Write(firstDirectoryEntry.Offset);
            // Flushing first makes BaseStream.Position include every byte handed to the writer so
            // far.
            writer.Flush();

            dirOffset = (ulong)writer.BaseStream.Position;
            // Headers appear in the order the Write methods added them, which is the order of
            // their records in the file.
            foreach (EntryHeader entryHeader in allHeaders)
            {
                Logger.Debug("Directory Entry: Type - " + entryHeader.EntryType + " Data Size - " + entryHeader.DataSize + " Offset - " + entryHeader.Offset);
                writer.Write(entryHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(entryHeader.DataSize);
                writer.Write(entryHeader.Offset);
            }
            // Close bracket = Same as the open.
            writer.Write(firstDirectoryEntry.EntryType);
            writer.Write(new byte[4]);
            writer.Write(firstDirectoryEntry.DataSize);
            writer.Write(firstDirectoryEntry.Offset);
        }

        /// <summary>
        /// Metadata is stored as UTF-16 JSON just before the footer; MetadataSize counts bytes, not
        /// characters.
        /// </summary>
        protected void WriteFooter(BinaryWriter writer, ulong dirOffset, ulong opCount, CapMetadata metadata)
        {
            // Example: a serialized object of 100 characters becomes 200 UTF-16 bytes, so the
            // metadata and footer together take the last 228 bytes of the file.
            var metaJson = JsonConvert.SerializeObject(metadata);
            var metaBytes = Encoding.Unicode.GetBytes(metaJson);

            // MetadataMagic is always CapMagic here, which is what lets UpdateCapMetadata later
            // recognise that JSON precedes this footer.
            CapFooter capFooter = new CapFooter()
            {
                MetadataMagic = CapMagic,
                MetadataSize = metaBytes.Length,
                DirectoryOffset = dirOffset,
                OperationCount = opCount
            };

            // Write metadata first.
            writer.Write(metaBytes);

            // Now write the footer.
            writer.Write(capFooter.MetadataMagic);
            // MetadataSize is written as a 4-byte int, which is why the footer totals 28 bytes and
            // not 32.
            writer.Write(capFooter.MetadataSize);
            // DirectoryOffset points at the first real directory record, just past the opening
            // zero record; OperationCount is whatever total the caller passes.
            writer.Write(capFooter.DirectoryOffset);
            writer.Write(capFooter.OperationCount);
        }

        /// <summary>
        /// Writes the magic, then CapVersion, then a compression type of 0; CreateFromEntries calls
        /// this first, so these are the first bytes of every CAP it builds.
        /// </summary>
        protected void WriteHeader(BinaryWriter writer)
        {
            var capHeader = new CapHeader()
            {
                CompressionType = 0,
                Magic = CapMagic,
                Version = CapVersion
            };

            writer.Write(capHeader.Magic);
            writer.Write(capHeader.Version);
            writer.Write(capHeader.CompressionType);
        }

        /// <summary>
        /// Writes one record per map: a header, then link_kind, kind, target_size, the target path
        /// as UTF-16, orig_path_size and the original path as UTF-16. A null list writes nothing.
        /// </summary>
        protected void WriteMapEntries(BinaryWriter writer, List<MapEntry> maps, List<EntryHeader> headers)
        {
            if (maps == null)
                return;

            foreach (var map in maps)
            {
                // DataSize counts 16 bytes for the four numeric fields plus both path sizes, which
                // must equal the UTF-16 byte lengths of the paths. Example: target "C:\a" (8
                // bytes) and original "D:" (4 bytes) give 16 + 8 + 4 = 28.
                var mapHeader = new EntryHeader
                {
                    EntryType = (uint) CapFileStream.EntryKind.Map,
                    DataSize =
                        (ulong) (4*Marshal.SizeOf(typeof (uint))) + map.target_size + map.orig_path_size,
                    Offset = (ulong) writer.BaseStream.Position
                };
                // Offset was taken before these writes, so it is the position of the header
                // itself, not of the payload behind it; the same holds in every Write method
                // below.
                writer.Write(mapHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(mapHeader.DataSize);
                writer.Write(mapHeader.Offset);
                headers.Add(mapHeader);

                writer.Write(map.link_kind);
                writer.Write(map.kind);
                writer.Write(map.target_size);
                writer.Write(Encoding.Unicode.GetBytes(map.target_path));
                writer.Write(map.orig_path_size);
                writer.Write(Encoding.Unicode.GetBytes(map.orig_path));
            }
        }

        /// <summary>
        /// Writes one record per printer driver: a header, the fourteen string sizes, version,
        /// driver_date, driver_version, then the fourteen strings from the GetBytes extension in
        /// the same order as their sizes. A null list writes nothing.
        /// </summary>
        protected void WritePrinterDriverEntries(BinaryWriter writer, List<PrinterDriverEntry> printerDriverEntries, List<EntryHeader> allHeaders)
        {
            if (printerDriverEntries == null)
                return;

            foreach (var printerDriverEntry in printerDriverEntries)
            {
                Logger.Debug("Writing entry for printer driver: " + printerDriverEntry.name);

                // The fixed part is 15 four-byte fields (fourteen sizes and version), an 8-byte
                // FILETIME and an 8-byte driver_version, 76 bytes in all; each size must equal the
                // length GetBytes returns for its string.
                var driverEntryHeader = new EntryHeader
                {
                    EntryType = (uint) CapFileStream.EntryKind.PrinterDriver,
                    DataSize = (ulong) (15*Marshal.SizeOf(typeof (uint)) + Marshal.SizeOf(typeof(FILETIME)) + Marshal.SizeOf(typeof(ulong))) + printerDriverEntry.name_size + printerDriverEntry.environment_size + printerDriverEntry.driver_path_size
                                      + printerDriverEntry.data_file_size +
                                      printerDriverEntry.config_file_size + printerDriverEntry.help_file_size +
                                      printerDriverEntry.dependent_files_size +
                                      printerDriverEntry.monitor_name_size + printerDriverEntry.default_data_size +
                                      printerDriverEntry.previous_names_size + printerDriverEntry.mfg_name_size +
                                      printerDriverEntry.oem_url_size + printerDriverEntry.hardware_id_size +
                                      printerDriverEntry.provider_size,
                    Offset = (ulong) writer.BaseStream.Position
                };
                writer.Write(driverEntryHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(driverEntryHeader.DataSize);
                writer.Write(driverEntryHeader.Offset);
                allHeaders.Add(driverEntryHeader);

                writer.Write(printerDriverEntry.name_size);
                writer.Write(printerDriverEntry.environment_size);
                writer.Write(printerDriverEntry.driver_path_size);
                writer.Write(printerDriverEntry.data_file_size);
                writer.Write(printerDriverEntry.config_file_size);
                writer.Write(printerDriverEntry.help_file_size);
                writer.Write(printerDriverEntry.dependent_files_size);
                writer.Write(printerDriverEntry.monitor_name_size);
                writer.Write(printerDriverEntry.default_data_size);
                writer.Write(printerDriverEntry.previous_names_size);
                writer.Write(printerDriverEntry.mfg_name_size);
                writer.Write(printerDriverEntry.oem_url_size);
                writer.Write(printerDriverEntry.hardware_id_size);
                writer.Write(printerDriverEntry.provider_size);
                writer.Write(printerDriverEntry.version);
                // The FILETIME is written high half first, then low half, so a reader must take
                // them in that order.
                writer.Write(printerDriverEntry.driver_date.dwHighDateTime);
                writer.Write(printerDriverEntry.driver_date.dwLowDateTime);
                writer.Write(printerDriverEntry.driver_version);
                writer.Write(printerDriverEntry.name.GetBytes());
                writer.Write(printerDriverEntry.environment.GetBytes());
                writer.Write(printerDriverEntry.driver_path.GetBytes());
                writer.Write(printerDriverEntry.data_file.GetBytes());
                writer.Write(printerDriverEntry.config_file.GetBytes());
                writer.Write(printerDriverEntry.help_file.GetBytes());
                writer.Write(printerDriverEntry.dependent_files.GetBytes());
                writer.Write(printerDriverEntry.monitor_name.GetBytes());
                writer.Write(printerDriverEntry.default_data.GetBytes());
                writer.Write(printerDriverEntry.previous_names.GetBytes());
                writer.Write(printerDriverEntry.mfg_name.GetBytes());
                writer.Write(printerDriverEntry.oem_url.GetBytes());
                writer.Write(printerDriverEntry.hardware_id.GetBytes());
                writer.Write(printerDriverEntry.provider.GetBytes());
            }
        }

        /// <summary>
        /// Writes one record per printer: a header, two presence flags, eleven string sizes and
        /// eight numeric fields, then the eleven strings and a port block. An ACL block follows
        /// only when dacl_present is 1, and a DEVMODE block only when devmode_present is 1.
        /// </summary>
        protected void WritePrinterEntries(BinaryWriter writer, List<PrinterEntry> printerEntries,
            List<EntryHeader> allHeaders)
        {
            if (printerEntries == null)
                return;

            foreach (var printerEntry in printerEntries)
            {
                Logger.Debug("Writing entry for printer: " + printerEntry.printer_name + ".");

                // The fixed part counts 8 eight-byte and 13 four-byte fields for the 21 values
                // written first, 116 bytes. The marshalled sizes of PrinterPortEntry, Acl and
                // DEVMODE are added to that, and the eleven string sizes are added as given.
                var printerEntryHeader = new EntryHeader
                {
                    EntryType = (uint)CapFileStream.EntryKind.Printer,
                    DataSize = (ulong)(8 * Marshal.SizeOf(typeof(ulong)) + 13 * Marshal.SizeOf(typeof(uint))) +
                               printerEntry.server_name_size +
                               printerEntry.printer_name_size + printerEntry.share_name_size +
                               printerEntry.port_name_size + printerEntry.driver_name_size + printerEntry.comment_size +
                               printerEntry.location_size + printerEntry.sep_file_size +
                               printerEntry.print_processor_size + printerEntry.data_type_size +
                               printerEntry.parameters_size + (ulong)Marshal.SizeOf(typeof(PrinterPortEntry)) +
                               (ulong)Marshal.SizeOf(typeof(CapFileStream.Acl)) + (ulong)Marshal.SizeOf(typeof(CapFileStream.DEVMODE)),
                    Offset = (ulong)writer.BaseStream.Position
                };
                writer.Write(printerEntryHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(printerEntryHeader.DataSize);
                writer.Write(printerEntryHeader.Offset);
                allHeaders.Add(printerEntryHeader);

                Logger.Debug("(Printer) Writing values for printer: " + printerEntry.printer_name + ".");

                writer.Write(printerEntry.dacl_present);
                writer.Write(printerEntry.devmode_present);
                writer.Write(printerEntry.server_name_size);
                writer.Write(printerEntry.printer_name_size);
                writer.Write(printerEntry.share_name_size);
                writer.Write(printerEntry.port_name_size);
                writer.Write(printerEntry.driver_name_size);
                writer.Write(printerEntry.comment_size);
                writer.Write(printerEntry.location_size);
                writer.Write(printerEntry.sep_file_size);
                writer.Write(printerEntry.print_processor_size);
                writer.Write(printerEntry.data_type_size);
                writer.Write(printerEntry.parameters_size);
                writer.Write(printerEntry.attributes);
                writer.Write(printerEntry.priority);
                writer.Write(printerEntry.default_priority);
                writer.Write(printerEntry.start_time);
                writer.Write(printerEntry.until_time);
                writer.Write(printerEntry.status);
                writer.Write(printerEntry.jobs);
                writer.Write(printerEntry.average_ppm);

                Logger.Debug("(Printer) Writing strings for printer: " + printerEntry.printer_name + ".");

                // Strings follow in the same order as their sizes above; each size must match the
                // length GetBytes returns.
                writer.Write(printerEntry.server_name.GetBytes());
                writer.Write(printerEntry.printer_name.GetBytes());
                writer.Write(printerEntry.share_name.GetBytes());
                writer.Write(printerEntry.port_name.GetBytes());
                writer.Write(printerEntry.driver_name.GetBytes());
                writer.Write(printerEntry.comment.GetBytes());
                writer.Write(printerEntry.location.GetBytes());
                writer.Write(printerEntry.sep_file.GetBytes());
                writer.Write(printerEntry.print_processor.GetBytes());
                writer.Write(printerEntry.data_type.GetBytes());
                writer.Write(printerEntry.parameters.GetBytes());

                Logger.Debug("(Printer) Writing port information for printer: " + printerEntry.printer_name + ".");

                // Each port string goes through GetBytesFixed with PrinterBufferSize, and
                // port_type ends the port block.
                writer.Write(printerEntry.port.port_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printerEntry.port.monitor_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printerEntry.port.monitor_environemnt.GetBytesFixed(PrinterBufferSize));
                writer.Write(printerEntry.port.monitor_dll.GetBytesFixed(PrinterBufferSize));
                writer.Write(printerEntry.port.description.GetBytesFixed(PrinterBufferSize));
                writer.Write(printerEntry.port.port_type);

                // Only the value 1 writes the ACL block; any other value skips it, and
                // devmode_present works the same way below.
                if (printerEntry.dacl_present == 1)
                {
                    Logger.Debug("(Printer) Writing ACL information for printer: " + printerEntry.printer_name + ".");
                    writer.Write(printerEntry.dacl.AclRevision);
                    writer.Write(printerEntry.dacl.Sbz1);
                    writer.Write(printerEntry.dacl.AclSize);
                    writer.Write(printerEntry.dacl.AceCount);
                    writer.Write(printerEntry.dacl.Sbz2);
                }

                if (printerEntry.devmode_present == 1)
                {
                    Logger.Debug("(Printer) Writing DEVMODE information for printer: " + printerEntry.printer_name + ".");

                    // The device name is copied into a zero-filled 64-byte buffer, so a shorter
                    // name is padded with zeros. A name whose bytes exceed 64 makes Array.Copy
                    // throw ArgumentException.
                    var deviceNameBuffer = new byte[64];
                    var deviceName = printerEntry.dev_mode.dmDeviceName.GetBytes();

                    Array.Copy(deviceName, deviceNameBuffer, deviceName.Length);
                    Logger.Debug("(Printer) Wrote name portion of dev mode name information for printer: " + printerEntry.printer_name + ".");

                    writer.Write(deviceNameBuffer);
                    writer.Write(printerEntry.dev_mode.dmSpecVersion);
                    writer.Write(printerEntry.dev_mode.dmDriverVersion);
                    writer.Write(printerEntry.dev_mode.dmSize);
                    writer.Write(printerEntry.dev_mode.dmDriverExtra);
                    // The cast selects BinaryWriter's four-byte int overload for dmFields.
                    writer.Write((int) printerEntry.dev_mode.dmFields);
                    writer.Write(printerEntry.dev_mode.dmOrientation);
                    writer.Write(printerEntry.dev_mode.dmPaperSize);
                    writer.Write(printerEntry.dev_mode.dmPaperLength);
                    writer.Write(printerEntry.dev_mode.dmPaperWidth);
                    writer.Write(printerEntry.dev_mode.dmScale);
                    writer.Write(printerEntry.dev_mode.dmCopies);
                    writer.Write(printerEntry.dev_mode.dmDefaultSource);
                    writer.Write(printerEntry.dev_mode.dmPrintQuality);
                    // The position is stored as its x member followed by its y member.
                    writer.Write(printerEntry.dev_mode.dmPosition.x);
                    writer.Write(printerEntry.dev_mode.dmPosition.y);
                    writer.Write(printerEntry.dev_mode.dmDisplayOrientation);
                    writer.Write(printerEntry.dev_mode.dmDisplayFixedOutput);
                    writer.Write(printerEntry.dev_mode.dmColor);
                    writer.Write(printerEntry.dev_mode.dmDuplex);
                    writer.Write(printerEntry.dev_mode.dmYResolution);
                    writer.Write(printerEntry.dev_mode.dmTTOption);
                    writer.Write(printerEntry.dev_mode.dmCollate);

                    Logger.Debug("(Printer) Writing form name information for printer: " + printerEntry.printer_name + ".");
                    // The form name gets the same 64-byte zero padding, and has the same length
                    // limit, as the device name.
                    var formNameBuffer = new byte[64];
                    var formName = printerEntry.dev_mode.dmFormName.GetBytes();

                    Array.Copy(formName, formNameBuffer, formName.Length);

                    writer.Write(formNameBuffer);
                    writer.Write(printerEntry.dev_mode.dmLogPixels);
                    writer.Write(printerEntry.dev_mode.dmBitsPerPel);
                    writer.Write(printerEntry.dev_mode.dmPelsWidth);
                    writer.Write(printerEntry.dev_mode.dmPelsHeight);
                    writer.Write(printerEntry.dev_mode.dmDisplayFlags);
                    writer.Write(printerEntry.dev_mode.dmNup);
                    writer.Write(printerEntry.dev_mode.dmDisplayFrequency);
                }
            }
        }

        /// <summary>
        /// Writes one record per registry entry in the list's current order: a header, then
        /// operation, data_type, key_name_size, value_name_size, the value name, the key name,
        /// data_size and the data. A null list writes nothing.
        /// </summary>
        protected void WriteRegEntries(BinaryWriter writer, List<RegistryEntry> regs, List<EntryHeader> headers)
        {
            if (regs == null)
                return;

            foreach (var regEntry in regs)
            {
                Logger.Debug(
                    $"Registry entry: {regEntry.key_name}. Data size: {regEntry.data_size}. Data kind: {regEntry.data_type}. Data: {regEntry.data?.Length}. Value name: {regEntry.value_name}");

                // DataSize counts 16 bytes for the four leading fields plus 8 for data_size.
                // Example: a key of 20 bytes, a value name of 10 and data of 4 give 16 + 20 + 10 +
                // 4 + 8 = 58.
                var regHeader = new EntryHeader
                {
                    EntryType = (uint) CapFileStream.EntryKind.Registry,
                    DataSize =
                        (ulong) (4*Marshal.SizeOf(typeof (uint))) + regEntry.key_name_size + regEntry.value_name_size + regEntry.data_size +
                        (ulong)Marshal.SizeOf(typeof(ulong)),
                    Offset = (ulong) writer.BaseStream.Position
                };

                writer.Write(regHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(regHeader.DataSize);
                writer.Write(regHeader.Offset);

                headers.Add(regHeader);
                writer.Write(regEntry.operation);
                writer.Write(regEntry.data_type);
                writer.Write(regEntry.key_name_size);
                writer.Write(regEntry.value_name_size);

                // A zero value_name_size writes no value name bytes, matching the zero it adds to
                // DataSize.
                if (regEntry.value_name_size > 0)
                    writer.Write(Encoding.Unicode.GetBytes(regEntry.value_name));

                // The key name comes after the value name although its size was written first;
                // key_name_size must equal this UTF-16 byte count.
                writer.Write(Encoding.Unicode.GetBytes(regEntry.key_name));
                writer.Write(regEntry.data_size);

                // Data is written only when present and data_size is positive, and its length must
                // equal data_size.
                if (regEntry.data != null)
                {
                    if (regEntry.data_size > 0)
                        writer.Write(regEntry.data);
                }
            }
        }

        /// <summary>
        /// Writes one record per service: a header, then service_type, start_type, error_control
        /// and seven sizes, then seven strings as UTF-16, each skipped when null or empty. A null
        /// list writes nothing.
        /// </summary>
        protected void WriteServiceEntries(BinaryWriter writer, List<ServiceEntry> serviceEntries,
            List<EntryHeader> allHeaders)
        {
            if (serviceEntries == null)
                return;

            foreach (var entry in serviceEntries)
            {
                Logger.Debug("Writing entry for service: " + entry.service_name);

                var dispName = entry.display_name;
                var dispNameSize = entry.display_name_size;

                // A non-empty SDDL is wrapped in double brackets and appended to a local copy of
                // the display name, leaving the entry itself unchanged.
                if (!string.IsNullOrEmpty(entry.service_security_sddl))
                {
                    Logger.Debug("Appending service SDDL to displayname.");

                    // Stuff the service SDDL into the display name, there is no other field for it.
                    dispName = dispName + "[[" + entry.service_security_sddl + "]]";
                    // Example: display name "Svc" with SDDL "D:" becomes "Svc[[D:]]", 9 characters
                    // or 18 bytes, which replaces display_name_size for this record.
                    dispNameSize = Convert.ToUInt32(Encoding.Unicode.GetByteCount(dispName));
                }

                // DataSize counts 40 bytes for the ten four-byte fields written first, plus every
                // string size, using the recomputed display name size.
                var serviceEntryHeader = new EntryHeader
                {
                    EntryType = (uint) CapFileStream.EntryKind.Service,
                    DataSize = (ulong) (10*Marshal.SizeOf(typeof (uint))) + entry.service_name_size + dispNameSize +
                               entry.binary_path_size
                               + entry.load_order_group_size + entry.dependencies_size +
                               entry.service_start_name_size + entry.password_size,
                    Offset = (ulong) writer.BaseStream.Position
                };
                writer.Write(serviceEntryHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(serviceEntryHeader.DataSize);
                writer.Write(serviceEntryHeader.Offset);
                allHeaders.Add(serviceEntryHeader);

                writer.Write(entry.service_type);
                writer.Write(entry.start_type);
                writer.Write(entry.error_control);
                writer.Write(entry.service_name_size);
                // The recomputed size is written, not entry.display_name_size, so it matches the
                // dispName bytes written below.
                writer.Write(dispNameSize);
                writer.Write(entry.binary_path_size);
                writer.Write(entry.load_order_group_size);
                writer.Write(entry.dependencies_size);
                writer.Write(entry.service_start_name_size);
                writer.Write(entry.password_size);
                // An empty string writes nothing, which fits a size of zero; any non-empty
                // string's size must equal its UTF-16 byte length.
                if (!string.IsNullOrEmpty(entry.service_name))
                    writer.Write(Encoding.Unicode.GetBytes(entry.service_name));
                if (!string.IsNullOrEmpty(dispName))
                    writer.Write(Encoding.Unicode.GetBytes(dispName));
                if (!string.IsNullOrEmpty(entry.binary_path))
                    writer.Write(Encoding.Unicode.GetBytes(entry.binary_path));
                if (!string.IsNullOrEmpty(entry.load_order_group))
                    writer.Write(Encoding.Unicode.GetBytes(entry.load_order_group));
                if (!string.IsNullOrEmpty(entry.dependencies))
                    writer.Write(Encoding.Unicode.GetBytes(entry.dependencies));
                if (!string.IsNullOrEmpty(entry.service_start_name))
                    writer.Write(Encoding.Unicode.GetBytes(entry.service_start_name));
                if (!string.IsNullOrEmpty(entry.password))
                    writer.Write(Encoding.Unicode.GetBytes(entry.password));
            }
        }

        /// <summary>
        /// Example: "a\0b\0\0" becomes five bytes. A character above 255 makes Convert.ToByte throw
        /// OverflowException, and a null string throws when the loop enumerates it.
        /// </summary>
        public byte[] GetMultiSzBytes(string multiSz)
        {
            // One byte per character
            var finalBytes = new List<byte>();

            foreach (var cha in multiSz)
            {
                finalBytes.Add(Convert.ToByte(cha));
            }

            return finalBytes.ToArray();
        }

        /// <summary>
        /// Gives two UTF-16 little-endian bytes per char, so "ab" gives 4; null or empty input
        /// gives an empty array.
        /// </summary>
        public byte[] GetStrBytes(string inputString)
        {
            return string.IsNullOrEmpty(inputString) ? new byte[0] : Encoding.Unicode.GetBytes(inputString);
        }
    }
}
