// Stand-in for the event argument classes of callback.CBFSFilter.Cbfilter that the service
// handles. Every property can be set, so a caller builds the arguments, raises the event through
// Cbfilter's Raise* methods and reads back what the handler wrote.
using System;

namespace callback.CBFSFilter
{
    public class CbfilterReparseFileNameEventArgs : EventArgs
    {
        public string FileName { get; set; }

        /// <summary>
        /// Set by a handler to send the open to another path; null leaves the original path.
        /// </summary>
        public string NewFileName { get; set; }
    }

    public class CbfilterBeforeReadFileEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public long Position { get; set; }

        /// <summary>
        /// Unmanaged memory of BufferLength bytes that a handler fills to answer the read.
        /// </summary>
        public IntPtr Buffer { get; set; }

        public int BufferLength { get; set; }

        public int BytesToRead { get; set; }

        /// <summary>
        /// True (the default) passes the read on to the file; a handler sets false when it has
        /// answered the read itself.
        /// </summary>
        public bool ProcessRequest { get; set; } = true;
    }

    public class CbfilterBeforeWriteFileEventArgs : EventArgs
    {
        public string FileName { get; set; }

        public long Position { get; set; }

        public IntPtr Buffer { get; set; }

        public int BufferLength { get; set; }

        public int BytesToWrite { get; set; }

        public bool ProcessRequest { get; set; } = true;
    }

    public class CbfilterAfterGetFileSizesEventArgs : EventArgs
    {
        public string FileName { get; set; }

        /// <summary>
        /// The file size reported to the caller; a handler may replace it.
        /// </summary>
        public long Size { get; set; }
    }

    public class CbfilterAfterEnumerateDirectoryEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }

        /// <summary>
        /// The name of the entry found, without its directory.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The entry's size reported to the caller; a handler may replace it.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// True (the default) passes the entry on to the caller; a handler sets false to leave it
        /// out of the listing.
        /// </summary>
        public bool ProcessRequest { get; set; } = true;
    }
}
