/*
 * Reads capture (CAP) files, and LZ4-compressed .opt containers that expand to one, and turns
 * their entries into map, registry, service, printer-driver and printer records. After a header
 * whose magic is checked comes a chain of entry headers, each followed by type-specific data, and
 * reading stops when a header's Offset is zero or not below the stream length. GetEntriesByType
 * collects the records into lists. Process instead hands each record to an ICapProcessor between
 * StartProcessing and CompleteProcessing, after reading the footer and JSON metadata at the end of
 * the file. The typed readers consume fields in a fixed order, and the map, printer-driver and
 * printer readers rewrite stored paths under this file's own root, which is found with CapRegex
 * and kept in two fields shared by every entry one instance reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using LZ4Sharp;
using Newtonsoft.Json;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.VirtualReg;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// One instance serves one file path. The two root fields below persist across calls, so once a
    /// map entry has set them, the rewrite they drive applies to every later map entry read by the
    /// same instance.
    /// </summary>
    public class AdvancedCapReader
    {
        /// <summary>
        /// Matches a drive-rooted path up to a directory segment that follows a date stamp with
        /// "UTC" and a later hyphen with digits. The match ends at that segment's backslash, and
        /// the lookahead rejects a match whose next text is the appinstall.cap name. Used for this
        /// file's root and for roots stored in map targets.
        /// </summary>
        public static readonly Regex CapRegex = new Regex(@"\w:\\.*\d{4}-\d{2}-\d{2}UTC.*-\d*\\(?!appinstall.cap)", RegexOptions.Compiled);
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _filePath;
        /// <summary>
        /// Root matched from _filePath. Set by GetMapEntry together with _targetMatch, or alone by
        /// SetSourceMatchFromFilePath when a printer or printer-driver entry is read. Once
        /// non-empty it is never changed.
        /// </summary>
        private string _sourceMatch = String.Empty;
        /// <summary>
        /// Root matched from the first map target path that matches CapRegex while _filePath
        /// matches too. Later map targets have this prefix replaced by _sourceMatch.
        /// </summary>
        private string _targetMatch = String.Empty;

        public AdvancedCapReader(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Returns the matched root prefix of redirectPath, or an empty string when the path has no
        /// such root, so callers test for empty rather than null.
        /// </summary>
        public static string GetCapRootDir(string redirectPath)
        {
            var match = CapRegex.Match(redirectPath);

            if (match.Success)
            {
                return match.Value;
            }

            return String.Empty;
        }

        /// <summary>
        /// Reads the whole file once and sorts each entry into one of five lists by its EntryType.
        /// The lists are assigned to the out parameters only after the file mapping is closed. If
        /// an exception escapes, the caller receives no lists. Unlike Process, this path never
        /// reads the footer or metadata.
        /// </summary>
        public void GetEntriesByType(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries, 
            out List<ServiceEntry> serviceEntries, out List<PrinterDriverEntry> printerDriverEntries,
            out List<PrinterEntry> printerEntries)
        {
            // Built locally so that the out parameters are assigned in one place after the stream
            // is disposed.
            var mapEntryList = new List<MapEntry>();
            var registryEntryList = new List<RegistryEntry>();
            var serviceEntryList = new List<ServiceEntry>();
            var printerDriverEntryList = new List<PrinterDriverEntry>();
            var printerEntryList = new List<PrinterEntry>();

            // Mono maps a backslash in a path to its separator for FileStream only (no change on Windows).
            using (var mmf = MemoryMappedFile.CreateFromFile(_filePath.Replace('\\', Path.DirectorySeparatorChar), FileMode.Open))
            {
                // The view stream covers the mapped file. For an .opt file it is replaced below by
                // the expanded in-memory copy.
                using (var fileStream = mmf.CreateViewStream())
                {
                    Stream inputStream = fileStream;

                    // The extension test is case-insensitive because of ToLower, so ".OPT" also
                    // selects decompression.
                    if (_filePath.ToLower().EndsWith(".opt"))
                    {
                        var outputStream = new MemoryStream();
                        
                        // Expands every LZ4 block into outputStream, which ends positioned after
                        // the last written byte.
                        DecompressOpt(inputStream, outputStream);

                        inputStream = outputStream;
                        // Rewind needed: without it, the header read below would start at the end
                        // of the expanded data.
                        inputStream.Seek(0, SeekOrigin.Begin);
                    }
                    
                    // Reading the header advances the stream past it, so the first entry header is
                    // read directly after it.
                    if (GetHeader(inputStream).Magic != CapFileStream.CapMagic)
                        throw new CapException("Invalid CAP file specified. Unable to read CAP contents.");

                    // The entry header size comes from the marshalled struct, so its layout
                    // defines how many bytes each header takes.
                    var nextHeaderBytes = new byte[Marshal.SizeOf(typeof (CapFileStream.EntryHeader))];
                    inputStream.Read(nextHeaderBytes, 0, nextHeaderBytes.Length);
                    
                    var nextHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(nextHeaderBytes);
                    
                    // The loop stops on a zero Offset or one at or past the stream length. Each
                    // branch must leave the stream at the next entry header, since the loop reads
                    // the following header from the current position.
                    while (nextHeader.Offset > 0 && nextHeader.Offset < (ulong) inputStream.Length)
                    {
                        // EntryType is cast to EntryKind and compared branch by branch. A value
                        // matching no branch falls through to the skip below.
                        if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Map)
                        {
                            var mapEntry = GetMapEntry(inputStream, nextHeader);

                            mapEntryList.Add(mapEntry);
                        }
                        else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Registry)
                        {
                            var registryEntry = GetRegistryEntry(inputStream, nextHeader);

                            registryEntryList.Add(registryEntry);
                        }
                        else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Service)
                        {
                            Logger.Debug("Reading service entry.");

                            var service = GetServiceEntry(inputStream, nextHeader);
                            serviceEntryList.Add(service);
                        }
                        else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.PrinterDriver)
                        {
                            Logger.Debug("Reading printer driver entry.");

                            var driver = GetPrinterDriverEntry(inputStream, nextHeader);
                            printerDriverEntryList.Add(driver);
                        }
                        else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Printer)
                        {
                            Logger.Debug("Reading printer entry.");

                            var printer = GetPrinterEntry(inputStream, nextHeader);
                            printerEntryList.Add(printer);
                        }
                        else
                        {
                            // Unknown entry types are skipped by their DataSize, so newer types do
                            // not break older readers. The typed readers advance by the fields they
                            // parse (a registry entry of unknown operation by its DataSize).
                            inputStream.Seek((long) nextHeader.DataSize, SeekOrigin.Current);
                        }

                        // A fresh zero-filled buffer each time: at the end of the stream Read
                        // copies nothing, so the header decodes with Offset 0 and the loop ends.
                        nextHeaderBytes = new byte[Marshal.SizeOf(typeof (CapFileStream.EntryHeader))];
                        inputStream.Read(nextHeaderBytes, 0, nextHeaderBytes.Length);

                        nextHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(nextHeaderBytes);
                    }
                }
            }

            // regEntries and registryEntryList are the same list, so the sort below reorders what
            // the caller receives. Key sizes 40, 20 and 20 with operations 1, 3 and 1 come out as
            // (20,1), (20,3), (40,1): ascending key_name_size, ties by operation.
            mapEntries = mapEntryList;
            regEntries = registryEntryList;
            serviceEntries = serviceEntryList;
            printerDriverEntries = printerDriverEntryList;
            printerEntries = printerEntryList;

            // Sort these items in the list in a way that larger keys (specifically Wow6432Nodes) are processed after smaller keys.
            regEntries.Sort((first, second) => first.key_name_size < second.key_name_size ? -1 : 
                first.key_name_size > second.key_name_size ? 1 : first.operation.CompareTo(second.operation));
        }

        //kitchen sink, processes everything it reads
        public void Process(ICapProcessor processor, bool ignoreDeps=false)
        {
            // Reads the file, sends its metadata and then each entry to processor in file order,
            // and calls CompleteProcessing at the end. The file is loaded fully into memory first,
            // so the footer can be read before the entry chain.
            using (var fileStream = new FileStream(_filePath, FileMode.Open))
            {
                // Any failure while reading or processing is logged with the path and rethrown.
                // CompleteProcessing is then never called, so a processor sees StartProcessing
                // without a matching completion.
                try
                {
                    // The MemoryStream holds the whole file. Its length equals the file length,
                    // which GetFooterAndMetadata relies on when it takes its positions from the
                    // file on disk.
                    using (var inputStream = new MemoryStream(fileStream.ReadEntireStream(1048576)))
                    {
                        Stream readStream = inputStream;

                        if (_filePath.ToLower().EndsWith(".opt"))
                        {
                            var outputStream = new MemoryStream();
                            
                            DecompressOpt(readStream, outputStream);

                            readStream = outputStream;
                            readStream.Seek(0, SeekOrigin.Begin);
                        }

                        CapMetadata metadata;
                        // Runs before the header read, because it seeks to the end of the stream
                        // and then returns it to position 0 for the header.
                        GetFooterAndMetadata(_filePath, readStream, out metadata);

                        if (metadata != null)
                        {
                            Logger.DebugFormat("Stream opened for CAP: {0}. Metadata is present. Name: {1}. ID: {2}. Dependent CAPS: {3}",
                                _filePath, metadata.Name, metadata.Id, metadata.DependentCaps?.Count);
                        }

                        // With ignoreDeps set, the processor receives null metadata, just as for a
                        // file without metadata, even when metadata was read.
                        processor.StartProcessing(_filePath, ignoreDeps ? null : metadata);

                        // The header check happens after StartProcessing, so an invalid file
                        // throws after the processor has already been started.
                        if (GetHeader(readStream).Magic != CapFileStream.CapMagic)
                            throw new CapException("Invalid CAP file specified. Unable to read CAP contents.");

                        var nextHeaderBytes = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
                        readStream.Read(nextHeaderBytes, 0, nextHeaderBytes.Length);
                        var nextHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(nextHeaderBytes);

                        // Same termination rule as GetEntriesByType: a zero Offset, produced by a
                        // read at the end of the stream, ends the chain.
                        while (nextHeader.Offset > 0 && nextHeader.Offset < (ulong) readStream.Length)
                        {
                            if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Map)
                            {
                                var mapEntry = GetMapEntry(readStream, nextHeader);
                                processor.ProcessMap(mapEntry);
                            }

                            else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Registry)
                            {
                                var registryEntry = GetRegistryEntry(readStream, nextHeader);
                                processor.ProcessRegistry(registryEntry);
                            }

                            else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Service)
                            {
                                Logger.Debug("Reading service entry.");

                                var service = GetServiceEntry(readStream, nextHeader);
                                processor.ProcessService(service);
                            }

                            else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.PrinterDriver)
                            {
                                Logger.Debug("Reading printer driver entry.");

                                var driver = GetPrinterDriverEntry(readStream, nextHeader);
                                processor.ProcessPrinterDriver(driver);
                            }

                            else if ((CapFileStream.EntryKind) nextHeader.EntryType == CapFileStream.EntryKind.Printer)
                            {
                                Logger.Debug("Reading printer entry.");

                                var printer = GetPrinterEntry(readStream, nextHeader);
                                processor.ProcessPrinter(printer);
                            }

                            else
                            {
                                // Unknown entry types are skipped by their DataSize so that the
                                // next header lines up.
                                readStream.Seek((long) nextHeader.DataSize, SeekOrigin.Current);
                            }

                            // Fresh zeroed buffer, so a read at the end of the stream yields
                            // Offset 0 and stops the loop.
                            nextHeaderBytes = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
                            readStream.Read(nextHeaderBytes, 0, nextHeaderBytes.Length);

                            nextHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(nextHeaderBytes);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception text includes the full exception, stack trace included, before
                    // it is rethrown unchanged.
                    Logger.Error($"Error when reading CAP file: {_filePath}. Can not activate CAP. Error: {e}");
                    throw;
                }
            }
            
            // Reached only on success, after the file and memory streams have been disposed.
            processor.CompleteProcessing();

            Logger.Debug("Processing CAP path: " + _filePath + " completed.");
        }

        /// <summary>
        /// Reads the 28-byte footer at the end of the stream and, when its magic matches and the
        /// size fits, the UTF-16 JSON metadata just before it. Positions come from the length of
        /// the file on disk, not from the stream, except for an .opt file, whose expanded stream is
        /// longer than the file. The stream is left at position 0 on success. An empty file returns a default
        /// footer with metadata null and does not move the stream.
        /// </summary>
        public static CapFooter GetFooterAndMetadata(string capFilePath, Stream sourceStream, out CapMetadata metadata)
        {
            // Stays null on every path where no valid metadata block is found, including the
            // empty-file return.
            metadata = null;

            // capFooter is assigned inside the try, and every catch path throws, so the return at
            // the end only sees an assigned value.
            CapFooter capFooter;

            // Mono maps a backslash in a path to its separator for FileStream only (no change on Windows).
            var capFileSize = capFilePath.ToLower().EndsWith(".opt") ? sourceStream.Length : new FileInfo(capFilePath.Replace('\\', Path.DirectorySeparatorChar)).Length;

            // A zero size returns a default CapFooter, whose MetadataMagic is 0, without seeking,
            // so callers tell this case apart by the magic or by the null metadata.
            if (capFileSize == 0)
            {
                Logger.Debug("Unable to determine the size of the file at path: " + capFilePath + 
                    ". Unable to retreive footer and metadata.");
                return new CapFooter();
            }

            Logger.Debug(String.Format("Size of input CAP: {0} bytes.", capFileSize));

            try
            {
                // The footer is 8 + 4 + 8 + 8 = 28 bytes: magic, metadata size, directory offset
                // and operation count, read in that order.
                const int footerSize = 28;

                // For a 1000-byte file this seeks to 972, so the four fields end exactly at the
                // last byte.
                sourceStream.Seek(capFileSize - footerSize, SeekOrigin.Begin);

                // The BinaryReader is left undisposed, because disposing it would close
                // sourceStream, which the caller keeps using.
                var footerBinReader = new BinaryReader(sourceStream, Encoding.Unicode);

                Logger.Debug(String.Format("Cap file position set to: {0}. Reading metadata contents.", 
                    sourceStream.Position));

                capFooter = new CapFooter
                {
                    MetadataMagic = footerBinReader.ReadUInt64(),
                    MetadataSize = footerBinReader.ReadInt32(),
                    DirectoryOffset = footerBinReader.ReadUInt64(),
                    OperationCount = footerBinReader.ReadUInt64(),
                };

                Logger.DebugFormat("Footer information: Magic: {0}. MetaSize: {1}. DirOffset: {2}. OpCount: {3}",
                    capFooter.MetadataMagic.ToString("X"), capFooter.MetadataSize, capFooter.DirectoryOffset, capFooter.OperationCount);

                // Metadata is read only when the footer magic equals the CAP magic and the size is
                // positive and fits before the footer. For a 1000-byte file the size may be at
                // most 972.
                if (capFooter.MetadataMagic == CapFileStream.CapMagic && capFooter.MetadataSize > 0 &&
                    capFooter.MetadataSize <= capFileSize - footerSize)
                {
                    // The metadata ends where the footer starts. For a 1000-byte file with
                    // MetadataSize 200 it occupies bytes 772 through 971.
                    sourceStream.Seek(capFileSize - (footerSize + capFooter.MetadataSize), SeekOrigin.Begin);

                    var metadataBytes = new byte[capFooter.MetadataSize];
                    sourceStream.Read(metadataBytes, 0, metadataBytes.Length);
                    // The bytes are decoded as UTF-16 and then parsed as JSON. A parse failure
                    // reaches the general catch below and leaves as a CapException.
                    metadata = JsonConvert.DeserializeObject<CapMetadata>(Encoding.Unicode.GetString(metadataBytes));
                }
                else
                {
                    Logger.Debug("No metadata is present in CAP: " + capFilePath + ".");
                }

                // Reset so that the caller's next read starts at the CAP header.
                sourceStream.Seek(0, SeekOrigin.Begin);
            }
            catch (IOException ioErr)
            {
                // Both catch blocks wrap the error in CapException with the same message, so
                // callers handle a single exception type whether the failure came from I/O,
                // seeking or JSON.
                Logger.DebugFormat("Error in getting footer and metadata from CAP: {0}. Error: {1}", capFilePath, ioErr);

                throw new CapException(ioErr.Message, ioErr);
            }
            catch (Exception e)
            {
                Logger.DebugFormat("Error in getting footer and metadata from CAP: {0}. Error: {1}", capFilePath, e);

                throw new CapException(e.Message, e);
            }

            return capFooter;
        }

        /// <summary>
        /// Expands an .opt stream: an OptHeader with its own magic, then blocks that each have a
        /// header giving compressed and uncompressed sizes followed by the compressed bytes. Each
        /// block is decompressed separately and appended to outputStream in order.
        /// </summary>
        public void DecompressOpt(Stream inputStream, Stream outputStream)
        {
            // Reading the OptHeader advances inputStream to the first block header.
            if (GetOptHeader(inputStream).Magic != CapFileStream.OptMagic)
                throw new CapException("Invalid OPT file specified for input.");

            CapFileStream.OptBlockHeader blockHead;

            // A block header with either size at zero ends the loop. At the end of the input the
            // header buffer stays zeroed, which also ends it.
            while ((blockHead = GetOptBlockHeader(inputStream)).CompressedSize != 0 &&
                blockHead.UncompressedSize != 0)
            {
                // Rejects a block claiming more compressed bytes than remain, before a buffer of
                // that size is allocated.
                EnsureAvailable(inputStream, blockHead.CompressedSize);

                var compressedBuffer = new byte[blockHead.CompressedSize];
                
                inputStream.Read(compressedBuffer, 0, compressedBuffer.Length);

                // Only the compressed bytes are passed in. UncompressedSize is used solely as a
                // loop-termination test.
                var uncompressedBuffer = LZ4Sharp.LZ4.Decompress(compressedBuffer);
                outputStream.Write(uncompressedBuffer, 0, uncompressedBuffer.Length);
            }
        }

        /// <summary>
        /// Reads one CapHeader's worth of bytes from the current position and marshals them into
        /// the struct. I/O errors are rethrown as CapFileStream.CapException.
        /// </summary>
        public CapFileStream.CapHeader GetHeader(Stream sourceStream)
        {
            CapFileStream.CapHeader capHeader;

            try
            {
                var headerBytes = new byte[Marshal.SizeOf(typeof (CapFileStream.CapHeader))];

                sourceStream.Read(headerBytes, 0, headerBytes.Length);

                capHeader = CapFileStream.GetStruct<CapFileStream.CapHeader>(headerBytes);
            }
            catch (IOException e)
            {
                throw new CapFileStream.CapException(e.Message, e);
            }

            return capHeader;
        }

        /// <summary>
        /// Reads a map entry: link kind, kind, a length-prefixed target path, then a
        /// length-prefixed original path. Afterwards the target path's stored root may be replaced
        /// by this file's root.
        /// </summary>
        public MapEntry GetMapEntry(Stream stream, CapFileStream.EntryHeader header)
        {
            var mapEntry = new MapEntry();

            // The reader is left undisposed, since disposing it would close the shared stream.
            // BinaryReader reads primitives straight from the stream, so its reads and the direct
            // stream.Read calls stay in order.
            var binReader = new BinaryReader(stream, Encoding.Unicode);
            mapEntry.link_kind = binReader.ReadUInt32();
            mapEntry.kind = binReader.ReadUInt32();
            mapEntry.target_size = binReader.ReadUInt32();

            // The target size is checked against the remaining bytes before allocating, so a
            // corrupt length throws CapException and does not allocate a huge buffer.
            EnsureAvailable(stream, mapEntry.target_size);
            var pathBytes = new byte[mapEntry.target_size];
            stream.Read(pathBytes, 0, pathBytes.Length);
            mapEntry.target_path = pathBytes.StringFromBytes();
            // The original path's size comes after the target path bytes, so the target bytes must
            // be consumed first.
            mapEntry.orig_path_size = binReader.ReadUInt32();

            EnsureAvailable(stream, mapEntry.orig_path_size);
            pathBytes = new byte[mapEntry.orig_path_size];
            stream.Read(pathBytes, 0, pathBytes.Length);
            mapEntry.orig_path = pathBytes.StringFromBytes();

            // Root detection runs until both roots are known. A printer entry may already have set
            // _sourceMatch, and the pair is stored only when the target path and _filePath both
            // match.
            if (_sourceMatch == string.Empty || _targetMatch == string.Empty)
            {
                var targetMatch = CapRegex.Match(mapEntry.target_path);

                if (targetMatch.Success)
                {
                    var sourceMatch = CapRegex.Match(_filePath);

                    if (sourceMatch.Success)
                    {
                        _targetMatch = targetMatch.Value;
                        _sourceMatch = sourceMatch.Value;
                    }
                }
            }

            // No replacement happens while no stored root was found (a printer entry may have set
            // _sourceMatch alone). Replace with an empty old value would throw.
            if (_targetMatch != string.Empty && _sourceMatch != _targetMatch)
            {
                // If the target is stored under root A and this file lives under root B, every
                // occurrence of A in the target path becomes B. With equal roots the path is left
                // unchanged.
                mapEntry.target_path = mapEntry.target_path.Replace(_targetMatch, _sourceMatch);
            }

            return mapEntry;
        }

        /// <summary>
        /// Reads one OPT block header from the current position. I/O errors are wrapped in
        /// CapException.
        /// </summary>
        public CapFileStream.OptBlockHeader GetOptBlockHeader(Stream inputStream)
        {
            CapFileStream.OptBlockHeader headerInfo;

            try
            {
                var headerInfoBytes = new byte[Marshal.SizeOf(typeof (CapFileStream.OptBlockHeader))];
                inputStream.Read(headerInfoBytes, 0, headerInfoBytes.Length);

                headerInfo = CapFileStream.GetStruct<CapFileStream.OptBlockHeader>(headerInfoBytes);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
            
            return headerInfo;
        }

        /// <summary>
        /// Reads the OPT container header whose magic DecompressOpt checks. I/O errors are wrapped
        /// in CapException.
        /// </summary>
        public CapFileStream.OptHeader GetOptHeader(Stream inputStream)
        {
            CapFileStream.OptHeader optHeader;

            try
            {
                var headerBytes = new byte[Marshal.SizeOf(typeof (CapFileStream.OptHeader))];
                inputStream.Read(headerBytes, 0, headerBytes.Length);

                optHeader = CapFileStream.GetStruct<CapFileStream.OptHeader>(headerBytes);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }

            return optHeader;
        }

        /// <summary>
        /// Reads a printer-driver entry, then points its file paths under this file's root. The
        /// byte layout is fourteen UInt32 string sizes, the version, the driver date and a UInt64
        /// driver version, followed by the strings in the same order as their sizes.
        /// </summary>
        public PrinterDriverEntry GetPrinterDriverEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
        {
            var printerDriverEntry = new PrinterDriverEntry();

            var binReader = new BinaryReader(stream, Encoding.Unicode);

            Logger.Debug("(PrinterDriverEntry) Reading numeric values.");

            // The order of these reads must match the order in which the entry was written. A
            // swapped pair would shift every following field.
            printerDriverEntry.name_size = binReader.ReadUInt32();
            printerDriverEntry.environment_size = binReader.ReadUInt32();
            printerDriverEntry.driver_path_size = binReader.ReadUInt32();
            printerDriverEntry.data_file_size = binReader.ReadUInt32();
            printerDriverEntry.config_file_size = binReader.ReadUInt32();
            printerDriverEntry.help_file_size = binReader.ReadUInt32();
            printerDriverEntry.dependent_files_size = binReader.ReadUInt32();
            printerDriverEntry.monitor_name_size = binReader.ReadUInt32();
            printerDriverEntry.default_data_size = binReader.ReadUInt32();
            printerDriverEntry.previous_names_size = binReader.ReadUInt32();
            printerDriverEntry.mfg_name_size = binReader.ReadUInt32();
            printerDriverEntry.oem_url_size = binReader.ReadUInt32();
            printerDriverEntry.hardware_id_size = binReader.ReadUInt32();
            printerDriverEntry.provider_size = binReader.ReadUInt32();
            printerDriverEntry.version = binReader.ReadUInt32();
            // The high half of the date is stored before the low half.
            printerDriverEntry.driver_date.dwHighDateTime = binReader.ReadInt32();
            printerDriverEntry.driver_date.dwLowDateTime = binReader.ReadInt32();
            printerDriverEntry.driver_version = binReader.ReadUInt64();

            Logger.Debug("(PrinterDriverEntry) Reading strings.");

            // The strings follow the numeric block, each consuming exactly its declared byte size.
            printerDriverEntry.name = GetString(stream, printerDriverEntry.name_size);
            printerDriverEntry.environment = GetString(stream, printerDriverEntry.environment_size);
            printerDriverEntry.driver_path = GetString(stream, printerDriverEntry.driver_path_size);
            printerDriverEntry.data_file = GetString(stream, printerDriverEntry.data_file_size);
            printerDriverEntry.config_file = GetString(stream, printerDriverEntry.config_file_size);
            printerDriverEntry.help_file = GetString(stream, printerDriverEntry.help_file_size);
            // A multi-string, read whole: GetString ends at the first NUL.
            EnsureAvailable(stream, printerDriverEntry.dependent_files_size);
            printerDriverEntry.dependent_files = Encoding.Unicode.GetString(binReader.ReadBytes((int) printerDriverEntry.dependent_files_size));
            printerDriverEntry.monitor_name = GetString(stream, printerDriverEntry.monitor_name_size);
            printerDriverEntry.default_data = GetString(stream, printerDriverEntry.default_data_size);
            printerDriverEntry.previous_names = GetString(stream, printerDriverEntry.previous_names_size);
            printerDriverEntry.mfg_name = GetString(stream, printerDriverEntry.mfg_name_size);
            printerDriverEntry.oem_url = GetString(stream, printerDriverEntry.oem_url_size);
            printerDriverEntry.hardware_id = GetString(stream, printerDriverEntry.hardware_id_size);
            printerDriverEntry.provider = GetString(stream, printerDriverEntry.provider_size);

            // Fills _sourceMatch from _filePath if no entry has set it yet. _targetMatch is left
            // untouched.
            SetSourceMatchFromFilePath();

            // Without a root, the entry is returned with its paths and sizes as read.
            if (String.IsNullOrEmpty(_sourceMatch))
            {
                Logger.Error("Could not determine current CAP redirect path. Unable to fix printer driver path information.");
                return printerDriverEntry;
            }

            // Only these four paths and the dependent files are redirected. Name, environment and
            // the other strings keep their stored values.
            printerDriverEntry.driver_path = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.driver_path);
            printerDriverEntry.data_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.data_file);
            printerDriverEntry.config_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.config_file);
            printerDriverEntry.help_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.help_file);

            // The stored multi-string is split into single file names so that each one can be
            // redirected separately.
            var dependentFiles = VirtualRegValue.ToMultiString(printerDriverEntry.dependent_files.GetBytes());

            var fixedDependents = new List<string>();

            foreach (var dependent in dependentFiles)
            {
                fixedDependents.Add(VirtualFsEntry.GetRedirectPath(_sourceMatch, dependent));
            }

            // Repacked into one multi-string, whose size is recomputed below together with the
            // four paths.
            printerDriverEntry.dependent_files = VirtualRegManager.StringArrayToMultiString(fixedDependents);

            // The sizes follow the rewritten strings: AdvancedCapWriter writes an entry by them (a
            // capture exports the printer drivers it installed).
            printerDriverEntry.driver_path_size = printerDriverEntry.driver_path.GetByteCount();
            printerDriverEntry.data_file_size = printerDriverEntry.data_file.GetByteCount();
            printerDriverEntry.config_file_size = printerDriverEntry.config_file.GetByteCount();
            printerDriverEntry.help_file_size = printerDriverEntry.help_file.GetByteCount();
            printerDriverEntry.dependent_files_size = printerDriverEntry.dependent_files.GetByteCount();

            return printerDriverEntry;
        }

        /// <summary>
        /// Reads a printer entry. The layout is two presence flags and eleven string sizes as
        /// UInt32, eight UInt64 counters, the strings, five fixed-size port buffers, the port type,
        /// and then, depending on the flags, an ACL header and a DEVMODE block. The processor and
        /// monitor DLL paths are then rebuilt under this file's root.
        /// </summary>
        public PrinterEntry GetPrinterEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
        {
            var printerEntry = new PrinterEntry();

            var binReader = new BinaryReader(stream, Encoding.Unicode);

            Logger.Debug("(PrinterEntry) Reading numeric values.");

            // dacl_present and devmode_present later decide whether the ACL and DEVMODE blocks
            // exist. Only the value 1 means present.
            printerEntry.dacl_present = binReader.ReadUInt32();
            printerEntry.devmode_present = binReader.ReadUInt32();
            printerEntry.server_name_size = binReader.ReadUInt32();
            printerEntry.printer_name_size = binReader.ReadUInt32();
            printerEntry.share_name_size = binReader.ReadUInt32();
            printerEntry.port_name_size = binReader.ReadUInt32();
            printerEntry.driver_name_size = binReader.ReadUInt32();
            printerEntry.comment_size = binReader.ReadUInt32();
            printerEntry.location_size = binReader.ReadUInt32();
            printerEntry.sep_file_size = binReader.ReadUInt32();
            printerEntry.print_processor_size = binReader.ReadUInt32();
            printerEntry.data_type_size = binReader.ReadUInt32();
            printerEntry.parameters_size = binReader.ReadUInt32();
            // Eight UInt64 values follow the sizes, 64 bytes in all, before the first string.
            printerEntry.attributes = binReader.ReadUInt64();
            printerEntry.priority = binReader.ReadUInt64();
            printerEntry.default_priority = binReader.ReadUInt64();
            printerEntry.start_time = binReader.ReadUInt64();
            printerEntry.until_time = binReader.ReadUInt64();
            printerEntry.status = binReader.ReadUInt64();
            printerEntry.jobs = binReader.ReadUInt64();
            printerEntry.average_ppm = binReader.ReadUInt64();

            Logger.Debug("(PrinterEntry) Reading string values.");

            // The strings are read in the same order as their size fields.
            printerEntry.server_name = GetString(stream, printerEntry.server_name_size);
            printerEntry.printer_name = GetString(stream, printerEntry.printer_name_size);
            printerEntry.share_name = GetString(stream, printerEntry.share_name_size);
            printerEntry.port_name = GetString(stream, printerEntry.port_name_size);
            printerEntry.driver_name = GetString(stream, printerEntry.driver_name_size);
            printerEntry.comment = GetString(stream, printerEntry.comment_size);
            printerEntry.location = GetString(stream, printerEntry.location_size);
            printerEntry.sep_file = GetString(stream, printerEntry.sep_file_size);
            printerEntry.print_processor = GetString(stream, printerEntry.print_processor_size);
            printerEntry.data_type = GetString(stream, printerEntry.data_type_size);
            printerEntry.parameters = GetString(stream, printerEntry.parameters_size);

            Logger.Debug("(PrinterEntry) Reading printer port information.");

            // Each port field takes exactly AdvancedCapWriter.PrinterBufferSize bytes regardless
            // of its text, so reader and writer must share that constant.
            var byteBuffer = binReader.ReadBytes(AdvancedCapWriter.PrinterBufferSize);

            printerEntry.port.port_name = Encoding.Unicode.GetString(byteBuffer);
            printerEntry.port.port_name = printerEntry.port.port_name.TrimEnd(new[] { '\0' });

            byteBuffer = binReader.ReadBytes(AdvancedCapWriter.PrinterBufferSize);
            printerEntry.port.monitor_name = Encoding.Unicode.GetString(byteBuffer);

            // The buffers are NUL-padded UTF-16. The text is cut at the first NUL so that the
            // padding is dropped.
            var nulIndex = printerEntry.port.monitor_name.IndexOf('\0');

            if (nulIndex != -1)
            {
                printerEntry.port.monitor_name = printerEntry.port.monitor_name.Substring(0, nulIndex);
            }

            byteBuffer = binReader.ReadBytes(AdvancedCapWriter.PrinterBufferSize);
            printerEntry.port.monitor_environemnt = Encoding.Unicode.GetString(byteBuffer);
            nulIndex = printerEntry.port.monitor_environemnt.IndexOf('\0');

            if (nulIndex != -1)
            {
                printerEntry.port.monitor_environemnt = printerEntry.port.monitor_environemnt.Substring(0, nulIndex);
            }

            byteBuffer = binReader.ReadBytes(AdvancedCapWriter.PrinterBufferSize);
            printerEntry.port.monitor_dll = Encoding.Unicode.GetString(byteBuffer);
            nulIndex = printerEntry.port.monitor_dll.IndexOf('\0');

            if (nulIndex != -1)
            {
                printerEntry.port.monitor_dll = printerEntry.port.monitor_dll.Substring(0, nulIndex);
            }

            byteBuffer = binReader.ReadBytes(AdvancedCapWriter.PrinterBufferSize);
            printerEntry.port.description = Encoding.Unicode.GetString(byteBuffer);
            nulIndex = printerEntry.port.description.IndexOf('\0');

            if (nulIndex != -1)
            {
                printerEntry.port.description = printerEntry.port.description.Substring(0, nulIndex);
            }

            // The port type follows the five buffers and precedes the optional blocks.
            printerEntry.port.port_type = binReader.ReadUInt32();

            // Only the 8-byte ACL header is read: revision, Sbz1, size, ACE count and Sbz2.
            if (printerEntry.dacl_present == 1)
            {
                Logger.Debug("(PrinterEntry) Reading printer ACL information.");

                printerEntry.dacl.AclRevision = binReader.ReadByte();
                printerEntry.dacl.Sbz1 = binReader.ReadByte();
                printerEntry.dacl.AclSize = binReader.ReadUInt16();
                printerEntry.dacl.AceCount = binReader.ReadUInt16();
                printerEntry.dacl.Sbz2 = binReader.ReadUInt16();
            }

            // The DEVMODE block is read as 208 bytes in this fixed order, starting and ending the
            // string parts with 64-byte names.
            if (printerEntry.devmode_present == 1)
            {
                Logger.Debug("(PrinterEntry) Reading printer DEVMODE information.");
                // 64 bytes hold 32 UTF-16 characters. Trailing NUL padding is trimmed.
                byteBuffer = binReader.ReadBytes(64);
                printerEntry.dev_mode.dmDeviceName = Encoding.Unicode.GetString(byteBuffer);
                printerEntry.dev_mode.dmDeviceName = printerEntry.dev_mode.dmDeviceName.TrimEnd(new[] { '\0' });
                printerEntry.dev_mode.dmSpecVersion = binReader.ReadInt16();
                printerEntry.dev_mode.dmDriverVersion = binReader.ReadInt16();
                printerEntry.dev_mode.dmSize = binReader.ReadInt16();
                printerEntry.dev_mode.dmDriverExtra = binReader.ReadInt16();
                printerEntry.dev_mode.dmFields = (CapFileStream.DM)binReader.ReadInt32();
                printerEntry.dev_mode.dmOrientation = binReader.ReadInt16();
                printerEntry.dev_mode.dmPaperSize = binReader.ReadInt16();
                printerEntry.dev_mode.dmPaperLength = binReader.ReadInt16();
                printerEntry.dev_mode.dmPaperWidth = binReader.ReadInt16();
                printerEntry.dev_mode.dmScale = binReader.ReadInt16();
                printerEntry.dev_mode.dmCopies = binReader.ReadInt16();
                printerEntry.dev_mode.dmDefaultSource = binReader.ReadInt16();
                printerEntry.dev_mode.dmPrintQuality = binReader.ReadInt16();
                printerEntry.dev_mode.dmPosition.x = binReader.ReadInt32();
                printerEntry.dev_mode.dmPosition.y = binReader.ReadInt32();
                printerEntry.dev_mode.dmDisplayOrientation = binReader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFixedOutput = binReader.ReadInt32();
                printerEntry.dev_mode.dmColor = binReader.ReadInt16();
                printerEntry.dev_mode.dmDuplex = binReader.ReadInt16();
                printerEntry.dev_mode.dmYResolution = binReader.ReadInt16();
                printerEntry.dev_mode.dmTTOption = binReader.ReadInt16();
                printerEntry.dev_mode.dmCollate = binReader.ReadInt16();
                byteBuffer = binReader.ReadBytes(64);
                printerEntry.dev_mode.dmFormName = Encoding.Unicode.GetString(byteBuffer);
                printerEntry.dev_mode.dmFormName = printerEntry.dev_mode.dmFormName.TrimEnd(new[] { '\0' });
                printerEntry.dev_mode.dmLogPixels = binReader.ReadInt16();
                printerEntry.dev_mode.dmBitsPerPel = binReader.ReadInt32();
                printerEntry.dev_mode.dmPelsWidth = binReader.ReadInt32();
                printerEntry.dev_mode.dmPelsHeight = binReader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFlags = binReader.ReadInt32();
                printerEntry.dev_mode.dmNup = binReader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFrequency = binReader.ReadInt32();
            }

            // Shares the cached root with map entries. A root set here leaves _targetMatch empty,
            // so map-root detection still runs later.
            SetSourceMatchFromFilePath();

            if (String.IsNullOrEmpty(_sourceMatch))
            {
                Logger.Warn("Unable to determine current redirect path for CAP: " + _filePath + ". " +
                    "Print processor / port monitor may not be functional if the printer doesn't use system default ones.");
                // Without a root, the processor and monitor DLL names are returned as read, not as
                // paths.
                return printerEntry;
            }

            // The processor directory is looked up by the stored monitor environment, then moved
            // under this file's root.
            var processorDir = Util.Native.PrinterUtil.GetProcessorDirectory(printerEntry.port.monitor_environemnt);

            Logger.Debug("Got print processor directory: " + processorDir + ". Determining full redirect path based on: " +
                _sourceMatch + ".");

            processorDir = VirtualFsEntry.GetRedirectPath(_sourceMatch, processorDir);

            // A stored processor "abc" becomes "<redirected dir>\abc.dll", and its size is
            // recomputed to match the new string.
            printerEntry.print_processor = Path.Combine(processorDir, printerEntry.print_processor + ".dll");
            printerEntry.print_processor_size = printerEntry.print_processor.GetByteCount();
            
            // The monitor DLL is taken to live in the system directory, redirected under this
            // file's root. No size field is kept for it.
            printerEntry.port.monitor_dll = VirtualFsEntry.GetRedirectPath(_sourceMatch, Environment.SystemDirectory + @"\" + printerEntry.port.monitor_dll);

            Logger.Debug("Returning read printer entry.");
            return printerEntry;
        }

        /// <summary>
        /// Reads a registry entry: operation, data type, key and value name sizes, the value name,
        /// the key name, a UInt64 data size and the data.
        /// </summary>
        public RegistryEntry GetRegistryEntry(Stream stream, CapFileStream.EntryHeader header)
        {
            var regEntry = new RegistryEntry();

            var binReader = new BinaryReader(stream, Encoding.Unicode);
            // The operation is read first because it decides whether the rest of the entry is
            // parsed or skipped.
            regEntry.operation = binReader.ReadUInt32();

            // An operation above SetKeySecurity (4) returns a placeholder entry marked "ERROR" with
            // operation 0. The rest of the entry is skipped by its DataSize, so the next header is
            // read after it.
            if (regEntry.operation > (uint) CapFileStream.RegOperationKind.SetKeySecurity)
            {
                // The four bytes of the operation have already been consumed, so only DataSize
                // minus 4 bytes remain to skip.
                stream.Seek((long) header.DataSize - sizeof(uint), SeekOrigin.Current);
                // key_name_size 10 matches "ERROR" as five UTF-16 characters at two bytes each.
                // Operation 0 makes GetEntriesByType's sort place it among the lowest operations
                // for that key size.
                return new RegistryEntry
                {
                    data = new byte[0],
                    data_size = 0,
                    value_name = "ERROR",
                    key_name = "ERROR",
                    key_name_size = 10,
                    operation = 0
                };
            }

            // The sizes are read before either name, so both names can be sized before reading.
            regEntry.data_type = binReader.ReadUInt32();
            regEntry.key_name_size = binReader.ReadUInt32();
            regEntry.value_name_size = binReader.ReadUInt32();
            // The value name is stored before the key name, the opposite of the order of their
            // size fields.
            regEntry.value_name = GetString(stream, regEntry.value_name_size);
            regEntry.key_name = GetString(stream, regEntry.key_name_size);
            regEntry.data_size = binReader.ReadUInt64();
            // The data size is a UInt64 but is cast to int for the read, so it must fit in an int
            // as well as in the remaining stream.
            EnsureAvailable(stream, regEntry.data_size);
            regEntry.data = new byte[regEntry.data_size];
            stream.Read(regEntry.data, 0, (int)regEntry.data_size);

            if (regEntry.data_type == (uint) CapFileStream.RegKind.String ||
                regEntry.data_type == (uint) CapFileStream.RegKind.ExpandSz ||
                (regEntry.data_type == (uint) CapFileStream.RegKind.MultiString && regEntry.data_size == 0))
            {
                // Array.Resize zero-fills the two added bytes, adding a UTF-16 NUL. String data of
                // 4 bytes becomes 6 bytes, and an empty multi-string becomes 2 zero bytes.
                Array.Resize(ref regEntry.data, (int) regEntry.data_size + 2);
                regEntry.data_size += 2;
            }

            return regEntry;
        }

        //stream should start after Cap Type
        public ServiceEntry GetServiceEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
        {
            // Reads a service entry: three UInt32 settings, seven string sizes, then the strings.
            // The dependencies are a multi-string, and an SDDL string may be embedded in the
            // display name.
            var service = new ServiceEntry();

            var binReader = new BinaryReader(stream, Encoding.Unicode);
            // Service type, start type and error control come before the seven sizes. The strings
            // are read in the order of those sizes.
            service.service_type = binReader.ReadUInt32();
            service.start_type = binReader.ReadUInt32();
            service.error_control = binReader.ReadUInt32();
            service.service_name_size = binReader.ReadUInt32();
            service.display_name_size = binReader.ReadUInt32();
            service.binary_path_size = binReader.ReadUInt32();
            service.load_order_group_size = binReader.ReadUInt32();
            service.dependencies_size = binReader.ReadUInt32();
            service.service_start_name_size = binReader.ReadUInt32();
            service.password_size = binReader.ReadUInt32();
            service.service_name = GetString(stream, service.service_name_size);
            service.display_name = GetString(stream, service.display_name_size);
            service.binary_path = GetString(stream, service.binary_path_size);
            service.load_order_group = GetString(stream, service.load_order_group_size);

            // Dependencies are read as raw bytes, since a multi-string holds several NUL-separated
            // names.
            EnsureAvailable(stream, service.dependencies_size);
            var depBytes = new byte[service.dependencies_size];
            binReader.Read(depBytes, 0, depBytes.Length);
            // The "as" cast yields null when the value is not a string array. The dependencies
            // then stay unset and the size keeps its stored value.
            var dependencies = VirtualRegValue.GetValueFromByteArray((int) CapFileStream.RegKind.MultiString, depBytes) as string[];

            if (dependencies != null)
            {
                foreach (var dep in dependencies)
                {
                    Logger.Debug("Found service dependency: " + dep);
                }

                service.dependencies = VirtualRegManager.StringArrayToMultiString(dependencies);
                // The size follows the repacked string: AdvancedCapWriter writes an entry by it.
                service.dependencies_size = service.dependencies.GetByteCount();
            }

            // The start name and password come after the dependency bytes, so the dependencies
            // must be consumed first even when they are not parsed.
            service.service_start_name = GetString(stream, service.service_start_name_size);
            service.password = GetString(stream, service.password_size);
            
            // sddl is appended to Display_Name and needs to be parsed out 
            if (service.display_name.Contains("[["))
            {
               // "Name[[D:(A;;...)]]" splits into "Name" and "D:(A;;...)]]", and TrimEnd strips
               // the closing brackets. Empty parts are removed, so "[[X]]" yields the single part
               // "X".
               var strings = service.display_name.Split(new []{ "[[" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.TrimEnd(']')).ToList();

                // With fewer than two parts the display name is left as read and no SDDL is set.
                if (strings.Count >= 2)
                {
                    service.display_name = strings[0];
                    service.service_security_sddl = strings[1];
                    Logger.Debug("Service SDDL read from CAP: " + service.service_security_sddl + ".");
                }
            }

            return service;
        }

        /// <summary>
        /// Reads exactly stringSize bytes after checking that they remain, then converts them with
        /// StringFromBytes. Callers rely on it consuming the full declared size.
        /// </summary>
        protected string GetString(Stream stream, uint stringSize)
        {
            EnsureAvailable(stream, stringSize);
            var buffer = new byte[stringSize];
            stream.Read(buffer, 0, buffer.Length);
            return buffer.StringFromBytes();
        }

        /// <summary>
        /// Throws CapException when fewer than size bytes remain from the current position. With
        /// length 100 and position 90, a size of 12 throws and a size of 10 passes.
        /// </summary>
        private static void EnsureAvailable(Stream stream, ulong size)
        {
            var remaining = stream.Length - stream.Position;

            // remaining is negative when an earlier Seek moved past the end, and any size then
            // throws. The ulong comparison handles sizes beyond long range.
            if (remaining < 0 || size > (ulong) remaining)
                throw new CapException("Invalid CAP file specified. Entry size exceeds remaining data.");
        }

        /// <summary>
        /// Caches this file's root from _filePath only while _sourceMatch is empty. When the path
        /// has no match, the field stays empty and later calls try again.
        /// </summary>
        private void SetSourceMatchFromFilePath()
        {
            if (String.IsNullOrEmpty(_sourceMatch))
            {
                var sourceMatch = CapRegex.Match(_filePath);

                if (sourceMatch.Success)
                {
                    _sourceMatch = sourceMatch.Value;
                }
            }
        }
    }
}
