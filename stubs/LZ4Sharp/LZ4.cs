// Stand-in for LZ4Sharp's LZ4.Decompress, handing the work to the K4os.Compression.LZ4 package.
// A compressed buffer is the uncompressed length as a 4-byte little-endian int, followed by one
// raw LZ4 block.
using System;
using System.IO;
using K4os.Compression.LZ4;

namespace LZ4Sharp
{
    public static class LZ4
    {
        private const int HeaderSize = 4;

        /// <summary>
        /// Expands one buffer laid out as above. Throws InvalidDataException when the header is
        /// missing or the block does not expand to exactly the recorded length.
        /// </summary>
        public static byte[] Decompress(byte[] compressed)
        {
            if (compressed == null)
            {
                throw new ArgumentNullException(nameof(compressed));
            }

            if (compressed.Length < HeaderSize)
            {
                throw new InvalidDataException("LZ4 buffer is shorter than its length header.");
            }

            int length = compressed[0] | (compressed[1] << 8) | (compressed[2] << 16) | (compressed[3] << 24);
            if (length < 0)
            {
                throw new InvalidDataException("LZ4 buffer records a negative length.");
            }

            var output = new byte[length];
            if (length == 0)
            {
                return output;
            }

            int decoded = LZ4Codec.Decode(compressed, HeaderSize, compressed.Length - HeaderSize, output, 0, length);
            if (decoded != length)
            {
                throw new InvalidDataException("LZ4 block did not expand to the recorded length of " + length + " bytes.");
            }

            return output;
        }
    }
}
