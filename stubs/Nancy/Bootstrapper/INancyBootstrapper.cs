// Stand-in for the Nancy 1.x web framework (not served here): only the members VirtFsService calls.
using System;
using System.Collections.Generic;

namespace Nancy.Bootstrapper
{
    /// <summary>
    /// Tells the engine which modules there are and makes module instances.
    /// </summary>
    public interface INancyBootstrapper
    {
        IEnumerable<Type> GetModuleTypes();

        NancyModule GetModule(Type moduleType);
    }
}
