/*
 * Exercises DumpEnv and CommonEnv on the host that Host lays out: logging by verbose level, the
 * choice of repository folder, the execution-result XML, running panel utilities and API CLI
 * commands, the connection-timeout floor, and SQL through the panel database. Most tests start
 * from Host.NewDumpEnv. It clears the process-wide events and gives a fresh session folder, so one
 * test's errors and flags don't reach the next. WithSettings rewrites the settings file named by
 * PSA_SETTINGS for the length of one action and then puts its text back. captureStdout swaps file
 * descriptor 1 so that console output can be read back as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml;
using Xunit;

namespace psadumpagent.Tests
{
    public class DumpEnvTests
    {
        /// <summary>
        /// Runs action with the given "name=value" settings in the stand-in registry ("name=" unsets
        /// it), then puts the settings file back as it was.
        /// </summary>
        internal static void WithSettings(Action action, params string[] settings)
        {
            // PSA_SETTINGS holds the settings path that Host's static constructor reads from
            // make-host.sh and publishes.
            string path = Environment.GetEnvironmentVariable("PSA_SETTINGS");
            // The whole text is kept so the finally block can put the file back exactly, including
            // any lines the action itself writes.
            string saved = File.ReadAllText(path);
            try
            {
                // A setting's prefix runs through its '=', so "ADOConnectionTimeout=90" drops a
                // line "ADOConnectionTimeout=45" but not a longer name that only begins the same
                // way. A setting with no '=' gives IndexOf -1 and an empty prefix, which every
                // line starts with, so every line is dropped.
                List<string> lines = File.ReadAllLines(path)
                    .Where(l => !settings.Any(s => l.StartsWith(s.Substring(0, s.IndexOf('=') + 1)))).ToList();
                // A setting ending in '=' only unsets: its old line went above and nothing is
                // added. The other settings are appended at the end.
                lines.AddRange(settings.Where(s => !s.EndsWith("=")));
                File.WriteAllLines(path, lines);
                action();
            }
            finally
            {
                // This runs even when the action throws, for example on a failed Assert, so later
                // tests see the host's own settings.
                File.WriteAllText(path, saved);
            }
        }

        /// <summary>
        /// These libc calls work on raw descriptors, so the redirect below catches anything in the
        /// process that writes to descriptor 1, not only Console. They need a Unix libc.
        /// </summary>
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>What action writes to the process's standard output (file descriptor 1).</summary>
        private static string captureStdout(Action action)
        {
            // The file goes in a fresh folder so that no two captures share it.
            string file = Path.Combine(Host.NewDir(), "stdout");
            using (FileStream fs = new FileStream(file, FileMode.Create))
            {
                // dup keeps a second descriptor for the real standard output so that it can be
                // restored afterwards.
                int saved = dup(1);
                // dup2 makes descriptor 1 refer to the same open file as the FileStream's handle,
                // so writes to descriptor 1 go into the file.
                dup2((int)fs.SafeFileHandle.DangerousGetHandle(), 1);
                // The restore and close run even if the action throws. Without them, every later
                // write to standard output in the test run would go into this file.
                try { action(); }
                finally { dup2(saved, 1); close(saved); }
            }
            // The file is read only after the redirect is undone and the stream is disposed.
            return File.ReadAllText(file);
        }

        private static string log(DumpEnv env)
        {
            // The session log is psadump.log in the folder named by m_sessionPath.
            return File.ReadAllText(Path.Combine(env.Params.m_sessionPath, "psadump.log"));
        }

        [Fact]
        public void LogGoesToSessionFileByVerboseLevelToCustomLogAndElseToConsole()
        {
            // At verbose level 3, info lines reach psadump.log and debug lines are filtered out.
            DumpEnv quiet = Host.NewDumpEnv(3);
            quiet.addInfo("info at three");
            quiet.addDebug("debug at three");
            Assert.Contains("INFO: info at three", log(quiet));
            Assert.DoesNotContain("debug at three", log(quiet));

            string custom = Path.Combine(Host.NewDir(), "custom.log");
            // CUSTOM_LOG is cleared right after the DumpEnv is built, yet lines logged later still
            // reach the custom file. This shows that the variable counts only while the DumpEnv is
            // being constructed.
            Environment.SetEnvironmentVariable("CUSTOM_LOG", custom);
            DumpEnv verbose;
            try { verbose = Host.NewDumpEnv(5); }
            finally { Environment.SetEnvironmentVariable("CUSTOM_LOG", null); }
            verbose.addDebug("debug at five", "details");
            // Details are written after the message inside "( ... )".
            Assert.Contains("DEBUG: debug at five ( details )", log(verbose));
            Assert.Contains("DEBUG: debug at five ( details )", File.ReadAllText(custom));

            DumpParams p = new DumpParams();
            // This session folder is never created. With nowhere to write psadump.log, log lines
            // go to standard output and no log file appears.
            p.m_sessionPath = Path.Combine(Host.Root, "missing-" + Guid.NewGuid().ToString("N"));
            p.m_verboseLevel = 3;
            string console = captureStdout(() => new DumpEnv(p).addWarning("warning on the console"));
            Assert.Contains("WARNING: warning on the console", console);
            Assert.False(File.Exists(Path.Combine(p.m_sessionPath, "psadump.log")));
        }

        [Fact]
        public void RepositoryIsDefaultDumpDirElseSessionFolderElseFatal()
        {
            DumpEnv env = Host.NewDumpEnv();
            // With no DefaultDumpDir setting, the repository address is the session folder itself.
            Assert.Equal(env.Params.m_sessionPath, env.Repository.Repository.getRepositoryUrl());

            string dumps = Host.NewDir();
            // A DefaultDumpDir setting takes precedence over the session folder.
            WithSettings(() => Assert.Equal(dumps, Host.NewDumpEnv().Repository.Repository.getRepositoryUrl()),
                "DefaultDumpDir=" + dumps);

            // Empty DumpParams have neither a session folder nor a default dump dir, and the
            // constructor fails with BUFatalException.
            BUFatalException ex = Assert.Throws<BUFatalException>(() => new DumpEnv(new DumpParams()));
            Assert.Equal("Cannot make dump. The repository address is unknown.", ex.Message);
        }

        [Fact]
        public void ExecuteResultStatusFollowsErrorsFailedFlagAndNestsInnerMessages()
        {
            DumpEnv env = Host.NewDumpEnv();
            string session = env.Params.m_sessionPath;
            // writeExecuteResult returns the status it writes. With no recorded events, the failed
            // flag alone chooses between "success" and "error".
            Assert.Equal("success", DumpEnv.writeExecuteResult(session, false, "ok.xml"));
            Assert.Equal("error", DumpEnv.writeExecuteResult(session, true, "failed.xml"));
            XmlDocument failed = new XmlDocument();
            failed.Load(Path.Combine(session, "failed.xml"));
            Assert.Equal("error", failed.DocumentElement.GetAttribute("status"));
            Assert.Equal("false", failed.DocumentElement.GetAttribute("local-dump-created"));
            // A report with no events has no object element.
            Assert.Null(failed.SelectSingleNode("//object"));

            // A recorded error makes the status "error" even though failed is false.
            // LocalDumpCreated is written out as local-dump-created.
            env.addError("Cannot dump database shop", new InvalidOperationException("Access denied"));
            DumpStatus.LocalDumpCreated = true;
            Assert.Equal("error", DumpEnv.writeExecuteResult(session, false, "result.xml"));

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(session, "result.xml"));
            Assert.Equal("true", doc.DocumentElement.GetAttribute("local-dump-created"));
            // The exception passed to addError becomes a message nested inside the error's own
            // message, with the exception's type name as its code.
            XmlElement outer = (XmlElement)doc.SelectSingleNode("/execution-result/object/message");
            Assert.Equal("error", outer.GetAttribute("severity"));
            Assert.Equal("Cannot dump database shop", outer.SelectSingleNode("description").InnerText);
            XmlElement inner = (XmlElement)outer.SelectSingleNode("message");
            Assert.Equal("error", inner.GetAttribute("severity"));
            Assert.Equal("InvalidOperationException", inner.GetAttribute("code"));
            Assert.Equal("Access denied", inner.SelectSingleNode("description").InnerText);
            // The error and LocalDumpCreated are process-wide, so they are cleared here as well.
            Host.ResetEvents();
        }

        /// <summary>
        /// Needs a /bin/sh script and Unix file modes.
        /// </summary>
        [Fact, UnsupportedOSPlatform("windows")]
        public void PanelUtilitiesRunFromAdminBinAndThroughPhp()
        {
            DumpEnv env = Host.NewDumpEnv();
            // execUtil finds a utility by name in CommonEnv.PanelAdminBinDir.
            string util = Path.Combine(CommonEnv.PanelAdminBinDir, "psa-test-lines");
            // The script prints "first $1" and "second". When its argument is "fail", it also
            // writes to stderr and exits 3.
            File.WriteAllText(util, "#!/bin/sh\necho \"first $1\"\necho second\n[ \"$1\" = fail ] && { echo broken >&2; exit 3; }\nexit 0\n");
            File.SetUnixFileMode(util, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // A PHP command line is the caller's own: its entry path is written unquoted.
            string entry = Path.Combine(Host.NewDir(), "psa_test_echo.php");
            // The entry joins its arguments with spaces and exits with the number that follows a
            // leading "-exit".
            File.WriteAllText(entry, "import sys\nprint(' '.join(sys.argv[1:]))\n"
                + "sys.exit(int(sys.argv[2]) if sys.argv[1:2] == ['-exit'] else 0)\n");
            // execApiCli is given only the bare name "psa_test_echo", so it looks for the entry in
            // this folder under RootDir.
            File.Copy(entry, Path.Combine(CommonEnv.RootDir, @"admin\plib\cu", "psa_test_echo.php"), true);

            // Output comes back split into lines. The trailing newline yields a last empty
            // element.
            Assert.Equal(new[] { "first ok", "second", "" }, env.execUtil("psa-test-lines", "ok"));
            // A nonzero exit becomes UtilExecutionException, and its message includes the script's
            // stderr.
            UtilExecutionException utilError = Assert.Throws<UtilExecutionException>(() => env.execUtil("psa-test-lines", "fail"));
            Assert.Contains("broken", utilError.Message);
            Assert.True(env.isExecUtilExists("psa-test-lines"));
            Assert.False(env.isExecUtilExists("psa-test-missing"));

            // The returned output is the raw text, trailing newline included, unlike execUtil's
            // line array.
            Assert.Equal("a b" + "\n", env.execPhpUtil(entry, "a b"));
            // A nonzero exit from the entry, 5 here, raises UtilExecutionException.
            Assert.Throws<UtilExecutionException>(() => env.execPhpUtil(entry, "-exit 5"));

            // Each key is passed with its value after it. A null value passes only the key, and
            // the apostrophe reaches the command unchanged.
            var args = new Dictionary<string, string> { { "-name", "it's me" }, { "-flag", null } };
            Assert.Equal("-name it's me -flag\n", env.execApiCli("psa_test_echo", args).OutputString);
            ApiCliExecutionException apiError = Assert.Throws<ApiCliExecutionException>(
                () => env.execApiCli("psa_test_echo", new Dictionary<string, string> { { "-exit", "4" } }));
            // The failing exit code, 4, is kept in ExecutionResult.
            Assert.Equal(4, apiError.ExecutionResult.ExitCode);
        }

        [Fact]
        public void ConnectionTimeoutIsNeverBelowSixty()
        {
            // "ADOConnectionTimeout=" removes any configured value first. The unset value and 30
            // both read as 60, and 90 is returned as is.
            WithSettings(() =>
            {
                Assert.Equal(60, CommonEnv.getADOConnectionTimeout());
                CommonEnv.setConfigDWORDParam("ADOConnectionTimeout", 30);
                Assert.Equal(60, CommonEnv.getADOConnectionTimeout());
                CommonEnv.setConfigDWORDParam("ADOConnectionTimeout", 90);
                Assert.Equal(90, CommonEnv.getADOConnectionTimeout());
            }, "ADOConnectionTimeout=");
        }

        [Fact]
        public void PanelDatabaseBindsValuesReadsRowsAndTracesQueries()
        {
            DumpEnv env = Host.NewDumpEnv();
            // The random 12-character suffix keeps this table from clashing with tables of other
            // runs.
            string table = "psa.t_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            env.db.execute("CREATE TABLE " + table + " (id INT, name VARCHAR(40))");
            try
            {
                // The '?' markers are bound in order. A bare ? and a quoted '?' each take the next
                // value, and the quote and backslash in the value must come back unchanged.
                env.db.execute("INSERT INTO " + table + " (id, name) VALUES (?, '?'), (?, NULL)", 1, "O'Brien \\ co", 2);
                using (PSASQLRecordSet rs = env.db.query("SELECT id, name FROM " + table + " WHERE name = '?' OR id = ? ORDER BY id", "O'Brien \\ co", 2))
                {
                    Assert.True(rs.next());
                    // The indexer returns column text, so the INT column reads as "1".
                    Assert.Equal("1", rs[0]);
                    Assert.Equal("O'Brien \\ co", rs["name"]);
                    Assert.True(rs.next());
                    Assert.Equal(2, rs.getInt32("id"));
                    // Column 1 of the second row was inserted as NULL.
                    Assert.True(rs.isNull(1));
                    Assert.False(rs.next());
                }
            }
            finally
            {
                // The table is dropped even when an assertion inside fails.
                env.db.execute("DROP TABLE " + table);
            }
            string text = log(env);
            // At verbose level 5, execute and query each trace their SQL, and a query also traces
            // its time in milliseconds.
            Assert.Contains("TRACE: Exec SQL ( INSERT INTO " + table, text);
            Assert.Contains("TRACE: query SQL ( SELECT id, name FROM " + table, text);
            Assert.Matches(@"TRACE: Last query time:\d+ ms", text);
        }
    }
}
