// Stand-in for Ninject.Extensions.Logging.Log4net's module (Ninject.Extensions.Logging.Log4net,
// not served here): binds ILogger to a log4net logger named for the class it is injected into.
using Ninject.Extensions.Logging.Log4net.Infrastructure;
using Ninject.Modules;

namespace Ninject.Extensions.Logging.Log4net
{
    public class Log4NetModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ILogger>().ToMethod(ctx => new Log4NetLogger(
                ctx.Request.Target?.Member.DeclaringType
                ?? ctx.Request.ParentContext?.Plan.Type
                ?? typeof(ILogger)));
        }
    }
}
