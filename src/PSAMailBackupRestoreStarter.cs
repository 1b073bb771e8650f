/*
 * Runs one external mail backup or restore utility at a time as a child process and turns its
 * formatted standard output into a nested progress tree. A Start method builds the command line
 * and calls execUtil, which launches the process, opens a root MailTask and starts two async
 * readers: one splits standard output into records and dispatches them as task, step, log and
 * warning events, the other collects standard error as text. All run state sits in static fields,
 * so a second start fails until WaitForExit or WaitForTerminate has waited for both readers and
 * the exit, thrown a BUException on a non-zero exit code and reset that state. MailTask keeps the
 * open tasks as a parent chain and mirrors it onto whichever ITaskProgress is attached.
 */
using System.Diagnostics;
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Text;

namespace psadumpagent
{
    public sealed class PSAMailBackupRestoreStarter
	{
        public const string PSA_MAIL_BACKUP_UTIL = "PSAMailbackup.exe";
        public const string PSA_MAIL_RESTORE_UTIL = "PSAMailrestore.exe";
        private static string m_workDirectory = null;
        /// <summary>
        /// Holds the standard output bytes that do not yet end in a record separator; parseReadData
        /// consumes complete records from it and moves the leftover to the front.
        /// </summary>
        private static MemoryStream m_readStream = new MemoryStream();
        private static byte[] m_separator = new byte[] {(byte)'.'};
        
        /// <summary>
        /// Raised when reading standard output throws; the reader then stops instead of failing its
        /// task, so WaitForTerminate does not see that error.
        /// </summary>
        private static event ErrorEventHandler s_onReadingStreamError;

        /// <summary>
        /// Shared state of the single running utility: a non-null m_workProcess means a run is
        /// active, and WaitForTerminate clears all four fields together.
        /// </summary>
        static psabackupcommon.Process m_workProcess;
        static string m_workProcessExecutableName;
        static Task m_workProcessReadOutputTask;
        static Task<string> m_workProcessReadErrorTask;
        
        public static event ErrorEventHandler OnReadingStreamError {
            add { s_onReadingStreamError += value; }
            remove { s_onReadingStreamError -= value; }
        }

        /// <summary>
        /// AccountInfo is not put on the command line but passed to execUtil as inputInfo;
        /// logDirectory is optional here and adds --logpath only when non-empty.
        /// </summary>
        public static void StartMailContentListing(string TaskName, string AccountInfo,
                                                   string logDirectory, string listingFile)
        {
            if (TaskName == null) {
                throw new System.ArgumentNullException("TaskName");
            }
            if (AccountInfo == null) {
                throw new System.ArgumentNullException("AccountInfo");
            }
            if (listingFile == null) {
                throw new System.ArgumentNullException("listingFile");
            }

            string utilityName = PSA_MAIL_BACKUP_UTIL;
            
            // A relative WorkDirectory is later resolved under CommonEnv.PanelAdminBinDir, because
            // execUtil combines the two; an absolute one replaces that folder, since Path.Combine
            // returns a rooted second path unchanged.
            if (WorkDirectory != null) {
                utilityName = Path.Combine(WorkDirectory, PSA_MAIL_BACKUP_UTIL);
            }

            var parameters = new List<string>
            {
                String.Format("--pid={0}", Process.GetCurrentProcess().Id),
                "--formatoutput",
                String.Format("--listing-file={0}", listingFile)
            };

            if(!string.IsNullOrEmpty(logDirectory))
                parameters.Add(String.Format("--logpath={0}", logDirectory));

            execUtil(TaskName, utilityName, parameters, AccountInfo);
        }
        /// <summary>
        /// Same launch as the listing, but with --dump-file, and with --includes-file only when
        /// includesPath is non-empty.
        /// </summary>
        public static void StartMailContentBackup(string TaskName, string AccountInfo,
                                                  string logDirectory, string dumpFile, string includesPath=null)
        {
            if (TaskName == null)
            {
                throw new System.ArgumentNullException("TaskName");
            }
            if (AccountInfo == null)
            {
                throw new System.ArgumentNullException("AccountInfo");
            }
            if (dumpFile == null)
            {
                throw new System.ArgumentNullException("dumpFile");
            }

            string utilityName = PSA_MAIL_BACKUP_UTIL;
            if (WorkDirectory != null)
            {
                utilityName = Path.Combine(WorkDirectory, PSA_MAIL_BACKUP_UTIL);
            }

            var parameters = new List<string>
            {
                String.Format("--pid={0}", Process.GetCurrentProcess().Id),
                "--formatoutput",
                String.Format("--dump-file={0}", dumpFile)
            };
            if (!string.IsNullOrEmpty(includesPath))
                parameters.Add(String.Format("--includes-file={0}", includesPath));

            if (!string.IsNullOrEmpty(logDirectory))
                parameters.Add(String.Format("--logpath={0}", logDirectory));

            execUtil(TaskName, utilityName, parameters, AccountInfo);
        }
        /// <summary>
        /// Path of the temporary dump list of the running restore; it is set only after a
        /// successful start and deleted by WaitForTerminate.
        /// </summary>
        static  string m_dumpFilesArg;

