// Stand-in for NServiceBus.Log4Net (not served): hands NServiceBus' logging on to log4net.
using System;
using NServiceBus.Logging;

namespace NServiceBus
{
    public class Log4NetFactory : LoggingFactoryDefinition
    {
        protected override ILoggerFactory GetLoggingFactory()
        {
            return new LoggerFactory();
        }

        class LoggerFactory : ILoggerFactory
        {
            public ILog GetLogger(Type type) => new Logger(log4net.LogManager.GetLogger(type));

            public ILog GetLogger(string name) => new Logger(log4net.LogManager.GetLogger(typeof(LoggerFactory).Assembly, name));
        }

        class Logger : ILog
        {
            readonly log4net.ILog log;

            public Logger(log4net.ILog log)
            {
                this.log = log;
            }

            public bool IsDebugEnabled => log.IsDebugEnabled;
            public bool IsInfoEnabled => log.IsInfoEnabled;
            public bool IsWarnEnabled => log.IsWarnEnabled;
            public bool IsErrorEnabled => log.IsErrorEnabled;
            public bool IsFatalEnabled => log.IsFatalEnabled;

            public void Debug(string message) => log.Debug(message);
            public void Debug(string message, Exception exception) => log.Debug(message, exception);
            public void DebugFormat(string format, params object[] args) => log.DebugFormat(format, args);
            public void Info(string message) => log.Info(message);
            public void Info(string message, Exception exception) => log.Info(message, exception);
            public void InfoFormat(string format, params object[] args) => log.InfoFormat(format, args);
            public void Warn(string message) => log.Warn(message);
            public void Warn(string message, Exception exception) => log.Warn(message, exception);
            public void WarnFormat(string format, params object[] args) => log.WarnFormat(format, args);
            public void Error(string message) => log.Error(message);
            public void Error(string message, Exception exception) => log.Error(message, exception);
            public void ErrorFormat(string format, params object[] args) => log.ErrorFormat(format, args);
            public void Fatal(string message) => log.Fatal(message);
            public void Fatal(string message, Exception exception) => log.Fatal(message, exception);
            public void FatalFormat(string format, params object[] args) => log.FatalFormat(format, args);
        }
    }
}
