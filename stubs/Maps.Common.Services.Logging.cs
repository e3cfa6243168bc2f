// Stand-in for the host's logging service (MAPS common services): each message is written to the
// console with its level, its originator and the exception that came with it, if any.
using System;

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        ImagePyramidManager
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator, Exception exception);
        void LogError(string message, Originator originator, Exception exception);
        void LogTrace(string message, Originator originator, Exception exception);
    }

    public class ConsoleLoggingService : ILoggingService
    {
        public void LogInfo(string message, Originator originator)
        {
            Write("Info", message, originator, null);
        }

        public void LogWarning(string message, Originator originator, Exception exception)
        {
            Write("Warning", message, originator, exception);
        }

        public void LogError(string message, Originator originator, Exception exception)
        {
            Write("Error", message, originator, exception);
        }

        public void LogTrace(string message, Originator originator, Exception exception)
        {
            Write("Trace", message, originator, exception);
        }

        private static void Write(string level, string message, Originator originator, Exception exception)
        {
            Console.WriteLine("{0} [{1}] {2}{3}", level, originator, message, exception != null ? " - " + exception : string.Empty);
        }
    }
}
