/*
 * Reads capture files made of registry, path-mapping, service and printer entries, and turns those
 * entries into typed structs or readable text. CapFileReader opens one of two inputs. An .opt
 * input is LZ4-compressed and is first expanded into a temporary .UNCOMP file; any other path
 * loads every .cap file under its directory, oldest first. Each CapFileStream checks the header
 * magic when it opens. A footer at the end of each file points to a directory of entry headers,
 * and each header gives the offset of an entry. GetEntries and GetEntriesByType walk those
 * directories, seek to each payload and let the matching Get…Entry method read its fields in file
 * order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.ServiceProcess;
using VirtFsService.Util;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// Holds the capture streams loaded by the constructor and decodes their entries. Every
    /// Get…Entry method reads from the stream's current position, so the caller must seek to an
    /// entry's payload first, as GetEntries and GetEntriesByType do.
    /// </summary>
    class CapFileReader
    {
        /// <summary>
        /// One open stream per loaded file: a single stream for an .opt input, otherwise one per
        /// .cap file in creation-time order. They stay open after loading so each GetEntries call
        /// can read the directories again.
        /// </summary>
        protected List<CapFileStream> CapFiles = new List<CapFileStream>();

        public CapFileReader(string filePath)
        {
            // Exceptions from Initialize, such as IOException or CapException, pass straight out
            // of the constructor.
            Initialize(filePath);
        }

        protected void Initialize(string filePath)
        {

            // The extension test is case-insensitive, so .OPT also takes this branch. The
            // compressed file is expanded, and only the expanded copy is kept in CapFiles.
            if (filePath.ToLower().EndsWith(".opt"))
            {
                var fi = new FileInfo(filePath);
                // With optFile true, no CAP header is read and the position stays at zero for
                // DecompressOpt. With deleteOnClose false, the .opt input is kept on disk.
                using var cs = new CapFileStream(fi.FullName, true, false);
                // The output name is the input path plus .UNCOMP. DecompressOpt creates it with
                // FileMode.CreateNew, so an existing file of that name makes this call throw an
                // IOException.
                cs.DecompressOpt(filePath + ".UNCOMP");
                cs.Close();
                // Opened with deleteOnClose, so the expanded file is deleted when this stream is
                // closed. This constructor also checks the CAP magic of the expanded data.
                var cfs = new CapFileStream(filePath + ".UNCOMP", false, true);
                CapFiles.Add(cfs);

            }
            else
            {
                // Any other path, whatever its extension, only selects a directory, and every .cap
                // file under it is loaded, including subfolders. A bare file name has no directory
                // part, so the reader is left with no streams and GetEntries returns an empty
                // list.
                var dirName = Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(dirName))
                {
                    return;
                }

                // Paths support
                var capPaths = Directory.GetFiles(dirName, "*.cap", SearchOption.AllDirectories);
                var capFis = new FileInfo[capPaths.Length];
                for (var i = 0; i < capPaths.Length; i++)
                {
                    capFis[i] = new FileInfo(capPaths[i]);
                }

                // Sorted oldest first by creation time, so entries from earlier captures come
                // first in GetEntries results. Array.Sort is not stable, so files with equal times
                // can come in either order.
                Array.Sort(capFis, (f1, f2) => f1.CreationTime.CompareTo(f2.CreationTime));

                foreach (var fi in capFis)
                {
                    // This constructor throws CapException on the first file whose magic does not
                    // match, and none of the files after it are added. The files opened so far are
                    // closed before the exception is passed on.
                    try
                    {
                        CapFiles.Add(new CapFileStream(fi.FullName));
                    }
                    catch
                    {
                        CapFiles.ForEach(f => f.Close());
                        throw;
                    }
                }
            }

        }




        /// <summary>
        /// Reads exactly stringSize bytes, a byte count rather than a character count, at the
        /// current position and passes them to StringUtil.StringFromBytes. The size check in
        /// ReadBlock applies first.
        /// </summary>
        protected string GetString(CapFileStream stream, uint stringSize)
        {
            var buf = ReadBlock(stream, stringSize);
            return StringUtil.StringFromBytes(buf);
        }

        /// <summary>
        /// Rejects a size larger than the bytes left after the current position, so a corrupt size
        /// field cannot cause an allocation bigger than the file. With Length 100 and Position 90,
        /// a size of 10 is read and a size of 11 throws CapException. A Position past Length after
        /// a Seek gives a negative remaining count, which also throws. A size of zero returns an
        /// empty array.
        /// </summary>
        private static byte[] ReadBlock(CapFileStream stream, ulong size)
        {
            var remaining = stream.Length - stream.Position;
            if (remaining < 0 || size > (ulong)remaining)
            {
                throw new CapFileStream.CapException("Invalid CAP file: entry size exceeds file length");
            }
            var buf = new byte[size];
            stream.Read(buf, 0, buf.Length);
            return buf;
        }
        
        /// <summary>
        /// Works like GetEntries but keeps only registry and map entries, split into two lists in
        /// directory order across all streams. Every other entry kind is skipped without reading
        /// its payload.
        /// </summary>
        public void GetEntriesByType(out List<CapFileStream.RegistryEntry> regEntries,
            out List<CapFileStream.MapEntry> mapEntries)
        {
            var mapEntryList = new List<CapFileStream.MapEntry>();
            var regEntryList = new List<CapFileStream.RegistryEntry>();
            foreach (var stream in CapFiles)
            {
                // GetDirectory moves the stream to the footer and then into the directory, so the
                // payload seek below must come after it.
                var directory = stream.GetDirectory();
                foreach (var entryHeader in directory)
                {
                    // Each payload starts right after a copy of its EntryHeader stored at Offset.
                    // Marshal.SizeOf gives 24 here: a uint padded to 8 bytes, then two ulongs. So
                    // an Offset of 1000 puts the payload at 1024.
                    stream.Seek((long)entryHeader.Offset + Marshal.SizeOf(entryHeader), SeekOrigin.Begin);
                    switch (entryHeader.EntryType)
                    {
                        case (uint)CapFileStream.EntryKind.Registry:
                            {
                                var regEntry = GetRegistryEntry(stream, entryHeader);
                                regEntryList.Add(regEntry);
                                break;
                            }
                        case (uint)CapFileStream.EntryKind.Map:
                            {
                                var mapEntry = GetMapEntry(stream, entryHeader);
                                mapEntryList.Add(mapEntry);
                                break;
                            }
                    }
                }
                
            }
            mapEntries = mapEntryList;
            regEntries = regEntryList;
        }

        /// <summary>
        /// Returns one CapEntry per directory entry across all streams, with EntryType set to the
        /// kind's enum name. Registry, map, service and printer entries also get a formatted
        /// summary in EntryData and the decoded struct in Tag. Kinds with no case below, such as
        /// PrinterDriver and PrinterPort, still produce a CapEntry with only EntryType filled in
        /// here.
        /// </summary>
        public List<CapEntry> GetEntries(string capFilePath)
        {

            var capEntries = new List<CapEntry>();
            foreach (var stream in CapFiles)
            {
                var directory = stream.GetDirectory();
                foreach (var entryHeader in directory)
                {
                    var capEntry = new CapEntry();
                    // An EntryType with no matching enum member prints as its number, so 9 becomes
                    // "9".
                    capEntry.EntryType = ((CapFileStream.EntryKind)entryHeader.EntryType).ToString();
                    stream.Seek((long)entryHeader.Offset + Marshal.SizeOf(entryHeader), SeekOrigin.Begin);
                    switch (entryHeader.EntryType)
                    {
                        case (uint)CapFileStream.EntryKind.Registry:
                            {
                                var regEntry = GetRegistryEntry(stream, entryHeader);
                                // The placeholders are out of argument order: {3} takes value_name
                                // and {2} takes the data type. The value is shown only for data
                                // type 1 (String), decoded as UTF-16 with trailing NUL characters
                                // trimmed; other types show an empty value.
                                string entryData = String.Format("Operation: {0}, Key Path: {1}, Value Name: {3}, Data Type: {2}, Value: {4}",
                                    (CapFileStream.RegOperationKind)regEntry.operation, regEntry.key_name, (CapFileStream.RegKind)regEntry.data_type, regEntry.value_name,
                                    regEntry.data_type == (uint)CapFileStream.RegKind.String ?  Encoding.Unicode.GetString(regEntry.data).TrimEnd('\0') : "");

                                capEntry.EntryData = entryData;
                                capEntry.Tag = regEntry;
                                break;
                            }
                        case (uint)CapFileStream.EntryKind.Map:
                            {
                                var mapEntry = GetMapEntry(stream, entryHeader);                                
                                // link_kind is printed through LinkKind, so 2 prints Hard and any
                                // value above 5 prints as its number.
                                string entryData = String.Format("Source: {0}, Target: {1}, Kind: {2}", mapEntry.orig_path, mapEntry.target_path,
                                    (CapFileStream.LinkKind)mapEntry.link_kind);
                                capEntry.EntryData = entryData;
                                capEntry.Tag = mapEntry;
                                break;
                            }
                        case (uint)CapFileStream.EntryKind.Service:
                            {
                                var svc = GetServiceEntry(stream, entryHeader);
                                // start_type is shown through the Windows ServiceStartMode enum,
                                // so 2 prints Automatic and 3 prints Manual.
                                string entryData = String.Format("Name: {0}, Display Name: {1}, Start Type: {2}, Dependencies: {3}", svc.service_name, svc.display_name,
                                    (ServiceStartMode)svc.start_type, svc.dependencies);
                                capEntry.EntryData = entryData;
                                capEntry.Tag = svc;
                                break;
                            }
                        case (uint)CapFileStream.EntryKind.Printer:
                            {
                                var prn = GetPrinterEntry(stream, entryHeader);

                                string entryData = String.Format("Name: {0}", prn.printer_name);
                                capEntry.EntryData = entryData;
                                capEntry.Tag = prn;
                                break;
                            }
                        // Com and Fork payloads are not decoded, but the entry is still added
                        // below with only its type name.
                        case (uint)CapFileStream.EntryKind.Com:
                            break;
                        case (uint)CapFileStream.EntryKind.Fork:
                            break;
                    }
                    // Added for every directory entry, whether or not a case above matched.
                    capEntries.Add(capEntry);

                }


            }


            return capEntries;
        }

        /// <summary>
        /// The fixed fields must be read in exactly this order and width: thirteen uint32 values,
        /// then eight uint64 values. The strings follow in the order the size fields give.
        /// </summary>
        public CapFileStream.PrinterEntry GetPrinterEntry(CapFileStream capStream, CapFileStream.EntryHeader entry)
        {
            var printerEntry = new CapFileStream.PrinterEntry();
            // Disposing this reader would also close capStream, which later entries still read
            // from. The reader and GetString share the stream's position, so the reads must keep
            // this order.
            var reader = new BinaryReader(capStream);
            printerEntry.dacl_present = reader.ReadUInt32();
            printerEntry.devmode_present = reader.ReadUInt32();
            printerEntry.server_name_size = reader.ReadUInt32();
            printerEntry.printer_name_size = reader.ReadUInt32();
            printerEntry.share_name_size = reader.ReadUInt32();
            printerEntry.port_name_size = reader.ReadUInt32();
            printerEntry.driver_name_size = reader.ReadUInt32();
            printerEntry.comment_size = reader.ReadUInt32();
            printerEntry.location_size = reader.ReadUInt32();
            printerEntry.sep_file_size = reader.ReadUInt32();
            printerEntry.print_processor_size = reader.ReadUInt32();
            printerEntry.data_type_size = reader.ReadUInt32();
            printerEntry.parameters_size = reader.ReadUInt32();
            printerEntry.attributes = reader.ReadUInt64();
            printerEntry.priority = reader.ReadUInt64();
            printerEntry.default_priority = reader.ReadUInt64();
            printerEntry.start_time = reader.ReadUInt64();
            printerEntry.until_time = reader.ReadUInt64();
            printerEntry.status = reader.ReadUInt64();
            printerEntry.jobs = reader.ReadUInt64();
            printerEntry.average_ppm = reader.ReadUInt64();

            
            // Each string follows the previous one with no padding, so one wrong size field shifts
            // every string read after it.
            printerEntry.server_name = GetString(capStream, printerEntry.server_name_size);
            printerEntry.printer_name = GetString(capStream, printerEntry.printer_name_size);
            printerEntry.share_name = GetString(capStream, printerEntry.share_name_size);
            printerEntry.port_name = GetString(capStream, printerEntry.port_name_size);
            printerEntry.driver_name = GetString(capStream, printerEntry.driver_name_size);
            printerEntry.comment = GetString(capStream, printerEntry.comment_size);

            return printerEntry;
        }




        /// <summary>
        /// Reads a registry payload: four uint32 fields, then the value name, the key name, a
        /// uint64 data size and that many data bytes. The two strings come in the opposite order
        /// from their size fields.
        /// </summary>
        public CapFileStream.RegistryEntry GetRegistryEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var regEntry = new CapFileStream.RegistryEntry();
            var reader = new BinaryReader(stream, Encoding.Unicode);
            regEntry.operation = reader.ReadUInt32();
            // Operations 0 to 4 are the RegOperationKind members, and anything larger is treated
            // as corrupt. The returned placeholder has ERROR names, empty data and operation 0
            // (Create), and only the operation field has been consumed at that point.
            if (regEntry.operation > (uint) CapFileStream.RegOperationKind.SetKeySecurity)
            {
                return new CapFileStream.RegistryEntry()
                {
                    data = new byte[0],
                    data_size = 0,
                    value_name = "ERROR",
                    key_name = "ERROR",
                    key_name_size = 10,
                    operation = 0
                };
            }
            regEntry.data_type = reader.ReadUInt32();
            regEntry.key_name_size = reader.ReadUInt32();
            regEntry.value_name_size = reader.ReadUInt32();
            // The value name is read before the key name, even though key_name_size is stored
            // first.
            regEntry.value_name = GetString(stream, regEntry.value_name_size);
            regEntry.key_name = GetString(stream, regEntry.key_name_size);
            // The BinaryReader reads the data size after GetString has advanced the same stream,
            // so both kinds of reads see one shared position.
            regEntry.data_size = reader.ReadUInt64();
            // ReadBlock rejects a data_size larger than what remains in the file before
            // allocating.
            regEntry.data = ReadBlock(stream, regEntry.data_size);

            return regEntry;

        }

        /// <summary>
        /// Map payload layout: link kind, kind, the target's byte count and path, then the original
        /// path's byte count and path. Each size comes just before its own string, unlike in
        /// registry entries. The paths are decoded as UTF-16 directly, so a terminating NUL stays
        /// in the string.
        /// </summary>
        public CapFileStream.MapEntry GetMapEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var mapEntry = new CapFileStream.MapEntry();
            var reader = new BinaryReader(stream, Encoding.Unicode);
            mapEntry.link_kind = reader.ReadUInt32();
            mapEntry.kind = reader.ReadUInt32();
            mapEntry.target_size = reader.ReadUInt32();
            var stringBuffer = ReadBlock(stream, mapEntry.target_size);
            mapEntry.target_path = Encoding.Unicode.GetString(stringBuffer);
            mapEntry.orig_path_size = reader.ReadUInt32();
            stringBuffer = ReadBlock(stream, mapEntry.orig_path_size);
            mapEntry.orig_path = Encoding.Unicode.GetString(stringBuffer);
            return mapEntry;
        }

        /// <summary>
        /// Service payload layout: ten uint32 fields, the last seven of which are byte counts,
        /// followed by seven strings in the same order as their counts.
        /// </summary>
        public CapFileStream.ServiceEntry GetServiceEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var service = new CapFileStream.ServiceEntry();
            var reader = new BinaryReader(stream);
            service.service_type = reader.ReadUInt32();
            service.start_type = reader.ReadUInt32();
            service.error_control = reader.ReadUInt32();
            service.service_name_size = reader.ReadUInt32();
            service.display_name_size = reader.ReadUInt32();
            service.binary_path_size = reader.ReadUInt32();
            service.load_order_group_size = reader.ReadUInt32();
            service.dependencies_size = reader.ReadUInt32();
            service.service_start_name_size = reader.ReadUInt32();
            service.password_size = reader.ReadUInt32();

            service.service_name = GetString(stream, service.service_name_size);
            service.display_name = GetString(stream, service.display_name_size);
            service.binary_path = GetString(stream, service.binary_path_size);
            service.load_order_group = GetString(stream, service.load_order_group_size);
            service.dependencies = GetString(stream, service.dependencies_size);
            service.service_start_name = GetString(stream, service.service_start_name_size);
            service.password = GetString(stream, service.password_size);

            return service;
        }

    }

    /// <summary>
    /// A read-only FileStream over one capture file. The constructors that check the magic leave
    /// the position just past the CapHeader. GetDirectory, GetHeader and the OPT readers all move
    /// the position, so callers must seek before reading entry payloads.
    /// </summary>
    public class CapFileStream : FileStream
    {
        public static readonly string CapFileName = "appinstall.cap";

        /// <summary>
        /// Compared with CapHeader.Magic, the first eight bytes of the file read as a little-endian
        /// ulong.
        /// </summary>
        public static readonly ulong CapMagic = 14971420243946611;
        public static readonly ulong OptMagic = 16097320150789235;
        public static readonly int CurrentVersion = 1;

        public string CapFilePath { get; set; }

        /// <summary>
        /// Raised for format errors and for IOExceptions during header and directory reads, with
        /// the IOException kept as InnerException.
        /// </summary>
        internal class CapException : Exception
        {
            public CapException(string message) : base(message) { }
            public CapException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Opens with default sharing and buffering and reads the CapHeader from offset zero. On a
        /// wrong magic it closes the file before throwing. An empty file leaves the buffer all
        /// zero, so Magic is 0 and the check fails.
        /// </summary>
        public CapFileStream(string fileName) : 
            base(fileName, FileMode.Open, FileAccess.Read) 
        {
            if (GetHeader().Magic != CapMagic)
            {
                Close();
                throw new CapException("Invalid CAP file: " + fileName);
            }
            CapFilePath = fileName;
        }


        /// <summary>
        /// Opens without sharing and with a 1 MiB buffer. With optFile true, the header check is
        /// skipped, CapFilePath stays null and the position stays at zero for DecompressOpt. With
        /// deleteOnClose, the system deletes the file once its handle is closed.
        /// </summary>
        public CapFileStream(string fileName, bool optFile, bool deleteOnClose) :
            base(fileName, FileMode.Open, FileAccess.Read, FileShare.None, 1024*1024, 
            deleteOnClose ? FileOptions.DeleteOnClose : FileOptions.None) {
            if (optFile)
            {
                return;
            }
            if (GetHeader().Magic != CapMagic)
            {
                Close();
                throw new CapException("Invalid CAP file: " + fileName);
            }
            CapFilePath = fileName;
        }


        /// <summary>
        /// Checks the magic like the path constructors. CapFilePath is set to the fixed text
        /// SafeHandle, since no path is known.
        /// </summary>
        public CapFileStream(Microsoft.Win32.SafeHandles.SafeFileHandle safeHandle, FileAccess fileAccess) :
            base(safeHandle, fileAccess)
        {
            if (GetHeader().Magic != CapMagic)
            {
                throw new CapException("Invalid CAP file read from safehandle.");
            }
            CapFilePath = "SafeHandle";
        }

        /// <summary>
        /// Pins the buffer so the garbage collector cannot move it while Marshal.PtrToStructure
        /// copies its bytes into a new T, then unpins it. The buffer must hold at least
        /// Marshal.SizeOf(T) bytes, and each caller in this class allocates exactly that size.
        /// </summary>
        public static T GetStruct<T>(byte[] buffer)
        {
            var h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var s = (T) Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof (T));
            h.Free();
            return s;
        }

        /// <summary>
        /// Expands an OPT stream into targetFile. The stream holds an OptHeader, then blocks, each
        /// an OptBlockHeader followed by CompressedSize bytes of LZ4 data. It must start with the
        /// position at zero, as right after the optFile constructor. FileMode.CreateNew makes it
        /// throw if targetFile already exists.
        /// </summary>
        public void DecompressOpt(string targetFile)
        {
            using var fileStream = new FileStream(targetFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Reading the 24-byte OptHeader moves the position to the first block header.
            var optHeader = GetOptHeader();
            var optBlockHeader = GetOptBlockHeader();
            // A block header with either size zero ends the loop. At end of file, Read fills
            // nothing and the new buffer stays all zero, so the end of the data also ends the
            // loop.
            while (optBlockHeader.CompressedSize != 0 && optBlockHeader.UncompressedSize != 0)
            {
                // Rejects a compressed size larger than the rest of the file before allocating,
                // for example 5000 bytes with 4000 left. The partly written target file is closed
                // but stays on disk.
                var remaining = Length - Position;
                if (remaining < 0 || optBlockHeader.CompressedSize > remaining)
                {
                    fileStream.Close();
                    throw new CapException("Invalid OPT file: block size exceeds file length");
                }
                var compressedBytes = new byte[optBlockHeader.CompressedSize];
                Read(compressedBytes, 0, compressedBytes.Length);
                // Each block is decompressed on its own and appended, so the output is the blocks'
                // results joined in file order.
                var uncompressedBytes = LZ4Sharp.LZ4.Decompress(compressedBytes);
                fileStream.Write(uncompressedBytes, 0, uncompressedBytes.Length);
                optBlockHeader = GetOptBlockHeader();
            }
            fileStream.Close();

        }

        /// <summary>
        /// Reads an OptHeader at the current position, and IO failures become CapException. A short
        /// read leaves the end of the struct zero.
        /// </summary>
        public OptHeader GetOptHeader()
        {
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(OptHeader))];
                Read(buffer, 0, buffer.Length);
                return GetStruct<OptHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
            
        }

        /// <summary>
        /// Reads the 8-byte block header at the current position. At end of file, both sizes read
        /// as zero.
        /// </summary>
        public OptBlockHeader GetOptBlockHeader()
        {
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(OptBlockHeader))];
                Read(buffer, 0, buffer.Length);
                return GetStruct<OptBlockHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
        }

        /// <summary>
        /// Reads the 16-byte CapHeader at the current position, which is offset zero only right
        /// after the stream is opened.
        /// </summary>
        public CapHeader GetHeader()
        {
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(CapHeader))];
                Read(buffer, 0, buffer.Length);
                return GetStruct<CapHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
            
        }

        /// <summary>
        /// Finds the entry directory through the footer in the last Marshal.SizeOf(CapFooter)
        /// bytes: 32, from a ulong, an int padded to 8 and two ulongs. It then reads consecutive
        /// EntryHeaders from DirectoryOffset until one has Offset zero or a full header cannot be
        /// read. It leaves the position inside the directory.
        /// </summary>
        public List<EntryHeader> GetDirectory()
        {
            var list = new List<EntryHeader>();
            try
            {
                // A file shorter than the footer makes this Seek fail with an IOException, which
                // is reported as CapException.
                Seek(-Marshal.SizeOf(typeof (CapFooter)), SeekOrigin.End);
                var buffer = new byte[Marshal.SizeOf(typeof(CapFooter))];
                Read(buffer, 0, buffer.Length);
                var footer = GetStruct<CapFooter>(buffer);

                // DirectoryOffset is compared as a ulong with Length, so 0 or any value past the
                // end gives an empty list instead of a failed seek.
                if (footer.DirectoryOffset == 0u || footer.DirectoryOffset > (ulong) Length)
                {
                    return list;
                }
                Seek((long) footer.DirectoryOffset, SeekOrigin.Begin);
                buffer = new byte[Marshal.SizeOf(typeof(EntryHeader))];
                Read(buffer, 0, buffer.Length);
                var entryHeader = GetStruct<EntryHeader>(buffer);
                // Offset zero marks the end of the list, and that final header is not added. For
                // example, headers with Offsets 16, 200 and 0 give two entries.
                while (entryHeader.Offset != 0u)
                {
                    list.Add(entryHeader);
                    // A partial header at the end of the file stops the walk without being added.
                    if (Read(buffer, 0, buffer.Length) != buffer.Length)
                    {
                        break;
                    }
                    entryHeader = GetStruct<EntryHeader>(buffer);
                }
            }
            catch (IOException e)
            {

                throw new CapException(e.Message, e);
            }


            return list;
            
        }

        /// <summary>
        /// 24 bytes when marshaled; read at the start of an .opt file.
        /// </summary>
        public struct OptHeader
        {
            public ulong Magic;
            public ulong InputSize;
            public uint Version;
            public uint CompressionType;
        }

        public enum OptCompressionKind
        {
            None = 0,
            Lz4 = 1
        }

        /// <summary>
        /// Comes before each compressed block. A zero in either field ends the loop in
        /// DecompressOpt.
        /// </summary>
        public struct OptBlockHeader
        {
            public uint CompressedSize;
            public uint UncompressedSize;
        }



        /// <summary>
        /// 16 bytes at the start of a .cap file. The constructors check only Magic.
        /// </summary>
        public struct CapHeader
        {
            public ulong Magic;
            public uint Version;
            public uint CompressionType;
        }

        /// <summary>
        /// Stored in the last 32 bytes of a .cap file. GetDirectory reads only DirectoryOffset from
        /// it.
        /// </summary>
        public struct CapFooter
        {
            public ulong MetadataMagic;
            public int MetadataSize; // unused
            public ulong DirectoryOffset;
            public ulong OperationCount; // unused
        }

        public enum CompressionKind
        {
            Lzo = 1,
            None = 0,
        }

        /// <summary>
        /// Numbered 0 to 7 in declaration order and compared with EntryHeader.EntryType: Registry
        /// is 0, Map 1, Service 4 and Printer 7. Reordering or inserting members changes how files
        /// are read.
        /// </summary>
        public enum EntryKind
        {
            Registry,
            Map,
            Com,
            Fork,
            Service,
            PrinterDriver,
            PrinterPort,
            Printer,
        }

        /// <summary>
        /// 24 bytes when marshaled. Offset points at a copy of this header in the file, and the
        /// entry's payload follows that copy directly.
        /// </summary>
        public struct EntryHeader
        {
            public readonly uint EntryType;
            public readonly ulong DataSize;
            public readonly ulong Offset;
        }

        /// <summary>
        /// GetMapEntry fills this field by field rather than marshaling it from bytes, so the
        /// LPWStr attributes do not affect reading. The size fields are byte counts taken from the
        /// file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MapEntry
        {
            public uint link_kind;
            public uint kind;
            public uint target_size;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string target_path;
            public uint orig_path_size;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string orig_path;
        };

        public enum MapKind
        {
            File, 
            Directory
        };

        /// <summary>
        /// Cast from MapEntry.link_kind to build the display text in GetEntries.
        /// </summary>
        public enum LinkKind
        {
            None, // Unused
            Soft, // Unused
            Hard, 
            Shortcut, 
            Copy,
            FileLog
        };

        /// <summary>
        /// Declared in the order GetRegistryEntry reads the payload, including value_name before
        /// key_name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct RegistryEntry
        {
            public uint operation;
            public uint data_type;
            public uint key_name_size;
            public uint value_name_size;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string value_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string key_name;
            public ulong data_size;
            public byte[] data;
        };

        /// <summary>
        /// The numbers follow the Windows registry value types, such as REG_SZ 1, REG_DWORD 4 and
        /// REG_QWORD 11. The alias pairs share values, so Enum.ToString for 4 or 11 may give either
        /// name.
        /// </summary>
        public enum RegKind
        {
            None = 0,
            Dword = 4,
            Qword = 11,
            Binary = 3,
            String = 1,
            MultiString = 7,
            QwordLittleend = 11,
            DwordLittlened = 4,
            DwordBigend = 5,
            ExpandSz = 2,
            Link = 6,
        };

        /// <summary>
        /// Values 0 to 4. The check in GetRegistryEntry uses SetKeySecurity as its upper bound, so
        /// a member added after it is still rejected until that check changes.
        /// </summary>
        public enum RegOperationKind
        {
            Create,
            SetValue,
            DeleteKey,
            DeleteKeyValue,
            SetKeySecurity,
        };

        /// <summary>
        /// Layout for Com entries, which GetEntries does not decode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ComEntry
        {
            public uint CommandSize;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Command;
        };

        /// <summary>
        /// Layout for Fork entries, which GetEntries does not decode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ForkEntry
        {
            public uint ChildPid;
            public uint ChildNameSize;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ChildName;
        };

        /// <summary>
        /// Filled by GetServiceEntry in declaration order: the ten uint32 fields, then seven
        /// strings whose byte counts are the last seven of those fields.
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

            [MarshalAs(UnmanagedType.LPWStr)]
            public string service_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string display_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string binary_path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string load_order_group;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string dependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string service_start_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string password;
        };

        /// <summary>
        /// The fixed part matches the read order in GetPrinterEntry: thirteen uint32 fields, then
        /// eight uint64 fields.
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

            [MarshalAs(UnmanagedType.LPWStr)]
            public string server_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string printer_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string share_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string port_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string driver_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string comment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string location;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string sep_file;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string print_processor;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string data_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string parameters;

            public PrinterPortEntry port;
            public Acl dacl;
            public DEVMODE dev_mode;

        };

        /// <summary>
        /// Same field layout as the 8-byte Win32 ACL header.
        /// </summary>
        public struct Acl
        {
            public byte AclRevision; // unused
            public byte Sbz1; // unused
            public ushort AclSize;
            public ushort AceCount;
            public ushort Sbz2; // unused
        };

        /// <summary>
        /// With PrinterBufSize at 128, each ByValTStr string is marshaled as 128 UTF-16 characters,
        /// or 256 bytes. The five strings plus port_type take 1284 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PrinterPortEntry
        {

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string port_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_environemnt;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_dll;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string description;
            public uint port_type;
        };

        /// <summary>
        /// Two 32-bit coordinates, 8 bytes in all. In DEVMODE it overlaps dmOrientation through
        /// dmPaperWidth.
        /// </summary>
        public struct POINTL
        {
            public int x;
            public int y;
        }
        /// <summary>
        /// A character count, not a byte count, for each PrinterPortEntry string.
        /// </summary>
        protected const int PrinterBufSize = 128;

        /// <summary>
        /// Explicit offsets let printer fields and display fields share bytes, like the unions in
        /// the Win32 DEVMODE. The 64 added to each offset is the 32 UTF-16 characters of
        /// dmDeviceName.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            public const int CCHDEVICENAME = 32;
            public const int CCHFORMNAME = 32;

            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;

            [FieldOffset(64 + 0)]
            public Int16 dmSpecVersion;

            [FieldOffset(64 + 2)]
            public Int16 dmDriverVersion;

            [FieldOffset(64 + 4)]
            public Int16 dmSize; // size of structure

            [FieldOffset(64 + 6)]
            public Int16 dmDriverExtra; // printer driver private members in bytes.

            [FieldOffset(64 + 8)]
            public DM dmFields;


            [FieldOffset(64 + 12)]
            public Int16 dmOrientation;

            [FieldOffset(64 + 14)]
            public Int16 dmPaperSize;

            [FieldOffset(64 + 16)]
            public Int16 dmPaperLength;

            [FieldOffset(64 + 18)]
            public Int16 dmPaperWidth;

            [FieldOffset(64 + 20)]
            public Int16 dmScale;

            [FieldOffset(64 + 22)]
            public Int16 dmCopies;

            [FieldOffset(64 + 24)]
            public Int16 dmDefaultSource;

            [FieldOffset(64 + 26)]
            public Int16 dmPrintQuality;

            /// <summary>
            /// Overlaps dmOrientation through dmPaperWidth. Which set is meaningful depends on the
            /// device type and dmFields.
            /// </summary>
            [FieldOffset(64 + 12)]
            public POINTL dmPosition;

            /// <summary>
            /// Overlaps dmScale and dmCopies.
            /// </summary>
            [FieldOffset(64 + 20)]
            public Int32 dmDisplayOrientation;

            /// <summary>
            /// Overlaps dmDefaultSource and dmPrintQuality.
            /// </summary>
            [FieldOffset(64 + 24)]
            public Int32 dmDisplayFixedOutput;

            [FieldOffset(64 + 28)]
            public Int16 dmColor;

            [FieldOffset(64 + 30)]
            public Int16 dmDuplex;

            [FieldOffset(64 + 32)]
            public Int16 dmYResolution;

            [FieldOffset(64 + 34)]
            public Int16 dmTTOption;

            [FieldOffset(64 + 36)]
            public Int16 dmCollate;

            /// <summary>
            /// Like dmDeviceName, this is 32 UTF-16 characters, or 64 bytes.
            /// </summary>
            [FieldOffset(64 + 40)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;

            [FieldOffset(64 + 102)]
            public Int16 dmLogPixels;

            [FieldOffset(64 + 104)]
            public Int32 dmBitsPerPel;

            [FieldOffset(64 + 108)]
            public Int32 dmPelsWidth;

            [FieldOffset(64 + 112)]
            public Int32 dmPelsHeight;

            [FieldOffset(64 + 116)] // conflicting entries
            public Int32 dmDisplayFlags;

            [FieldOffset(64 + 116)] // conflicting entries
            public Int32 dmNup;

            [FieldOffset(64 + 120)]
            public Int32 dmDisplayFrequency;
        }

        /// <summary>
        /// Bits for dmFields that mark which DEVMODE members hold valid values, matching the Win32
        /// DM_ constants.
        /// </summary>
        [Flags]
        public enum DM : Int32
        {
            Orientation = 0x00000001,
            PaperSize = 0x00000002,
            PaperLength = 0x00000004,
            PaperWidth = 0x00000008,
            Scale = 0x00000010,
            Position = 0x00000020,
            NUP = 0x00000040,
            DisplayOrientation = 0x00000080,
            Copies = 0x00000100,
            DefaultSource = 0x00000200,
            PrintQuality = 0x00000400,
            Color = 0x00000800,
            Duplex = 0x00001000,
            YResolution = 0x00002000,
            TTOption = 0x00004000,
            Collate = 0x00008000,
            FormName = 0x00010000,
            LogPixels = 0x00020000,
            BitsPerPixel = 0x00040000,
            PelsWidth = 0x00080000,
            PelsHeight = 0x00100000,
            DisplayFlags = 0x00200000,
            DisplayFrequency = 0x00400000,
            ICMMethod = 0x00800000,
            ICMIntent = 0x01000000,
            MediaType = 0x02000000,
            DitherType = 0x04000000,
            PanningWidth = 0x08000000,
            PanningHeight = 0x10000000,
            DisplayFixedOutput = unchecked((int)0x20000000),
        }

    }


}
