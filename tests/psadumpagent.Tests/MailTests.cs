/*
 * Drives PSAMailBackupRestoreStarter and RestoreEnv's mail-content restore against the mail store
 * under Host.Root, with utilities looked up in WorkDirectory. The starter runs one utility process
 * at a time. A Start call launches it, and WaitForTerminate or WaitForExit must follow before the
 * next start. WaitForTerminate replays the progress records read from the utility's output onto an
 * ITaskProgress. Progress turns each callback into one line so that a test can compare the whole
 * sequence. Dumps are gzip-compressed tar archives, which ReadDump reads back into names and
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Xunit;

namespace psadumpagent.Tests
{
    public class MailTests
    {
        /// <summary>Records what the starter reports, one line per call.</summary>
        private class Progress : ITaskProgress
        {
            /// <summary>
            /// Written only through add, which locks the list. Tests read it after the wait has
            /// returned.
            /// </summary>
            public readonly List<string> Events = new List<string>();

            /// <summary>
            /// Lines from a task carry the task's name. Dispose records the task's end.
            /// </summary>
            private class Task : ITask
            {
                private readonly Progress m_owner;
                private readonly string m_name;
                public Task(Progress owner, string name) { m_owner = owner; m_name = name; }
                public void addLog(string name) { m_owner.add("task-log " + m_name + ": " + name); }
                public void Dispose() { m_owner.add("end " + m_name); }
            }

            private void add(string line) { lock (Events) Events.Add(line); }
            public ITask startTask(string name) { add("start " + name); return new Task(this, name); }
            public void addLog(string name) { add("log " + name); }
            /// <summary>
            /// Only the message is recorded; details are dropped.
            /// </summary>
            public void showError(string message, string details) { add("error " + message); }
            public void showWarning(string message, string details) { add("warning " + message); }
        }

        /// <summary>
        /// Mailboxes live at Store/domain/account/, with messages in subfolders such as cur and
        /// new.
        /// </summary>
        private static string Store { get { return Path.Combine(Host.Root, "mail"); } }

        private static string NewDomain()
        {
            // A fresh domain per test keeps its mailboxes apart from other tests' mailboxes in the
            // shared store.
            return "d" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".example";
        }

        private static void PutMail(string domain, string account, string file, string text)
        {
            // The folders on the way are created, so a mailbox exists once its first message is
            // put.
            string path = Path.Combine(Store, domain, account, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Accounts(string domain, params string[] names)
        {
            // Every account is written with the password "pw".
            return "<Accounts><Domain Name=\"" + domain + "\">"
                   + string.Concat(names.Select(n => "<Account Name=\"" + n + "\" Pwd=\"pw\"/>"))
                   + "</Domain></Accounts>";
        }

        private static Dictionary<string, string> ReadDump(string dump)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            // The dump is gunzipped and read as tar. Each entry's data is read as text and keyed
            // by its name, and a later entry with the same name overwrites an earlier one.
            using (TarReader reader = new TarReader(new GZipStream(File.OpenRead(dump), CompressionMode.Decompress)))
            {
                TarEntry entry;
                while ((entry = reader.GetNextEntry()) != null)
                    using (StreamReader text = new StreamReader(entry.DataStream))
                        entries[entry.Name] = text.ReadToEnd();
            }
            return entries;
        }

        private static string ReadLog(string sessionPath)
        {
            // The restore side logs to psarestore.log in the session folder.
            return File.ReadAllText(Path.Combine(sessionPath, "psarestore.log"));
        }

        [Fact]
        public void BackupPacksBothMailboxesAndReportsTheUtilityTasks()
        {
            string dir = Host.NewDir(), domain = NewDomain(), dump = Path.Combine(dir, "mail.tgz");
            PutMail(domain, "info", "cur/1", "Hello");
            PutMail(domain, "sales", "new/2", "Offer");
            // WorkDirectory is static and another test points it at its own folder, so each test
            // sets it.
            PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";
            Progress progress = new Progress();

            // The call returns at once. WaitForTerminate then replays the utility's progress onto
            // progress and returns when the process has ended.
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail backup", Accounts(domain, "info", "sales"), dir, dump);
            PSAMailBackupRestoreStarter.WaitForTerminate(progress);

            Dictionary<string, string> entries = ReadDump(dump);
            // Entry names are domain/account/relative path, sorted ordinally for a stable
            // comparison.
            Assert.Equal(new[] { domain + "/info/cur/1", domain + "/sales/new/2" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("Hello", entries[domain + "/info/cur/1"]);
            Assert.Equal("Offer", entries[domain + "/sales/new/2"]);
            // Each mailbox gets its own task inside the top task, which is named by the first
            // argument.
            Assert.Equal(new[] { "start Mail backup",
                                 "start Backup of mailbox info@" + domain, "end Backup of mailbox info@" + domain,
                                 "start Backup of mailbox sales@" + domain, "end Backup of mailbox sales@" + domain,
                                 "end Mail backup" },
                         progress.Events.Where(e => e.StartsWith("start ") || e.StartsWith("end ")));
            // Plain progress lines arrive as log calls, such as one per mailbox whose messages are
            // collected.
            Assert.Contains("log Collecting messages of sales@" + domain, progress.Events);
            Assert.DoesNotContain(progress.Events, e => e.StartsWith("warning ") || e.StartsWith("error "));
        }

        [Fact]
        public void ListingWritesTheFilesAndAMissingMailboxIsAWarning()
        {
            string dir = Host.NewDir(), domain = NewDomain(), listing = Path.Combine(dir, "listing.txt");
            PutMail(domain, "info", "cur/1", "Hello");
            PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";
            Progress progress = new Progress();

            // "ghost" has no folder in the store.
            PSAMailBackupRestoreStarter.StartMailContentListing("Mail listing", Accounts(domain, "info", "ghost"), null, listing);
            PSAMailBackupRestoreStarter.WaitForTerminate(progress);

            Assert.Equal(new[] { domain + "/info/cur/1" }, File.ReadAllLines(listing));
            string warning = Assert.Single(progress.Events, e => e.StartsWith("warning "));
            // The warning text is "task name: message", so a missing mailbox is reported under its
            // own task.
            Assert.StartsWith("warning Backup of mailbox ghost@" + domain + ": The mailbox of ghost@" + domain + " is missing", warning);
        }

        [Fact, UnsupportedOSPlatform("windows")]
        public void ProgressRecordsSplitAcrossReadsBecomeTasksLogsAndWarnings()
        {
            // A utility of the test's own that writes each kind of record, cut in the middle of a
            // record and between its "." and CR.
            string dir = Host.NewDir();
            // The starter runs the file named PSA_MAIL_BACKUP_UTIL inside WorkDirectory.
            string util = Path.Combine(dir, PSAMailBackupRestoreStarter.PSA_MAIL_BACKUP_UTIL);
            // Records end with "\n.\r\n". The sleeps make the reader see "Step:Half" apart from "
            // done", and a final "." apart from its CR, so it has to join pieces across reads.
            File.WriteAllText(util, "#!/bin/sh\ncat >/dev/null\nsleep 0.1\n"
                + "printf 'TaskStart:Pack\\n.\\r\\nStep:Half'\nsleep 0.2\nprintf ' done\\n.'\nsleep 0.2\n"
                + "printf '\\r\\nError:Disk is slow\\n.\\r\\nLogError:Retrying\\n.\\r\\nWarning:Skipped a file\\n.\\r\\n"
                + "TaskEnd:\\n.\\r\\nplain text\\n.\\r\\n'\n");
            File.SetUnixFileMode(util, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            PSAMailBackupRestoreStarter.WorkDirectory = dir;
            Progress progress = new Progress();

            // An empty account list still starts the utility, since this test's script ignores its
            // input.
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail backup", "<Accounts/>", null, Path.Combine(dir, "d.tgz"));
            PSAMailBackupRestoreStarter.WaitForTerminate(progress);

            // Step gives both a task log and a plain log. Error, LogError and Warning are all
            // logged. Error and Warning are also collected and, after the run, shown as one
            // warning of "task: text" lines joined by "\n". TaskEnd closes the open task, and a
            // record with no known prefix is a plain log.
            Assert.Equal(new[] { "start Mail backup", "start Pack",
                                 "task-log Pack: Half done", "log Half done",
                                 "log Disk is slow", "log Retrying", "log Skipped a file",
                                 "end Pack", "log plain text",
                                 "warning Pack: Disk is slow\nPack: Skipped a file",
                                 "end Mail backup" },
                         progress.Events);
        }

        [Fact]
        public void FailingUtilityAndSecondStartRaiseBUException()
        {
            string dir = Host.NewDir(), domain = NewDomain();
            PutMail(domain, "info", "cur/1", "Hello");
            PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";

            // The "missing" folder doesn't exist, so the utility cannot write the dump and exits
            // with code 1.
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail backup", Accounts(domain, "info"), null,
                                                               Path.Combine(dir, "missing", "mail.tgz"));
            // A nonzero exit becomes BUException, and its message carries the utility's name, exit
            // code and error text.
            BUException failed = Assert.Throws<BUException>(() => PSAMailBackupRestoreStarter.WaitForTerminate(new Progress()));
            Assert.Contains("PSAMailbackup.exe exit with code 1: cannot write the output", failed.Message);

            string dump = Path.Combine(dir, "mail.tgz");
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail backup", Accounts(domain, "info"), null, dump);
            // A start while the first utility still runs is refused, and the listing utility never
            // runs, so listing.txt is not created.
            BUException second = Assert.Throws<BUException>(() =>
                PSAMailBackupRestoreStarter.StartMailContentListing("Mail listing", Accounts(domain, "info"), null,
                                                                    Path.Combine(dir, "listing.txt")));
            Assert.Contains("Process already started!", second.Message);
            // WaitForExit lets the first backup finish without any progress sink.
            PSAMailBackupRestoreStarter.WaitForExit();
            Assert.Equal(new[] { domain + "/info/cur/1" }, ReadDump(dump).Keys);
            Assert.False(File.Exists(Path.Combine(dir, "listing.txt")));
        }

        [Fact]
        public void RestorePutsIdnDomainMailboxesBackAndLogsEachAccountOnceMasked()
        {
            string dir = Host.NewDir(), session = Host.NewDir(), dump = Path.Combine(dir, "mail.tgz");
            // Part of the domain is non-ASCII, and the random part keeps it unique.
            string domain = "bücher" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            // The store keeps mailboxes under the ASCII form of the domain.
            string asciiDomain = new IdnMapping().GetAscii(domain);
            PutMail(asciiDomain, "info", "cur/1", "Hello");
            PutMail(asciiDomain, "sales", "new/2", "Offer");
            PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail backup", Accounts(asciiDomain, "info", "sales"), null, dump);
            PSAMailBackupRestoreStarter.WaitForExit();
            // The mailboxes are deleted so that only the restore can bring them back.
            Directory.Delete(Path.Combine(Store, asciiDomain), true);

            // The restore needs this order: Init, then each account, then Extract, Start and Wait.
            RestoreEnv env = new RestoreEnv(new RestoreParams { m_sessionPath = session });
            env.InitMailContentRestore();
            // Accounts are given with the Unicode domain; the restore writes into its ASCII
            // folder.
            env.AddMailNameRestoreInfo("info", "secret-1", domain);
            env.AddMailNameRestoreInfo("sales", "secret-2", domain);
            env.ExtractDomainMailContent(dump);
            env.StartMailContentRestore();
            env.WaitForMailContentRestoreFinish();

            Assert.Equal("Hello", File.ReadAllText(Path.Combine(Store, asciiDomain, "info", "cur", "1")));
            Assert.Equal("Offer", File.ReadAllText(Path.Combine(Store, asciiDomain, "sales", "new", "2")));
            // The tech log has one mailbox element per account, in the order they were added, and
            // the file element of the last one is the path of its last restored message.
            XElement tech = XElement.Load(env.GetMailTechXmlLogFile());
            Assert.Equal(new[] { "info@" + asciiDomain, "sales@" + asciiDomain },
                         tech.Elements("mailbox").Select(m => (string)m.Attribute("name")));
            Assert.Equal(Path.Combine(Store, asciiDomain, "sales", "new", "2"), (string)tech.Elements("mailbox").Last().Element("file"));
            Assert.Empty(tech.Elements("warning"));
            string log = ReadLog(session);
            Assert.DoesNotContain("WARNING", log);
            // The start of the restore is logged exactly once.
            string started = Assert.Single(log.Split('\n'), l => l.Contains("Mail content restore started"));
            string accounts = started.Substring(started.IndexOf("Account info:"));
            // The account XML in the log shows every password as "*****".
            Assert.Equal("Account info: <Accounts><Domain Name=\"" + asciiDomain + "\">"
                         + "<Account Name=\"info\" Pwd=\"*****\" /><Account Name=\"sales\" Pwd=\"*****\" />"
                         + "</Domain></Accounts>", accounts.TrimEnd('\r'));
        }

        [Fact]
        public void RestoreFailureIsOnlyAWarningAndNoAccountsRunsNothing()
        {
            string dir = Host.NewDir(), bad = Path.Combine(dir, "bad.tgz");
            // Text that is not a gzip tar makes the restore utility fail.
            File.WriteAllText(bad, "not a dump");

            string session = Host.NewDir();
            RestoreEnv env = new RestoreEnv(new RestoreParams { m_sessionPath = session });
            env.InitMailContentRestore();
            env.AddMailNameRestoreInfo("info", "pw", NewDomain());
            env.ExtractDomainMailContent(bad);
            env.StartMailContentRestore();
            env.WaitForMailContentRestoreFinish();
            string log = ReadLog(session);
            // A failing restore utility is logged as a WARNING with its exit code and message.
            // Nothing is raised, and no ERROR is logged.
            Assert.Contains("WARNING: Mail content restore failed with error ( " + Path.Combine("BackupUtils", "PSAMailrestore.exe")
                            + " exit with code 1: cannot read dump " + bad, log);
            Assert.DoesNotContain("ERROR", log);

            session = Host.NewDir();
            env = new RestoreEnv(new RestoreParams { m_sessionPath = session });
            env.InitMailContentRestore();
            // No account was added this time.
            env.ExtractDomainMailContent(bad);
            env.StartMailContentRestore();
            env.WaitForMailContentRestoreFinish();
            log = ReadLog(session);
            // With no accounts, the restore logs that nothing needs restoring and runs no utility,
            // so the bad dump brings no warning.
            Assert.Contains("There is no mail names that need to be restored.", log);
            Assert.DoesNotContain("WARNING", log);
        }
    }
}
