/*
 * Writes log entries to standard output as one UTF-8 line each, filtered by a numeric verbosity
 * level. The base writer calls enableWrite for each entry to decide whether physicalWrite runs.
 * physicalWrite builds the text with createMessage and sends it as raw bytes followed by CR LF.
 */
using System;
using System.Text;
using psabackupcommon.Logger;
using System.Globalization;

namespace psadumpagent {
    public class ConsoleLogWriter : AbstractLogWriter
    {
        public ConsoleLogWriter(string name, int verboseLevel) : base(name) {
            m_verboseLevel = verboseLevel;
        }

        /// <summary>
        /// Builds "[timestamp] LEVEL: message" with an invariant-culture timestamp that includes
        /// milliseconds. When details are present, newlines in the message and the details become
        /// spaces so the entry stays on one line, e.g. "[timestamp] INFO: Done ( 3 files )".
        /// Without details the message is returned unchanged.
        /// </summary>
        protected virtual string createMessage(LogLevel level, DateTime date, string message, string details)
        {
            string str = String.Format("[{1}] {0}: {2}", level.ToString(), date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo), message);
            if (details != null && details != String.Empty)
            {
                str = String.Format("{0} ( {1} )", str.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            }
            return str;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            try
            {
                string str = createMessage(level, date, message, details);
                var bytes = Encoding.UTF8.GetBytes(str);

                // Bytes go straight to the standard output stream, so the text is always UTF-8 and
                // the console's text encoding is not used. The stream is opened and disposed for
                // every entry, and any exception is swallowed so a logging failure never reaches
                // the caller.
                using (var console = Console.OpenStandardOutput())
                {
                    console.Write(bytes, 0, bytes.Length);
                    console.Write(new byte[] { 0x0D, 0x0A }, 0, 2);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A verbosity of N enables ERROR from 1, WARNING from 2, INFO from 3, DEBUG from 4 and
        /// TRACE from 5. At 0 or below only levels not listed here are written, because they
        /// default to true.
        /// </summary>
        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            switch (level)
            {
                case LogLevel.WARNING: return m_verboseLevel > 1;
                case LogLevel.INFO: return m_verboseLevel > 2;
                case LogLevel.DEBUG: return m_verboseLevel > 3;
                case LogLevel.TRACE: return m_verboseLevel > 4;
                case LogLevel.ERROR: return m_verboseLevel > 0;
                default:
                    return true;
            }
        }

        private int m_verboseLevel;

    }
}
