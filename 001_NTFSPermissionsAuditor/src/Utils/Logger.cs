/*
 * Writes timestamped log lines to a file in the local app-data folder, to the console, or to both,
 * as set by the static LoggerEnabled and ConsoleMode switches. The public methods compose or
 * prefix a message and pass it to one private WriteLog, which does its writing under a static
 * lock. CmdMode picks a separate file name.
 */
using System;
using System.IO;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace NTFSPermissionsAuditor.Utils
{
    public class Logger
    {
        private static readonly object Locker = new object();
        private static string LogName = "NTFSPermissionsAuditor.log";
        private static string LogNameCmd = "NTFSPermissionsAuditorCmd.log";
        public static string AppDataPath = DBHelper.GetLocalAppDataFolder();
        public static bool LoggerEnabled = false;
        public static bool ConsoleMode = false;
        public static bool CmdMode = false;

        public static void WriteLog(string message, Exception ex)
        {
            WriteLog(message + "; Message = " + ex.Message + "; StackTrace = " + ex.StackTrace);
        }

        public static void WriteInfoLog(string message)
        {
            WriteLog("INFO: " + message);
        }

        public static void WriteDebugLog(string message)
        {
            WriteLog("DEBUG: " + message);
        }

        private static void WriteLog(string message)
        {
            // With both outputs off, the message is dropped before the lock is taken.
            if (!LoggerEnabled && !ConsoleMode)
                return;

            lock (Locker)
            {
                if (LoggerEnabled)
                {
                    CreateAppDataFolder();
                    // The file is opened in append mode for each message, so each line is written
                    // and the file closed before the lock is released.
                    using (StreamWriter outputFile = new StreamWriter(Path.Combine(AppDataPath, CmdMode ? LogNameCmd : LogName), true))
                    {
                        // Only the file copy is trimmed and timestamped; the console gets the
                        // message as passed.
                        outputFile.WriteLine(DateTime.Now.ToString() + " - " + message.Trim());
                    }
                }
                if (ConsoleMode)
                {
                    Console.WriteLine(message);
                }
            }
        }

        private static void CreateAppDataFolder()
        {
            if (Directory.Exists(AppDataPath))
                return;

            Directory.CreateDirectory(AppDataPath);
        }
    }
}
