/*
 * Returns a fresh random GUID string; the shadow instance itself is not read.
 */
using System;
using VirtFsService.VirtualFs.DiskShadow;

namespace VirtFsService.Extensions {
    
public static class DiskShadowExtension
{
    public static string NewId(this IDiskShadow diskShadow)
    {
        return Guid.NewGuid().ToString();
    }
}
}
