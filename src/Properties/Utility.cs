/*
 * Wraps the shared logging service in short static methods for four severities, each tagging its
 * message with the ImagePyramidManager originator. The service is not stored; every call asks
 * MapsServices for it again.
 */
namespace Rendario.Applications.Perseus.ImagePyramidManager.Properties
{
    using Maps.Common.Services;

    static class Log
    {
        /// <summary>
        /// Asked for through GetService on each access, so no reference to the service is kept
        /// between log calls.
        /// </summary>
        static Maps.Common.Services.Logging.ILoggingService loggingService { get { return MapsServices.GetService<Maps.Common.Services.Logging.ILoggingService>(); } }
        
        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Maps.Common.Services.Logging.Originator.ImagePyramidManager);
        }
        public static void Warning(string logMessage)
        {
            // Warnings never carry an exception, so null is passed in its place.
            loggingService.LogWarning(logMessage, Maps.Common.Services.Logging.Originator.ImagePyramidManager, null);
        }
        /// <summary>
        /// The exception is optional and passed on as given, or as null when omitted.
        /// </summary>
        public static void Error(string logMessage, System.Exception exception = null)
        {
            loggingService.LogError(logMessage, Maps.Common.Services.Logging.Originator.ImagePyramidManager, exception);
        }
        internal static void Trace(string logMessage, System.Exception exception = null)
        {
            loggingService.LogTrace(logMessage, Maps.Common.Services.Logging.Originator.ImagePyramidManager, exception);
        }
    }
}
