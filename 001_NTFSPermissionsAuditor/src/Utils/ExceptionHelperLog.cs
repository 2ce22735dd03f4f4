/*
 * Logs an exception with a message through Logger and returns the same exception, so the call can
 * be chained.
 */
using System;

namespace NTFSPermissionsAuditor.Utils
{
    public static class ExceptionHelperLog
    {
        public static Exception Log(this Exception ex, string msg)
        {
            Logger.WriteLog(msg, ex);
            return ex;
        }
    }
}
