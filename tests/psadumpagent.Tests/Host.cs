using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// The library keeps process-wide state (the logger, DumpStatus, the mail utility starter): tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace psadumpagent.Tests
{
    /// <summary>
    /// The stand-in host of a test run, laid out once by stubs/host/make-host.sh; its panel
    /// database is the MariaDB that .ci/start-mariadb.sh starts on this machine.
    /// </summary>
    internal static class Host
    {
        public static readonly string SourceRoot;
        public static readonly string Root;

        static Host()
        {
            SourceRoot = sourceRoot();
            Root = Path.Combine(Path.GetTempPath(), "psahost-" + Guid.NewGuid().ToString("N"));

            ProcessStartInfo start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(SourceRoot, "stubs", "host", "make-host.sh"));
            start.ArgumentList.Add(Root);
            start.Environment["DB_HOST"] = "127.0.0.1";
            start.Environment["DB_PORT"] = "3306";
            start.Environment["DB_USER"] = DbUser;
            start.Environment["DB_PASSWORD"] = DbPassword;
            start.Environment["DB_NAME"] = "psa";
            using (Process process = Process.Start(start))
            {
                string settings = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Environment.SetEnvironmentVariable("PSA_SETTINGS", settings);
            }
            Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "win"));
        }

        private static string sourceRoot([CallerFilePath] string thisFile = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", ".."));
        }

        public const string DbUser = "psa_admin";
        public const string DbPassword = "psa_test_pw";

        /// <summary>A new empty folder, such as a session folder.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Root, "t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A DumpEnv on a new session folder, with the events of earlier tests forgotten.</summary>
        public static DumpEnv NewDumpEnv(int verboseLevel = 5)
        {
            ResetEvents();
            DumpParams p = new DumpParams();
            p.m_sessionPath = NewDir();
            p.m_verboseLevel = verboseLevel;
            return new DumpEnv(p);
        }

        /// <summary>Empties what the logger and DumpStatus collected for earlier tests in this process.</summary>
        public static void ResetEvents()
        {
            DumpStatus.GetRegistredErrors();
            ((IList)typeof(DumpStatus).GetField("m_errors", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            DumpStatus.LocalDumpCreated = false;
            DumpStatus.ExportDumpCreated = false;
        }
    }
}
