// Stand-in for the panel's psabackupcommon logging library: named log writers filtered by level,
// and lists of registered errors, warnings and infos that callers drain through events.
using System;
using System.Collections.Generic;
using System.IO;

namespace psabackupcommon.Logger
{
    public enum LogLevel
    {
        ERROR,
        WARNING,
        INFO,
        DEBUG,
        TRACE
    }

    public abstract class AbstractLogWriter
    {
        protected AbstractLogWriter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        protected abstract void physicalWrite(LogLevel level, DateTime date, string message, string details);

        protected virtual bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return true;
        }

        internal void write(LogLevel level, DateTime date, string message, string details)
        {
            if (enableWrite(level, date, message, details))
                physicalWrite(level, date, message, details);
        }
    }

    /// <summary>Appends one line per message to a file.</summary>
    public class FileLogWriter : AbstractLogWriter
    {
        private readonly string m_fileName;

        public FileLogWriter(string name, string fileName) : base(name)
        {
            m_fileName = fileName;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}: {2}", date, level, message);
            if (!string.IsNullOrEmpty(details))
                line += " ( " + details + " )";
            try
            {
                lock (this)
                    File.AppendAllText(m_fileName, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log file that went away must not break the run.
            }
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
        public bool Canceled { get; set; }
    }

    public delegate void ErrorEventHandler(object userData, ErrorEventArgs args);

    public static class Logger
    {
        private static readonly object s_lock = new object();
        // A writer added under a name already in use replaces the earlier one.
        private static readonly Dictionary<string, AbstractLogWriter> s_writers = new Dictionary<string, AbstractLogWriter>();
        private static readonly List<Exception> s_errors = new List<Exception>();
        private static readonly List<Exception> s_warnings = new List<Exception>();
        private static readonly List<Exception> s_infos = new List<Exception>();

        public static event ErrorEventHandler OnError;
        public static event ErrorEventHandler OnWarning;
        public static event ErrorEventHandler OnInfo;

        public static void AddLogWriter(AbstractLogWriter writer)
        {
            lock (s_lock)
                s_writers[writer.Name] = writer;
        }

        private static void write(LogLevel level, string message, string details)
        {
            List<AbstractLogWriter> writers;
            lock (s_lock)
                writers = new List<AbstractLogWriter>(s_writers.Values);
            DateTime now = DateTime.Now;
            foreach (AbstractLogWriter writer in writers)
                writer.write(level, now, message, details);
        }

        public static void Error(string message, string details) { write(LogLevel.ERROR, message, details); }
        public static void Warning(string message, string details) { write(LogLevel.WARNING, message, details); }
        public static void Info(string message, string details) { write(LogLevel.INFO, message, details); }
        public static void Debug(string message) { write(LogLevel.DEBUG, message, null); }
        public static void Debug(string message, string details) { write(LogLevel.DEBUG, message, details); }
        public static void Trace(string message, string details) { write(LogLevel.TRACE, message, details); }

        public static void IgnoreError(Exception ex)
        {
            write(LogLevel.DEBUG, "Error ignored", ex == null ? null : ex.ToString());
        }

        public static void RegisterError(Exception ex) { lock (s_lock) s_errors.Add(ex); }
        public static void RegisterWarning(Exception ex) { lock (s_lock) s_warnings.Add(ex); }
        public static void RegisterInfo(Exception ex) { lock (s_lock) s_infos.Add(ex); }

        /// <summary>Raises the event once for each kept exception.</summary>
        private static void process(List<Exception> list, ErrorEventHandler handler, object userData)
        {
            List<Exception> kept;
            lock (s_lock)
                kept = new List<Exception>(list);
            if (handler == null)
                return;
            foreach (Exception ex in kept)
                handler(userData, new ErrorEventArgs(ex));
        }

        public static void ProcessRegisteredErrors(object userData) { process(s_errors, OnError, userData); }
        public static void ProcessRegisteredWarnings(object userData) { process(s_warnings, OnWarning, userData); }
        public static void ProcessRegisteredInfos(object userData) { process(s_infos, OnInfo, userData); }

        public static void ResetRegistredErrors() { lock (s_lock) s_errors.Clear(); }
        public static void ResetRegistredWarnings() { lock (s_lock) s_warnings.Clear(); }
        public static void ResetRegistredInfos() { lock (s_lock) s_infos.Clear(); }
    }
}
