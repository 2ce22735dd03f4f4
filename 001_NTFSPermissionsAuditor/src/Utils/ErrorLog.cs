/*
 * Holds one audit log entry: a timestamp, a severity, a message, the folder it concerns and, for
 * failures, the exception behind it. The constructor used decides the severity: exception
 * constructors give Error, a message with a path gives Warning and a message alone gives Info.
 * DebugLog is an Info entry flagged with Debug and carrying a path. Icon maps severity to an image
 * path, and ToString renders the entry as one comma-separated line.
 */
using NTFSPermissionsAuditor.Utils;
using System.Globalization;

namespace NTFSPermissionsAuditor.Utils
{
    public class ErrorLog
    {
        public enum LogType
        {
            Info,
            Warning,
            Error
        }
        public DateTime ErrorDate { get; set; }
        public string? Message { get; set; }
        public bool Debug { get; set; }

        public string? FolderPath { get; set; }
        public Exception? Error { get; set; }

        /// <summary>
        /// Empty when the entry holds no exception.
        /// </summary>
        public string ErrorStack
        {
            get
            {
                if (Error != null)
                {
                    return Error.StackTrace;
                }
                return string.Empty;
            }
        }

        public LogType Type { get; set; }

        /// <summary>
        /// Info, and any value not matched below, falls back to the info image.
        /// </summary>
        public string Icon
        {
            get
            {
                switch (Type)
                {
                    case LogType.Warning:
                        return "Images/warning-16.png";
                    case LogType.Error:
                        return "Images/error-16.png";
                    default:
                        return "Images/info-16.png";
                }
            }
        }

        public ErrorLog(Exception ex)
        {
            ErrorDate = DateTime.Now;
            Message = ex.Message;
            FolderPath = string.Empty;
            Error = ex;
            Type = LogType.Error;
        }

        /// <summary>
        /// Unlike the single-argument constructor, the message flattens the whole inner exception
        /// chain, with extraMessage in front.
        /// </summary>
        public ErrorLog(Exception ex, string path, string? extraMessage = null)
        {
            ErrorDate = DateTime.Now;
            Message = BuildErrorMessage(ex, extraMessage);
            FolderPath = path;
            Error = ex;
            Type = LogType.Error;
        }

        /// <summary>
        /// Joins extraMessage (when non-empty) and each message down the InnerException chain with
        /// " -&gt; ". For extra "Scan failed" and an outer "Access denied" wrapping "Disk error",
        /// the result is "Scan failed -&gt; Access denied -&gt; Disk error".
        /// </summary>
        private string BuildErrorMessage(Exception ex, string? extraMessage)
        {
            var messages = new List<string>();
            if (!string.IsNullOrEmpty(extraMessage))
                messages.Add(extraMessage);

            var current = ex;
            while (current != null)
            {
                messages.Add(current.Message);
                current = current.InnerException;
            }
                
            return string.Join(" -> ", messages);
        }

        public ErrorLog(string message, string path)
        {
            ErrorDate = DateTime.Now;
            Message = message;
            FolderPath = path;          
            Type = LogType.Warning;
        }

        public ErrorLog(string message)
        {
            ErrorDate = DateTime.Now;
            Message = message;
            Type = LogType.Info;
        }

        /// <summary>
        /// The date uses the invariant culture, so the text is the same on any locale. A null
        /// Message or FolderPath is written as an empty field.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}", ErrorDate.ToString(CultureInfo.InvariantCulture), Type.ToString(),  Message, FolderPath);
        }
    }

    public class DebugLog : ErrorLog
    {
        /// <summary>
        /// Type stays Info from the base constructor; the Debug flag is what sets this entry apart.
        /// </summary>
        public DebugLog(string message, string path) : base(message)
        {
            Debug = true;
            FolderPath = path;
        }
    }
}
