// Stand-in for Ninject.Extensions.Logging.Log4net's logger (Ninject.Extensions.Logging.Log4net,
// not served here): forwards to log4net.
using System;
using log4net;

namespace Ninject.Extensions.Logging.Log4net.Infrastructure
{
    /// <summary>
    /// Unlike the real logger, no format, exception or Fatal overloads here.
    /// </summary>
    public class Log4NetLogger : ILogger
    {
        private readonly ILog _log;

        public Log4NetLogger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public void Debug(string message)
        {
            _log.Debug(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Warn(string message)
        {
            _log.Warn(message);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }
    }
}
