// Stand-in for DotNetNuke: DotNetNuke.Services.Exceptions, only the members the module calls.
using System;
using DotNetNuke.Instrumentation;

namespace DotNetNuke.Services.Exceptions
{
    public static class Exceptions
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger("DotNetNuke.Services.Exceptions");

        /// <summary>
        /// Writes the exception to the log file.
        /// </summary>
        public static void LogException(Exception exception)
        {
            Logger.Error(exception.Message, exception);
        }
    }

    public class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }
    }
}
