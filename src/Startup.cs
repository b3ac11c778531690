using Nancy.Bootstrappers.Ninject;
using Nancy.Owin;
using Owin;

[assembly: Microsoft.Owin.OwinStartup(typeof(VirtFsService.Startup))]

namespace VirtFsService
{
    /// <summary>
    /// OWIN startup found by WebApp.Start: Nancy builds each API module through the kernel, so the
    /// modules share the service's managers.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseNancy(new NancyOptions { Bootstrapper = new NinjectNancyBootstrapper(NinjectLoader.Kernel) });
        }
    }
}
