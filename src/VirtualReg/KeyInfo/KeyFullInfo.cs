/*
 * Carries a registry key's summary: last write time, subkey and value counts, and the longest
 * name, value name and data sizes, with every count and length starting at zero.
 */
using System;

namespace VirtFsService.VirtualReg.KeyInfo
{
    public class KeyFullInfo
    {
        public DateTime LastWriteTime { get; set; }
        public uint SubKeyCount { get; set; }
        public uint MaxNameLength { get; set; }
        public uint ValueCount { get; set; }
        public uint MaxValueNameLength { get; set; }
        public uint MaxValueDataSizeBytes { get; set; }

        public KeyFullInfo()
        {
            MaxNameLength = 0;
            ValueCount = 0;
            MaxValueNameLength = 0;
            MaxValueDataSizeBytes = 0;
            // The default stamp is local time, not UTC.
            LastWriteTime = DateTime.Now;
            SubKeyCount = 0;
        }
    }
}
