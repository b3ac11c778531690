// Stand-in for Ninject.Extensions.Logging's ILogger (Ninject.Extensions.Logging, not served here):
// only the members VirtFsService calls.
namespace Ninject.Extensions.Logging
{
    public interface ILogger
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }
}
