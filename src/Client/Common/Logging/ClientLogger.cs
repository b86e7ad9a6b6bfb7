/*
 * Each logger stamps its lines with its type's full name and writes through one process-wide lock,
 * so lines from all instances and threads are appended whole. GetInstance builds a new logger on
 * each call. The level methods differ only in the level word they pass to Write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Intuit.Spc.Esd.Client.Common.Utilities;
using Intuit.Spc.Esd.Core.Portable.Logging;

namespace Intuit.Spc.Esd.Client.Common.Logging
{
    /// <summary>
    /// Appends a line (time, thread, level, type, text) to the log file
    /// </summary>
    public class ClientLogger
    {
        private static readonly object sWriteLock = new object();

        private readonly string mTypeName;

        protected ClientLogger(Type type)
        {
            mTypeName = type.FullName;
        }

        public static ClientLogger GetInstance(Type type)
        {
            return new ClientLogger(type);
        }

        public static string FormatDateTime(DateTime dateTime)
        {
            // Invariant culture and a 24-hour clock with milliseconds keep the stamp the same
            // whatever the machine's locale.
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public void Method(MethodBase method)
        {
            Write("TRACE", "Entering " + method.Name);
        }

        public void Trace(string message)
        {
            Write("TRACE", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warning(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        public void Error(string message, Exception exception)
        {
            // The exception's ToString, with its type, message and stack trace, follows the text.
            Write("ERROR", message + " - " + exception);
        }

        private void Write(string level, string message)
        {
            string line = FormatDateTime(DateTime.Now) + " [" + Thread.CurrentThread.ManagedThreadId + "] " + level + " " + mTypeName + " - " + message + Environment.NewLine;
            // A directory set on Logger is used first; otherwise the client's Logs folder, which
            // is created if absent.
            string directory = Logger.DefaultLogDirectoryPath ?? ClientDirectoryUtilities.GetLogFileDirectory();
            lock (sWriteLock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(directory, Logger.DefaultLogFileName), line);
                }
                catch (IOException)
                {
                    // Only IOException falls back to standard error; other exceptions reach the
                    // caller.
                    Console.Error.Write(line);
                }
            }
        }
    }
}
