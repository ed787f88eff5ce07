using System;
using System.IO;
using System.Reflection;

namespace WelreLix
{
    /// <summary>
    /// Appends one line a call, with date and time, to a log file in the executable's folder.
    /// </summary>
    public class LogWriter
    {
        // The UI thread and the update workers write at once, so every line is written under one lock.
        private static readonly object Log_Lock = new object();

        private readonly string Log_Path;

        public LogWriter(string fileName)
        {
            Log_Path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
        }

        public void Log_Write(string message)
        {
            lock (Log_Lock)
            {
                File.AppendAllText(Log_Path, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
