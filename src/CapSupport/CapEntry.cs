/*
 * Holds a CAP entry's type and data as strings, plus an untyped Tag.
 */
namespace VirtFsService.CapSupport
{
    internal class CapEntry
    {
        public string EntryType { get; set; }
        public string EntryData { get; set; }
        public object Tag { get; set; }
    }
}