        public static void StartMailContentRestore(string TaskName, string AccountInfo, string LogDirectory,
                                                 SortedDictionary<string,string> dumpFiles, bool deleteDumps)
        {
            if (TaskName == null) {
                throw new System.ArgumentNullException("TaskName");
            }
            if (AccountInfo == null) {
                throw new System.ArgumentNullException("AccountInfo");
            }
            // Unlike the backup starters, a restore needs a log directory: --logpath is always
            // passed.
            if (LogDirectory == null) {
                throw new System.ArgumentNullException("LogDirectory");
            }
            if (dumpFiles == null) {
                throw new System.ArgumentNullException("dumpFiles");
            }


            string utilityName = PSA_MAIL_RESTORE_UTIL;
            if (WorkDirectory != null) {
                utilityName = Path.Combine(WorkDirectory, PSA_MAIL_RESTORE_UTIL);
            }
            
            // The dump list is written as one "key<TAB>value" line per entry, in the
            // SortedDictionary's key order, e.g. "a.dump" mapped to "x" gives the line
            // "a.dump\tx".
            string dumpFilesArg = CommonEnv.GetTempFileName("pmbrs-smcr-files");
            using(var files = new StreamWriter(dumpFilesArg))
                foreach (var kvp in dumpFiles)
                    files.WriteLine($"{kvp.Key}\t{kvp.Value}");

            var parameters = new List<string> {
                                         String.Format("--pid={0}", Process.GetCurrentProcess().Id),
                                         "--formatoutput",
                                         String.Format("--dump-files={0}", dumpFilesArg),
                                         String.Format("--logpath={0}", LogDirectory)
            };
            if (deleteDumps)
                parameters.Add("--deletedumps");

            // A start that fails deletes its own list; a running restore keeps the one it was given.
            try {
                execUtil(TaskName, utilityName, parameters, AccountInfo);
            } catch {
                psabackupcommon.FileUtils.TryDeleteFile(dumpFilesArg);
                throw;
            }
            m_dumpFilesArg = dumpFilesArg;
        }

