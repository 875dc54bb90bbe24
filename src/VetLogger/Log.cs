/*
 * Appends timestamped error lines to VetLogger.log in the system temp folder, and one shared lock
 * serializes writes from concurrent callers.
 */
using System;
using System.IO;

namespace VetLogger
{
    /// <summary>
    /// Schreibt Fehler in die Datei VetLogger.log im Temp-Ordner
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static void Error(object message)
        {
            // The message is concatenated through its ToString, so an exception is written with
            // its full type name and message.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + message + Environment.NewLine;

            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "VetLogger.log"), line);
            }
        }
    }
}
