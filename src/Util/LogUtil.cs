/*
 * Appends one line per call to log.txt in a logs folder it creates under Config.Dir: the time to
 * the millisecond, the level, then the message. The lock keeps appends from different threads in
 * this process from interleaving. Any failure, such as a locked file, is swallowed, so a log call
 * never throws to its caller.
 */
using System;
using System.IO;

namespace GifClient.Util
{
    /// <summary>
    /// Appends timestamped lines to logs\log.txt under Config.Dir; logging never throws.
    /// </summary>
    public static class LogUtil
    {
        private static readonly object locker = new object();

        public static void Information(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception e, string message)
        {
            // The exception's text goes on the lines after the message.
            Write("ERROR", message + Environment.NewLine + e);
        }

        private static void Write(string level, string message)
        {
            try
            {
                string dir = Path.Combine(Config.Dir, "logs");
                Directory.CreateDirectory(dir);
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(dir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