        /// <summary>
        /// Waits with no progress target, so task records are only tracked, not shown.
        /// </summary>
        public static void WaitForExit()
        {
            WaitForTerminate(null);
        }
        /// <summary>
        /// Must follow a successful Start call; with no running process it does nothing and throws
        /// nothing.
        /// </summary>
        public static void WaitForTerminate(ITaskProgress taskprogress)
        {
            if (m_workProcess != null) {
                // The previous progress target is saved so that the finally block can restore it;
                // setting the new one replays the open task chain onto it.
                ITaskProgress lastTaskProgress = MailTask.TaskProgress;
                try {
                    MailTask.TaskProgress = taskprogress;
					// Both readers must finish before the exit code is read, so all output has
					// been parsed and the error text is complete for the exception message; an
					// exception from the standard error reader surfaces here as an
					// AggregateException.
					Task.WaitAll(m_workProcessReadOutputTask, m_workProcessReadErrorTask);
                    m_workProcess.WaitForExit();
                    if (m_workProcess.ExitCode != 0) {
                        throw new BUException(string.Format("{0} exit with code {1}: {2}",
                                                           m_workProcessExecutableName,
                                                           m_workProcess.ExitCode, m_workProcessReadErrorTask.Result));
                    }
                    // On success the task chain is closed while the caller's progress target is
                    // still attached, so its tasks are ended there before the old target comes
                    // back.
                    MailTask.CloseAllTask();
                } finally {
                    m_workProcess.Close();
                    m_workProcess = null;
                    m_workProcessExecutableName = null;
                    m_workProcessReadOutputTask = null;
                    m_workProcessReadErrorTask = null;
                    MailTask.TaskProgress = lastTaskProgress;
                    MailTask.CloseAllTask();
                    if (!string.IsNullOrEmpty(m_dumpFilesArg))
                    {
                        psabackupcommon.FileUtils.TryDeleteFile(m_dumpFilesArg);
                        m_dumpFilesArg = null;
                    }
                }
            }
        }

        public static string WorkDirectory {
            get {
                return m_workDirectory;
            }
            set {
                m_workDirectory = value;
            }
        }

        /// <summary>
        /// Starts the utility found at PanelAdminBinDir combined with utilName; any failure,
        /// including a run still in progress, comes out as a BUException carrying the cause's
        /// message.
        /// </summary>
        private static void execUtil(string taskName, string utilName, IEnumerable<string> arguments, string inputInfo)
        {
            if (string.IsNullOrEmpty(taskName)) {
                throw new ArgumentException("TaskName");
            }
            if (string.IsNullOrEmpty(utilName)) {
                throw new ArgumentException("utilName");
            }
            try {
                if (m_workProcess != null) {
                    throw new BUException("Process already started!");
                }
                // The name is stored before launching so that the non-zero exit message of
                // WaitForTerminate can name the utility.
                m_workProcessExecutableName = utilName;
                m_workProcess = psabackupcommon.ExecUtils.execExtUtilAsync(Path.Combine(CommonEnv.PanelAdminBinDir, utilName),
                                                                           arguments, inputInfo, true, true);
                // The root task is opened before the readers start, so every record parsed from
                // the output lands under it.
                MailTask.NewTask(taskName);
                m_workProcessReadOutputTask = ReadWorkProcessOutputAsync();
                m_workProcessReadErrorTask = ReadWorkProcessErrorAsync();
            } catch (Exception ex) {
                throw new BUException(string.Format("Cannot start utility '{0}' [{1}]!", utilName, ex.Message), ex);
            }
        }

        /// <summary>
        /// Reads raw bytes rather than text so that records can be split on the byte sequence
        /// newline, dot, carriage return before UTF-8 decoding.
        /// </summary>
        private static async Task ReadWorkProcessOutputAsync()
        {
            try {
                byte[] buffer = new byte[4096];
                int bytesRead;
                while (0 < (bytesRead = await m_workProcess.StandardOutput.BaseStream.ReadAsync(buffer, 0, buffer.Length))) {
                    m_readStream.Write(buffer, 0, bytesRead);
                    parseReadData();
                }
                // Once output ends, the errors and warnings still gathered on the current task are
                // sent to the progress target.
                MailTask.ShowMessages();
            } catch (Exception ex) {
                riseOnReadingStreamError(ex);
            }
        }

