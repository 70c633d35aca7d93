using System;
using System.IO;
using Zallatra.Visio.Domain.Interfaces;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// Appends errors, with their time, to a log file; never throws.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly object sync = new object();

        public FileLogger(string logFile)
        {
            LogFile = logFile;
        }

        public string LogFile { get; private set; }

        public void WriteError(Exception exception)
        {
            try
            {
                lock (sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Logging must never break the program.
            }
        }
    }
}
