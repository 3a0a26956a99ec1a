using System;
using System.IO;

namespace ViewImageKing360
{
    /// <summary>
    /// Appends timestamped lines to text files in the Log folder under the user's local
    /// application data. AssemblyInfoHelpBase's static initializers log through this class, so it
    /// reads only the constant LocalData from there, and it never throws.
    /// </summary>
    public static class LogHelpBase
    {
        private static readonly object LockObject = new object();

        /// <summary>
        /// 记录异常.
        /// </summary>
        /// <param name="ex">Exception.</param>
        /// <param name="logName">日志文件名.</param>
        public static void LogException(Exception ex, string logName)
        {
            LogExceptionLog(ex?.ToString(), logName);
        }

        /// <summary>
        /// 记录日志. For example, logName "error_log" writes to Log\error_log.txt.
        /// </summary>
        /// <param name="message">message.</param>
        /// <param name="logName">日志文件名.</param>
        public static void LogExceptionLog(string message, string logName)
        {
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AssemblyInfoHelpBase.LocalData, "Log");
                lock (LockObject)
                {
                    Directory.CreateDirectory(logPath);
                    File.AppendAllText(Path.Combine(logPath, logName + ".txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
