using System.Collections.Generic;
using VirtFsService.Api;

namespace VirtFsService.VirtualFs.DiskShadow
{
    public interface IDiskShadowManager
    {
        /// <summary>
        /// Returns false when the shadow is not added.
        /// </summary>
        bool Add(IDiskShadow shadow);
        void Add(DiskShadowSpec spec);
        bool Contains(string localPath);
        bool Delete(string localPath);
        /// <summary>
        /// Every lookup here is keyed by localPath.
        /// </summary>
        IDiskShadow Get(string localPath);
        DiskShadowSpec GetSpec(string localPath);
        List<IDiskShadow> List();
        List<DiskShadowSpec> ListSpecs();
    }
}
