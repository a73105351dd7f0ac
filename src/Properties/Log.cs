/*
 * Static wrappers that send messages to the logging service, tagged with the plugin originator.
 */
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Rendario.Applications.Perseus.AnalysisManager.Properties
{
    internal static class Log
    {
        /// <summary>
        /// Resolved through MapsServices on every call, not cached.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.Plugin);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.Plugin, null);
        }

        /// <summary>
        /// The exception is optional and passed through; Warning always passes null.
        /// </summary>
        public static void Error(string logMessage, System.Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.Plugin, exception);
        }
    }
}
