using NLog;
namespace NTFSPermissionsAuditor.Utils
{
    public static class GlobalLogger
    {
        private static readonly ILogger ErrorLogger = LogManager.GetCurrentClassLogger();

        public static void LogError(Exception ex, string msg)
        {
            // Write to your log file using NLog
            ErrorLogger.Error(ex, msg);
        }

        public static void LogDebug( string msg)
        {        
            // Write to your log file using NLog
            ErrorLogger.Debug(msg);
        }
    }
}
