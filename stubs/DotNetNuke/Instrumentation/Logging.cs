// Stand-in for DotNetNuke: DotNetNuke.Instrumentation (LoggerSource, ILog), only the members the module calls.
using System;
using System.IO;
using DotNetNuke.Common.Utilities;

namespace DotNetNuke.Instrumentation
{
    public interface ILog
    {
        void Trace(object message);
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception exception);
    }

    /// <summary>
    /// Loggers that append "time [LEVEL] logger - message" lines to LogFilePath.
    /// </summary>
    public class LoggerSource
    {
        private static readonly object FileLock = new object();
        private static string _logFilePath;

        public static LoggerSource Instance { get; } = new LoggerSource();

        /// <summary>
        /// The log file; default ~/App_Data/Logs/log.txt.
        /// </summary>
        public static string LogFilePath
        {
            get { return _logFilePath ?? (_logFilePath = AppPath.Map("~/App_Data/Logs/log.txt")); }
            set { _logFilePath = value; }
        }

        public ILog GetLogger(Type type)
        {
            return new FileLogger(type.FullName);
        }

        public ILog GetLogger(string name)
        {
            return new FileLogger(name);
        }

        /// <summary>
        /// Every level is appended to LogFilePath with no threshold check, unlike DNN's
        /// log4net-backed loggers, whose levels and output follow the log4net configuration.
        /// </summary>
        internal static void Write(string level, string logger, object message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {logger} - {message}{Environment.NewLine}";
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, line);
            }
        }

        private class FileLogger : ILog
        {
            private readonly string _name;

            public FileLogger(string name)
            {
                _name = name;
            }

            public void Trace(object message) => Write("TRACE", _name, message);
            public void Debug(object message) => Write("DEBUG", _name, message);
            public void Info(object message) => Write("INFO", _name, message);
            public void Warn(object message) => Write("WARN", _name, message);
            public void Error(object message) => Write("ERROR", _name, message);
            public void Error(object message, Exception exception) => Write("ERROR", _name, message + Environment.NewLine + exception);
        }
    }
}
