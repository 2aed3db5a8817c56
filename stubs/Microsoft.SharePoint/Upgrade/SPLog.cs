// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.SharePoint.Upgrade
{
    /// <summary>
    /// Writes lines to the upgrade log file (SPManager.LogFile).
    /// </summary>
    public sealed partial class SPLog
    {
        private static readonly object s_fileLock = new object();
        private readonly string m_name;

        private SPLog(string name)
        {
            m_name = name;
        }

        public static SPLog GetInstance(string name)
        {
            return new SPLog(name);
        }

        public void WriteLog(string message, LogLevel level)
        {
            Write(message, level);
        }

        public void WriteLog(string message, Exception exception, LogLevel level)
        {
            Write(message + Environment.NewLine + exception, level);
        }

        private void Write(string message, LogLevel level)
        {
            string line = "[" + m_name + "] [" + level + "] [" + DateTime.Now.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "]: " + message;
            lock (s_fileLock)
            {
                string file = SPManager.LogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// Levels of upgrade log lines.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Information,
        Warning,
        Error
    }
}
