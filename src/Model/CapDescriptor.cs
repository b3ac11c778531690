using System.Collections.Generic;

namespace VirtFsService.Model
{
    /// <summary>
    /// Body of POST and DELETE /api/capfiles. Session -1 makes the CAP visible to every session.
    /// </summary>
    public class CapDescriptor
    {
        public List<string> Paths { get; set; } = new List<string>();
        public bool IgnoreDependencies { get; set; }
        public int Session { get; set; } = -1;
        public string UserSid { get; set; }
        public bool SkipLinks { get; set; }
    }
}
