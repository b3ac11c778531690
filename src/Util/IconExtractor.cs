using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace BrisaTec.FlexApp.PackageEditor.Framework
{
    /// <summary>
    /// Extracts one icon, at a requested size, from an .ico file or from the icon resources of an
    /// .exe or .dll, and hands it back as PNG bytes.
    /// </summary>
    public static class IconExtractor
    {
        private const int RtIcon = 3;
        private const int RtGroupIcon = 14;

        /// <summary>
        /// The size packing used by the shell's icon extraction calls.
        /// </summary>
        public static class Shell32
        {
            /// <summary>
            /// Two 16-bit sizes packed into one number: Lo is the large icon size, Hi the small
            /// one.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct IconUnion
            {
                [FieldOffset(0)]
                public int Number;

                [FieldOffset(0)]
                public ushort Lo;

                [FieldOffset(2)]
                public ushort Hi;
            }

            /// <summary>
            /// Packs two sizes, so FromLoHi(48, 48) gives Number 0x00300030.
            /// </summary>
            public static IconUnion FromLoHi(ushort lo, ushort hi)
            {
                return new IconUnion { Lo = lo, Hi = hi };
            }
        }

        /// <summary>
        /// The icon at iconIndex in path, as PNG bytes sized to the large size packed in size
        /// (see Shell32.FromLoHi). The image closest to that size is taken and scaled when it
        /// differs. For an .exe or .dll a non-negative index counts icon groups in resource order
        /// and a negative one names the resource id; an .ico file holds one icon, index 0. Null
        /// when the file is missing, holds no such icon or is neither format.
        /// </summary>
        public static byte[] ExtractSizeIcon(string path, int iconIndex, int size)
        {
            var pixels = size & 0xFFFF;
            if (pixels == 0)
            {
                pixels = 32;
            }

            if (!File.Exists(path))
            {
                return null;
            }

            var data = File.ReadAllBytes(path);
            List<IconImage> images;
            if (IsIcoFile(data))
            {
                if (iconIndex != 0 && iconIndex != -1)
                {
                    return null;
                }

                images = ReadIcoImages(data);
            }
            else if (data.Length > 0x40 && data[0] == 'M' && data[1] == 'Z')
            {
                images = ReadPeIconGroup(data, iconIndex);
            }
            else
            {
                return null;
            }

            if (images == null || images.Count == 0)
            {
                return null;
            }

            // Closest edge length first; among equals the greater colour depth.
            IconImage best = images[0];
            foreach (var image in images)
            {
                var distance = Math.Abs(image.Width - pixels);
                var bestDistance = Math.Abs(best.Width - pixels);
                if (distance < bestDistance || (distance == bestDistance && image.BitCount > best.BitCount))
                {
                    best = image;
                }
            }

            return ToPng(best, pixels);
        }

        private class IconImage
        {
            public int Width;
            public int Height;
            public int ColorCount;
            public int Planes;
            public int BitCount;
            public byte[] Data;
        }

        private static bool IsIcoFile(byte[] data)
        {
            return data.Length >= 6 && BitConverter.ToUInt16(data, 0) == 0 && BitConverter.ToUInt16(data, 2) == 1 &&
                   BitConverter.ToUInt16(data, 4) > 0;
        }

        /// <summary>
        /// ICONDIR, then 16-byte ICONDIRENTRYs pointing at each image by file offset.
        /// </summary>
        private static List<IconImage> ReadIcoImages(byte[] data)
        {
            var images = new List<IconImage>();
            int count = BitConverter.ToUInt16(data, 4);
            for (var i = 0; i < count; i++)
            {
                var entry = 6 + i * 16;
                if (entry + 16 > data.Length)
                {
                    break;
                }

                var length = BitConverter.ToInt32(data, entry + 8);
                var offset = BitConverter.ToInt32(data, entry + 12);
                if (length <= 0 || offset < 0 || offset + (long)length > data.Length)
                {
                    continue;
                }

                images.Add(ReadDirEntry(data, entry, Slice(data, offset, length)));
            }

            return images;
        }

        /// <summary>
        /// The images of one RT_GROUP_ICON resource. Its GRPICONDIRENTRYs are 14 bytes and name
        /// their RT_ICON resources by id instead of offset.
        /// </summary>
        private static List<IconImage> ReadPeIconGroup(byte[] data, int iconIndex)
        {
            var resources = new PeResources(data);
            if (!resources.IsValid)
            {
                return null;
            }

            var groups = resources.List(RtGroupIcon);
            byte[] group = null;
            if (iconIndex >= 0)
            {
                if (iconIndex < groups.Count)
                {
                    group = groups[iconIndex].Value;
                }
            }
            else
            {
                group = groups.Find(g => g.Key == -iconIndex).Value;
            }

            if (group == null || group.Length < 6)
            {
                return null;
            }

            var icons = resources.List(RtIcon);
            var images = new List<IconImage>();
            int count = BitConverter.ToUInt16(group, 4);
            for (var i = 0; i < count && 6 + i * 14 + 14 <= group.Length; i++)
            {
                var entry = 6 + i * 14;
                int id = BitConverter.ToUInt16(group, entry + 12);
                var icon = icons.Find(r => r.Key == id).Value;
                if (icon != null)
                {
                    images.Add(ReadDirEntry(group, entry, icon));
                }
            }

            return images;
        }

        private static IconImage ReadDirEntry(byte[] dir, int entry, byte[] imageData)
        {
            // A width or height byte of 0 means 256.
            return new IconImage
            {
                Width = dir[entry] == 0 ? 256 : dir[entry],
                Height = dir[entry + 1] == 0 ? 256 : dir[entry + 1],
                ColorCount = dir[entry + 2],
                Planes = BitConverter.ToUInt16(dir, entry + 4),
                BitCount = BitConverter.ToUInt16(dir, entry + 6),
                Data = imageData
            };
        }

        /// <summary>
        /// PNG-compressed images are used as they are; bitmap images are wrapped in a one-image
        /// .ico for System.Drawing to decode. The result is scaled to pixels when it differs.
        /// </summary>
        private static byte[] ToPng(IconImage image, int pixels)
        {
            Bitmap bitmap;
            if (image.Data.Length > 8 && image.Data[0] == 0x89 && image.Data[1] == 'P' && image.Data[2] == 'N' &&
                image.Data[3] == 'G')
            {
                if (image.Width == pixels && image.Height == pixels)
                {
                    return image.Data;
                }

                bitmap = new Bitmap(new MemoryStream(image.Data));
            }
            else
            {
                using (var icon = new Icon(new MemoryStream(ToIcoFile(image))))
                {
                    bitmap = icon.ToBitmap();
                }
            }

            try
            {
                if (bitmap.Width != pixels || bitmap.Height != pixels)
                {
                    var scaled = new Bitmap(pixels, pixels, PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(scaled))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(bitmap, 0, 0, pixels, pixels);
                    }

                    bitmap.Dispose();
                    bitmap = scaled;
                }

                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        private static byte[] ToIcoFile(IconImage image)
        {
            using (var ico = new MemoryStream())
            using (var writer = new BinaryWriter(ico))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                writer.Write((byte)(image.Width >= 256 ? 0 : image.Width));
                writer.Write((byte)(image.Height >= 256 ? 0 : image.Height));
                writer.Write((byte)image.ColorCount);
                writer.Write((byte)0);
                writer.Write((ushort)image.Planes);
                writer.Write((ushort)image.BitCount);
                writer.Write(image.Data.Length);
                writer.Write(6 + 16);
                writer.Write(image.Data);
                writer.Flush();
                return ico.ToArray();
            }
        }

        private static byte[] Slice(byte[] data, int offset, int length)
        {
            var slice = new byte[length];
            Buffer.BlockCopy(data, offset, slice, 0, length);
            return slice;
        }

        /// <summary>
        /// Reads the resource tree (type, name, language) of a PE image held in memory.
        /// </summary>
        private class PeResources
        {
            private readonly byte[] _data;
            private readonly List<int[]> _sections = new List<int[]>();
            private readonly int _root = -1;

            public PeResources(byte[] data)
            {
                _data = data;
                var pe = ReadInt(0x3C);
                if (pe <= 0 || pe + 24 > data.Length || ReadInt(pe) != 0x4550)
                {
                    return;
                }

                int sectionCount = ReadShort(pe + 6);
                int optionalSize = ReadShort(pe + 20);
                var optional = pe + 24;
                var magic = ReadShort(optional);
                // The data directories follow the fixed fields: 96 bytes in PE32, 112 in PE32+.
                var directories = optional + (magic == 0x20B ? 112 : 96);
                var directoryCount = ReadInt(directories - 4);
                if (directoryCount <= 2 || directories + 24 > data.Length)
                {
                    return;
                }

                var resourceRva = ReadInt(directories + 2 * 8);
                var sectionTable = optional + optionalSize;
                for (var i = 0; i < sectionCount && sectionTable + i * 40 + 40 <= data.Length; i++)
                {
                    var section = sectionTable + i * 40;
                    _sections.Add(new[]
                    {
                        ReadInt(section + 12), Math.Max(ReadInt(section + 8), ReadInt(section + 16)),
                        ReadInt(section + 20)
                    });
                }

                if (resourceRva != 0)
                {
                    _root = ToOffset(resourceRva);
                }
            }

            public bool IsValid
            {
                get { return _root >= 0; }
            }

            /// <summary>
            /// Every resource of the type as (id, data) in directory order, named ones first with
            /// id -1; for each name the first language is taken.
            /// </summary>
            public List<KeyValuePair<int, byte[]>> List(int type)
            {
                var result = new List<KeyValuePair<int, byte[]>>();
                var typeDirectory = FindEntry(_root, type);
                if (typeDirectory < 0)
                {
                    return result;
                }

                foreach (var nameEntry in Entries(typeDirectory))
                {
                    var target = ReadInt(nameEntry + 4);
                    // A set high bit marks a sub directory; the languages sit one level down.
                    while ((target & unchecked((int)0x80000000)) != 0)
                    {
                        var languages = Entries(_root + (target & 0x7FFFFFFF));
                        if (languages.Count == 0)
                        {
                            target = -1;
                            break;
                        }

                        target = ReadInt(languages[0] + 4);
                    }

                    var dataEntry = _root + target;
                    if (target < 0 || dataEntry + 8 > _data.Length)
                    {
                        continue;
                    }

                    var offset = ToOffset(ReadInt(dataEntry));
                    var length = ReadInt(dataEntry + 4);
                    if (offset < 0 || length <= 0 || offset + (long)length > _data.Length)
                    {
                        continue;
                    }

                    var name = ReadInt(nameEntry);
                    var id = (name & unchecked((int)0x80000000)) != 0 ? -1 : name & 0xFFFF;
                    result.Add(new KeyValuePair<int, byte[]>(id, Slice(_data, offset, length)));
                }

                return result;
            }

            private int FindEntry(int directory, int id)
            {
                foreach (var entry in Entries(directory))
                {
                    var target = ReadInt(entry + 4);
                    if (ReadInt(entry) == id && (target & unchecked((int)0x80000000)) != 0)
                    {
                        return _root + (target & 0x7FFFFFFF);
                    }
                }

                return -1;
            }

            private List<int> Entries(int directory)
            {
                var entries = new List<int>();
                if (directory < 0 || directory + 16 > _data.Length)
                {
                    return entries;
                }

                var count = ReadShort(directory + 12) + ReadShort(directory + 14);
                for (var i = 0; i < count && directory + 16 + i * 8 + 8 <= _data.Length; i++)
                {
                    entries.Add(directory + 16 + i * 8);
                }

                return entries;
            }

            private int ToOffset(int rva)
            {
                foreach (var section in _sections)
                {
                    if (rva >= section[0] && rva < section[0] + section[1])
                    {
                        return rva - section[0] + section[2];
                    }
                }

                return -1;
            }

            private int ReadInt(int offset)
            {
                return offset >= 0 && offset + 4 <= _data.Length ? BitConverter.ToInt32(_data, offset) : 0;
            }

            private int ReadShort(int offset)
            {
                return offset >= 0 && offset + 2 <= _data.Length ? BitConverter.ToUInt16(_data, offset) : 0;
            }
        }
    }
}
