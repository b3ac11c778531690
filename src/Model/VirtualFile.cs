/*
 * Backs a virtual file with a real file opened for shared read and write, created if missing.
 * Reads and writes seek to the caller's position on that stream. EndOfFile is a separately tracked
 * logical end that only moves forward when a write passes it. The reference count starts at 1 and
 * is changed only by callers, and Close releases the file.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace VirtFsService.Model
{
    public class VirtualFile
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private uint mRefCnt;
        private long mEndOfFile;
        private MemoryStream mStream;
        private FileStream targetStream;
        private string _fileName = String.Empty;

        public VirtualFile(string fileName)
        {
            mRefCnt = 1;
            mStream = new MemoryStream();
            _fileName = fileName;
            targetStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public long EndOfFile
        {
            get
            {
                return mEndOfFile;
            }

            set
            {
                mEndOfFile = value;
            }
        }

        public long Size
        {
            get
            {
                // Size is the backing file's current length, which can differ from EndOfFile.
                return targetStream?.Length ?? 0;
            }
        }

        public long AllocationSize
        {
            get
            {
                // Allocation size is reported as a fixed 4096 bytes, whatever the file length.
                return 4096;
            }
        }

        public uint Ref
        {
            get { return mRefCnt; }
        }

        public void IncrementRef()
        {
            ++mRefCnt;
        }

        public uint DecrementRef()
        {
            --mRefCnt;
            return mRefCnt;
        }

       

        /// <summary>
        /// Closes the memory stream and the target stream.
        /// </summary>
        public void Close()
        {
            if (null != mStream)
            {
                mStream.Close();
            }

            targetStream?.Close();
        }

        public void Write(byte[] WriteBuf, long Position, int BytesToWrite, ref int BytesWritten)
        {
            targetStream.Seek(Position, SeekOrigin.Begin);

            // Example: with EndOfFile at 100, a 20-byte write at 90 gives 10 < 20, so EndOfFile
            // becomes 110. Writes that end inside the file leave it unchanged.
            if (EndOfFile - Position < BytesToWrite)
            {
                EndOfFile = Position + BytesToWrite;
            }

            var pos = targetStream.Position;
            targetStream.Write(WriteBuf, 0, BytesToWrite);
            
            BytesWritten = (int)(targetStream.Position - pos);
        }


        public void Read(byte[] ReadBuf, long Position, int BytesToRead, ref int BytesRead)
        {
            targetStream.Seek(Position, SeekOrigin.Begin);

            // This may return fewer bytes than asked for, and 0 at or past the end of the file.
            BytesRead = targetStream.Read(ReadBuf, 0, BytesToRead);
        }
    }
}
