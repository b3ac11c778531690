/*
 * Holds a file's creation, access and write times, end-of-file value and attribute bits as plain
 * settable properties.
 */
using System;

namespace VirtFsService.VirtualFs
{
    public class CachedAttributes
    {
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long EndOfFile { get; set; }
        public uint FileAttributes { get; set; }
    }
}
