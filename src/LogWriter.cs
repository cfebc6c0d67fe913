/*
 * The singleton's constructor builds the log path once and creates its folder under the
 * machine-wide application data folder if it is missing. Each write opens, appends to and closes
 * the file while holding a lock, so lines from different threads in this process do not
 * interleave.
 */
using System;
using System.IO;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Lazy singleton appending timestamped lines to the log file in the app's data folder.
    /// </summary>
    public sealed class LogWriter
    {
        private static readonly Lazy<LogWriter> lazy = new Lazy<LogWriter>(() => new LogWriter());

        private readonly object fileLock = new object();

        private readonly string logPath;

        private LogWriter()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect");
            Directory.CreateDirectory(folder);
            logPath = Path.Combine(folder, "log.txt");
        }

        public static LogWriter Instance { get { return lazy.Value; } }

        public void LogWrite(string logMessage)
        {
            lock (fileLock)
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + logMessage + Environment.NewLine);
            }
        }
    }
}
