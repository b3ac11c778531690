/*
 * Defines the metadata that is serialized as JSON before a CAP footer; each new CapMetadata gets a
 * fresh GUID Id and an empty list of dependent caps.
 */
using System;
using System.Collections.Generic;

namespace VirtFsService.CapSupport
{
    public class CapMetadata
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<DependentCapDescriptor> DependentCaps { get; set; } = new List<DependentCapDescriptor>();
    }

    public class DependentCapDescriptor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
    }
}
