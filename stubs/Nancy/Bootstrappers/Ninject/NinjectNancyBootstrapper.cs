// Stand-in for Nancy.Bootstrappers.Ninject (Nancy's Ninject bootstrapper, not served here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Ninject;

namespace Nancy.Bootstrappers.Ninject
{
    /// <summary>
    /// Finds every concrete NancyModule in the loaded assemblies and makes each module instance
    /// through the kernel, so constructor dependencies come from its bindings.
    /// </summary>
    public class NinjectNancyBootstrapper : INancyBootstrapper
    {
        private readonly IKernel _kernel;

        public NinjectNancyBootstrapper(IKernel kernel)
        {
            _kernel = kernel;
        }

        public IEnumerable<Type> GetModuleTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(GetLoadableTypes)
                .Where(type => type.IsClass && !type.IsAbstract && typeof(NancyModule).IsAssignableFrom(type))
                .ToList();
        }

        public NancyModule GetModule(Type moduleType)
        {
            return (NancyModule)_kernel.Get(moduleType);
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }
    }
}