        /// <summary>
        /// Collects all of standard error; the result is only read for the exit code message in
        /// WaitForTerminate.
        /// </summary>
        private static async Task<string> ReadWorkProcessErrorAsync()
        {
            StringBuilder error = new StringBuilder();
            char[] buffer = new char[4096];
            int charsRead;
            while (0 < (charsRead = await m_workProcess.StandardError.ReadAsync(buffer, 0, buffer.Length))) {
                error.Append(buffer, 0, charsRead);
            }
            return error.ToString();
        }

        /// <summary>
        /// Calls each subscriber separately and ignores exceptions they throw, so one failing
        /// handler does not keep the others from running; with no subscribers the error is dropped.
        /// </summary>
        private static void riseOnReadingStreamError(Exception ex)
        {
            if (s_onReadingStreamError == null) {
                return;
            }
            foreach (ErrorEventHandler handler in s_onReadingStreamError.GetInvocationList()) {
                try {
                    handler(ex);
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Scans the buffered bytes for a separator of newline, dot, carriage return and turns each
        /// record before it into a MailTask event. For "TaskStart:Copy\n.\r\nStep:mail\n.\r" the
        /// first record is "TaskStart:Copy" after trimming, and the second starts at the carriage
        /// return, which Trim also removes.
        /// </summary>
        private static void parseReadData()
        {
            int length = (int)m_readStream.Position;
            if (length > 0) {
                byte[] data = m_readStream.GetBuffer();
                int start = 0;
                // The scan stops one byte early because the check looks at i + 1; a separator
                // whose carriage return is the last buffered byte is found after the next read
                // appends to it.
                for (int i = 1; i < length - 1; i++) {
                    if (data[i] == (byte)'.' && data[i + 1] == (byte)'\r' && data[i - 1] == (byte)'\n') {
                        string line = Encoding.UTF8.GetString(data, start, i - start).Trim();
                        if (isKey(ref line, ProgressTypes.TaskStart)) {
                            MailTask.NewTask(line);
                        } else if (isKey(ref line, ProgressTypes.TaskEnd)) {
                            MailTask.EndCurrentTask();
                        } else if (isKey(ref line, ProgressTypes.Error) || isKey(ref line, ProgressTypes.Warning)) {
                            MailTask.AddLog(line, null);
                            MailTask.AddWarning(string.Format("{0}: {1}", MailTask.GetCurrentTask().Name, line), null);
                        } else if (isKey(ref line, ProgressTypes.LogError)) {
                            MailTask.AddLog(line, null);
                        } else if (isKey(ref line, ProgressTypes.Step)) {
                            MailTask.Step = line;
                        } else {
                            MailTask.AddLog(line, null);
                        }
                        start = i + 1;
                    }
                }
                // Only when at least one record was consumed is the unterminated rest moved to the
                // start of the stream; otherwise the stream keeps growing until a separator
                // arrives.
                if (start > 0) {
                    m_readStream.SetLength(0);
                    m_readStream.Write(data, start, length - start);
                }
            }
        }

        /// <summary>
        /// Tests for the prefix "&lt;ProgressType&gt;:" and, on a match, strips it through the ref
        /// argument: "Step:Copying" becomes "Copying" and true is returned.
        /// </summary>
        private static bool isKey(ref string data, ProgressTypes progressType)
        {
            string key = progressType.ToString() + ":";
            if (data.StartsWith(key)) {
                data = data.Substring(key.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// One stored error or warning; Details, when set, is shown as indented lines under Text.
        /// </summary>
        public class Message {
            public string Text;
            public string Details;
            public Message(string text, string details) {
                Text = text;
                Details = details;
            }
        }
        /// <summary>
        /// Member names are used verbatim as record prefixes through ToString, so renaming one
        /// changes which output records are recognised.
        /// </summary>
        public enum ProgressTypes
        {
            TaskStart,
            TaskEnd,
            Step,
            Error,
            Warning,
            LogError
        }
		/// <summary>
		/// Tracks the open tasks as a chain from the current task to the root through m_parent, and
		/// mirrors each one as an ITask of the attached ITaskProgress; static members change shared
		/// state under syncObject.
		/// </summary>
		private class MailTask {
            static MailTask m_currentTask;
            static ITaskProgress m_taskProgress;
            static string m_step;
            string m_name;
            MailTask m_parent;
            ITask m_task;
            readonly ArrayList m_errors = new ArrayList();
            readonly ArrayList m_warnings = new ArrayList();
            static object syncObject = new object();

            /// <summary>
            /// Creating a task pushes it: it becomes the current task with the old current as its
            /// parent; callers go through NewTask so this runs under the lock.
            /// </summary>
            protected MailTask(string name)
            {
                if (name == null) {
                    throw new ArgumentNullException("name");
                }
                m_name = name;
                m_parent  = m_currentTask;
                m_currentTask = this;
                if (m_taskProgress != null) {
                    m_task = m_taskProgress.startTask(name);
                }
            }

            public static MailTask NewTask(string Name)
            {
                lock(syncObject) {
                    return new MailTask(Name);
                }
            }
            public static MailTask GetCurrentTask()
            {
                return m_currentTask;
            }
            
            public static void EndCurrentTask()
            {
                lock(syncObject) {
                    if (m_currentTask != null) {
                        m_currentTask.EndTask();
                    }
                }
            }
            /// <summary>
            /// Pops this task, disposes its ITask and hands its collected errors and warnings to
            /// the parent, so messages reach the root as tasks close.
            /// </summary>
            protected void EndTask()
            {
                m_currentTask  = m_parent;
                if (m_task != null) {
                    m_task.Dispose();
                }
                if (m_parent != null) {
                    m_parent.AssignErrors(m_errors, m_warnings);
                }
            }
            protected void AssignErrors(ArrayList errors, ArrayList warnings)
            {
                if (errors != null) { 
                    m_errors.AddRange(errors);
                }
                if (warnings != null) {
                    m_warnings.AddRange(warnings);
                }
            }

            public string Name {
                get {
                    return m_name;
                }
            }
            
            /// <summary>
            /// New messages are kept while fewer than eleven are stored, so at most eleven exist;
            /// FormatMessages then shows ten and a truncation line.
            /// </summary>
            protected void AddErrorMessage(string Text, string Details)
            {
                if (m_errors.Count <= 10) {
                    m_errors.Add(new Message(Text, Details));
                }
            }
            protected void AddWarningMessage(string Text, string Details)
            {
                if (m_warnings.Count <= 10) {
                    m_warnings.Add(new Message(Text, Details));
                }
            }
            public static void AddError(string Text, string Details)
            {
                lock(syncObject) {
                    if (m_currentTask != null) {
                        m_currentTask.AddErrorMessage(Text, Details);
                    }
                }
            }
            /// <summary>
            /// Logs go straight to the progress target and are dropped when none is attached.
            /// </summary>
            public static void AddLog(string Text, string Details)
            {
                lock(syncObject) {
                    if (m_taskProgress != null) {
                        m_taskProgress.addLog(Text);
                        if (Details != null) {
                            m_taskProgress.addLog(Details);
                        }
                    }
                }
            }
            public static void AddWarning(string Text, string Details)
            {
                lock(syncObject) {
                    if (m_currentTask != null) {
                        m_currentTask.AddWarningMessage(Text, Details);
                    }
                }
            }
            /// <summary>
            /// Shows and clears the messages of the current task only; messages of closed tasks
            /// have already been merged into it.
            /// </summary>
            public static void ShowMessages()
            {
                lock (syncObject) {
                    if (m_currentTask != null && m_taskProgress != null) {
                        m_currentTask.ShowProgress(m_taskProgress);
                    }
                }
            }

            protected void SetStep(string step)
            {
                if (m_task != null) {
                    m_task.addLog(step);
                }
            }

            /// <summary>
            /// Changing the target disposes the ITask objects of the whole open chain, then
            /// recreates them on the new target; with a null target the chain is only erased.
            /// </summary>
            internal static ITaskProgress TaskProgress 
            {
                get {
                    return m_taskProgress;
                }
                set {
                    if (m_taskProgress != value) {
                        lock(syncObject) {
                            if (m_taskProgress != null && m_currentTask != null) {
                                m_currentTask.eraseProgress(m_taskProgress);
                            }
                            m_taskProgress = value;
                            if (value != null && m_taskProgress != null && m_currentTask != null) {
                                m_currentTask.playProgress(m_taskProgress);
                            }
                        }
                    }
                }
            }
            private void eraseProgress(ITaskProgress taskProgress)
            {
                if (m_task != null) {                    
                    m_task.Dispose();
                    m_task = null;
                }
                if (taskProgress != null && m_parent != null) {
                    m_parent.eraseProgress(taskProgress);
                }
            }
            /// <summary>
            /// Recurses to the parent before starting its own task, so the root is started first
            /// and each child nests under its parent in the new target.
            /// </summary>
            private void playProgress(ITaskProgress taskProgress)
            {
                if (m_parent != null) {
                    m_parent.playProgress(taskProgress);
                }
                m_task = taskProgress.startTask(this.Name);
            }
            /// <summary>
            /// The latest step text is kept even with no progress attached; a non-null step is
            /// written both to the current task's ITask and to the progress log.
            /// </summary>
            static public string Step 
            {
                get {
                    return m_step;
                }
                set {
                    m_step = value;
                    if (value != null) {
                        lock(syncObject) {
                            if (m_currentTask != null) {
                                m_currentTask.SetStep(value);
                            }
                            if (m_taskProgress != null) {
                                m_taskProgress.addLog(value);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Errors and warnings are shown as one message each and then cleared, so a second call
            /// shows only what arrived since.
            /// </summary>
            private void ShowProgress(ITaskProgress taskProgress)
            {
                if (m_errors.Count > 0) {
                    taskProgress.showError(this.FormatMessages(m_errors), null);
                    m_errors.Clear();
                }
                if (m_warnings.Count > 0) {
                    taskProgress.showWarning(FormatMessages(m_warnings), null);
                    m_warnings.Clear();
                }
            }
            /// <summary>
            /// Joins the messages with newlines, with detail lines indented by four spaces: Text
            /// "Failed" with Details "a\r\nb" gives "Failed\n    a\n    b". With more than ten,
            /// only the first ten are shown, followed by "... (truncated)".
            /// </summary>
            private string FormatMessages(ArrayList messages)
            {
                if (messages.Count > 10) {
                    messages = messages.GetRange(0, 10);
                    messages.Add(new Message("... (truncated)", null));
                }
                List<string> lines = new List<string>();
                foreach (Message m in messages) {
                    string line = m.Text;
                    if (!string.IsNullOrEmpty(m.Details)) {
                        List<string> detailLines =
                            new List<string>(m.Details.Split(new char[] {'\r', '\n'}, 
                                                             StringSplitOptions.RemoveEmptyEntries));
                        line += "\n";
                        line += string.Join("\n", detailLines.Select(
                                        detailLine => "    " + detailLine));
                    }
                    lines.Add(line);
                }
                return string.Join("\n", lines);
            }
            /// <summary>
            /// Pops tasks until none is open, which also merges every task's errors and warnings
            /// into its parent on the way up.
            /// </summary>
            public static void CloseAllTask()
            {
                lock(syncObject) {
                    while (m_currentTask != null) {
                        m_currentTask.EndTask();
                    }
                }
            }
		}

        /// <summary>
        /// Signature of the handlers of OnReadingStreamError; they receive the exception that
        /// stopped the output reader.
        /// </summary>
        public delegate void ErrorEventHandler(Exception ex);
    }
}
