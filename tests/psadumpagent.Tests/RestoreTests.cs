/*
 * Covers the restore side: RestoreEnv session logging, a logger and repository handed over by the
 * host through GCHandle pointers, MIME type maps, ASP.NET global settings, site logging switches,
 * and MsSqlScriptExecutor's parsing and rewriting of a database creation script. DumpFile first
 * stores a file through the dump side, then RestoreEnv gets its Cid, reaching it either through a
 * session folder that is the repository folder or through a repository URL. Checks of executor
 * internals read private fields and call private methods by reflection through Field and Call, so
 * the names given there must match the executor's members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Microsoft.Data.SqlClient;
using psabackupcommon;
using psadumpschema;
using psadumpschema.Types;
using Xunit;

namespace psadumpagent.Tests
{
    public class RestoreTests
    {
        /// <summary>
        /// Each group and param maps to one machine.config or web.config value, as
        /// AspNetSettingsOfTheDumpGoToMachineAndWebConfig checks one by one.
        /// </summary>
        private const string AspNetSettings = "<ASPNETparameters>" +
            "<group name='conn_strings'><param name='conn_strings'><mapValue name='ShopDb' value='Server=db1;Database=shop'/></param></group>" +
            "<group name='custom_errors'><param name='custom_err_mode' value='On'/>" +
            "<param name='custom_errors'><mapValue name='404' value='/notfound.htm'/></param></group>" +
            "<group name='page_and_runtime'><param name='def_language' value='c#'/><param name='debug_mode' value='True'/></group>" +
            "<group name='globalization'><param name='req_enc' value='windows-1251'/><param name='res_enc' value='utf-16'/>" +
            "<param name='file_enc' value='iso-8859-1'/><param name='culture' value='ru-RU'/><param name='ui_culture' value='de-DE'/></group>" +
            "<group name='cas_settings'><param name='trust_level' value='Medium'/><param name='trust_level_allow_override' value='false'/></group>" +
            "<group name='other'><param name='auth_mode' value='Forms'/><param name='sess_timeout' value='45'/></group>" +
            "</ASPNETparameters>";

        /// <summary>
        /// The header gives the generator and server versions. CREATE DATABASE lists two data files
        /// and one log file, each with its own SIZE, MAXSIZE and FILEGROWTH.
        /// </summary>
        private const string Script =
            "-- Generator version is 1.1\n" +
            "-- Server version is 10.50.1600.1\n" +
            "CREATE DATABASE [shop] ON  PRIMARY \n" +
            "( NAME = N'shop', FILENAME = N'C:\\Data\\shop.mdf' , SIZE = 3072KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ),\n" +
            "( NAME = N'shop_2', FILENAME = N'C:\\Data\\shop_2.ndf' , SIZE = 2048KB , MAXSIZE = 102400KB , FILEGROWTH = 10%)\n" +
            " LOG ON \n" +
            "( NAME = N'shop_log', FILENAME = N'C:\\Data\\shop_log.ldf' , SIZE = 1024KB , MAXSIZE = 2048GB , FILEGROWTH = 10%)\n" +
            "GO\n" +
            "CREATE TABLE [dbo].[t] ([id] int)\n" +
            "GO\n";

        private static string AspNetDir
        {
            // The folder holding the machine.config and web.config that the ASP.NET restore
            // writes.
            get { return Path.Combine(Host.Root, "aspnet", "Framework", "v4.0.30319", "Config"); }
        }

        private static string State(string name)
        {
            // Files under Host.Root/state hold what the host's tools record, such as MIME maps and
            // site logging flags.
            return Path.Combine(Host.Root, "state", name);
        }

        /// <summary>Stores a file named name through the dump side; returns its Cid and the repository folder.</summary>
        private static Cid DumpFile(string name, string text, out string repository)
        {
            // The DumpEnv gets no DefaultDumpDir, so its repository is its new session folder.
            DumpEnv env = Host.NewDumpEnv();
            MigrationDump dump = new MigrationDump();
            dump.admin = new Admin("1", Guid.NewGuid().ToString(), "admin");
            string file = Path.Combine(Host.NewDir(), name);
            File.WriteAllText(file, text);
            // The file is added as Conf content of a new admin, which leaves that admin with
            // exactly one Cid.
            new ContentBuilder(env, new FileNameStructureCreator(dump)).AddFileToContent(dump.admin, CidType.Conf, file, dump.admin, "aspnet");
            repository = env.Repository.Repository.getRepositoryUrl();
            return dump.admin.content.cid.Single();
        }

        private static RestoreEnv NewRestoreEnv(string session, string url = null)
        {
            Host.ResetEvents();
            // Login and password are set only together with a URL. Verbose level 4 keeps debug
            // lines and drops traces.
            return new RestoreEnv(new RestoreParams { m_sessionPath = session, m_repositoryUrl = url,
                m_repositoryLogin = url == null ? null : "backup", m_repositoryPassword = url == null ? null : "secret",
                m_verboseLevel = 4 });
        }

        private static string Log(string session)
        {
            return File.ReadAllText(Path.Combine(session, "psarestore.log"));
        }

        private static string[] TempLeftovers(string prefix)
        {
            // Entries in Host.Root/tmp whose names start with the prefix and a dash. Tests expect
            // none to be left after a call.
            return Directory.GetFileSystemEntries(Path.Combine(Host.Root, "tmp"), prefix + "-*");
        }

        [Fact]
        public void SessionFolderGetsPsarestoreLogFilteredByVerboseLevel()
        {
            string session = Host.NewDir();
            // Level 2 keeps warnings and drops info lines.
            RestoreEnv env = new RestoreEnv(new RestoreParams { m_sessionPath = session, m_verboseLevel = 2 });

            env.addWarning("Site shop.example.com skipped");
            env.addInfo("Restoring shop.example.com");

            string log = Log(session);
            Assert.Contains("WARNING: Site shop.example.com skipped", log);
            Assert.DoesNotContain("Restoring shop.example.com", log);
        }

        [Fact]
        public void HostLoggerAndRepositoryPointersAreUsed()
        {
            string repository;
            Cid cid = DumpFile("asp_dot_net2", AspNetSettings, out repository);
            string machineBefore = File.ReadAllText(Path.Combine(AspNetDir, "machine.config"));
            StringWriter hostLog = new StringWriter();
            psarepository.Repository hostRepository = new psarepository.Repository(false);
            hostRepository.ConnectToStd(repository, null, null);
            // Each handle gives an IntPtr for the object; RestoreEnv is given these pointers and
            // neither a session path nor a URL. The handles are freed in finally.
            GCHandle logger = GCHandle.Alloc(hostLog);
            GCHandle repo = GCHandle.Alloc(hostRepository);
            try
            {
                Host.ResetEvents();
                RestoreEnv env = new RestoreEnv(new RestoreParams { m_loggerPointer = GCHandle.ToIntPtr(logger),
                    m_repositoryPointer = GCHandle.ToIntPtr(repo), m_verboseLevel = 4 });
                // The host has no ASP.NET 2: the settings are read from the host's repository and only logged.
                env.RestoreGlobalAspNetSettings(cid);
                // At verbose level 4, traces don't reach the host's logger either.
                env.addTrace("trace line");
            }
            finally
            {
                logger.Free();
                repo.Free();
            }

            string log = hostLog.ToString();
            // With asp_dot_net2 missing on the host, the settings are only reported at debug
            // level.
            Assert.Contains("DEBUG: Unable to restore ASP.NET global settings: component isn't installed: asp_dot_net2", log);
            Assert.DoesNotContain("trace line", log);
            Assert.Equal(machineBefore, File.ReadAllText(Path.Combine(AspNetDir, "machine.config")));
        }

        [Fact]
        public void NoRepositoryAddressIsFatal()
        {
            // With no session path, repository URL or repository pointer there is no repository,
            // and construction fails.
            Assert.Throws<BUFatalException>(() => new RestoreEnv(new RestoreParams { m_verboseLevel = 1 }));
        }

        [Fact]
        public void MimeTypesReplaceTheSubdomainMapUnlessMergeIsAsked()
        {
            RestoreEnv env = NewRestoreEnv(Host.NewDir());
            string map = State(Path.Combine("mime-types", "sub.example.com"));
            Directory.CreateDirectory(Path.GetDirectoryName(map));
            File.WriteAllText(map, ".old=text/old\n");

            // With merge false, the map's old content is replaced entirely.
            env.RestoreDomainMimeTypes("example.com", "sub", new ArrayList { ".md" }, new ArrayList { "text/markdown" }, false);
            Assert.Equal(new[] { ".md=text/markdown" }, File.ReadAllLines(map));

            // With merge true, existing extensions are kept and a new value wins for the same
            // extension. The line order isn't fixed, so the lines are sorted.
            env.RestoreDomainMimeTypes("example.com", "sub", new ArrayList { ".svg", ".md" },
                new ArrayList { "image/svg+xml", "text/x-markdown" }, true);
            Assert.Equal(new[] { ".md=text/x-markdown", ".svg=image/svg+xml" }, File.ReadAllLines(map).OrderBy(l => l));
            // Temporary files made for the call are removed afterwards.
            Assert.Empty(TempLeftovers("re-rmt-mime"));
        }

        [Fact]
        public void MimeTypesOfIdnDomainGoToItsAsciiName()
        {
            RestoreEnv env = NewRestoreEnv(Host.NewDir());

            // A null subdomain targets the domain itself, and the map file takes the ASCII form of
            // the IDN name.
            env.RestoreDomainMimeTypes("пример.рф", null, new ArrayList { ".txt" }, new ArrayList { "text/plain" }, false);

            Assert.Equal(new[] { ".txt=text/plain" }, File.ReadAllLines(State(Path.Combine("mime-types", "xn--e1afmkfd.xn--p1ai"))));
        }

        [Fact]
        public void RefusedMimeTypesRaiseAndWarn()
        {
            string session = Host.NewDir();
            RestoreEnv env = NewRestoreEnv(session);

            // An empty extension makes the host tool fail. The call logs a WARNING, raises
            // UtilExecutionException and leaves no map file behind.
            Assert.Throws<UtilExecutionException>(() =>
                env.RestoreDomainMimeTypes("example.com", "bad", new ArrayList { "" }, new ArrayList { "text/plain" }, false));

            Assert.Contains("WARNING: Unable to update list of mime types configuration of 'bad.example.com'", Log(session));
            Assert.False(File.Exists(State(Path.Combine("mime-types", "bad.example.com"))));
            Assert.Empty(TempLeftovers("re-rmt-mime"));
        }

        [Fact]
        public void AspNetSettingsOfTheDumpGoToMachineAndWebConfig()
        {
            string repository;
            Cid cid = DumpFile("asp_dot_net4", AspNetSettings, out repository);
            // Passing the repository folder as the session folder lets RestoreEnv find the Cid
            // without a URL.
            RestoreEnv env = NewRestoreEnv(repository);

            env.RestoreGlobalAspNetSettings(cid);

            XmlDocument machine = new XmlDocument();
            machine.Load(Path.Combine(AspNetDir, "machine.config"));
            // Returns null when the XPath matches nothing, so a missing value fails the assertion
            // instead of throwing.
            Func<string, string> m = xpath => machine.SelectSingleNode("/configuration/" + xpath)?.Value;
            Assert.Equal("Server=db1;Database=shop", m("connectionStrings/add[@name='ShopDb']/@connectionString"));
            // The existing LocalSqlServer entry is kept next to the restored connection string.
            Assert.NotNull(m("connectionStrings/add[@name='LocalSqlServer']/@connectionString"));
            Assert.Equal("On", m("system.web/customErrors/@mode"));
            Assert.Equal("/notfound.htm", m("system.web/customErrors/error[@statusCode='404']/@redirect"));
            Assert.Equal("c#", m("system.web/compilation/@defaultLanguage"));
            // A debug_mode of "True" is written as "true".
            Assert.Equal("true", m("system.web/compilation/@debug"));
            Assert.Equal(new[] { "windows-1251", "utf-16", "iso-8859-1", "ru-RU", "de-DE" },
                new[] { "requestEncoding", "responseEncoding", "fileEncoding", "culture", "uiCulture" }
                    .Select(a => m("system.web/globalization/@" + a)));
            Assert.Equal("Medium", m("location/system.web/trust/@level"));
            Assert.Equal("Forms", m("system.web/authentication/@mode"));
            Assert.Equal("45", m("system.web/sessionState/@timeout"));

            XmlDocument web = new XmlDocument();
            web.Load(Path.Combine(AspNetDir, "web.config"));
            // The trust level also goes into web.config, under a location element whose
            // allowOverride comes from trust_level_allow_override.
            Assert.Equal("Medium", web.SelectSingleNode("/configuration/location/system.web/trust/@level").Value);
            Assert.Equal("false", web.SelectSingleNode("/configuration/location/@allowOverride").Value);
            // The temporary copy of the Cid's file is removed afterwards.
            Assert.Empty(TempLeftovers("re-rgans-cid"));
        }

        [Fact]
        public void MalformedAspNetSettingsOnlyWarn()
        {
            string repository;
            // The settings XML is cut off, so it cannot be parsed.
            Cid cid = DumpFile("asp_dot_net4", "<ASPNETparameters><group name='other'>", out repository);
            string session = Host.NewDir();
            RestoreEnv env = NewRestoreEnv(session, repository);
            string machineBefore = File.ReadAllText(Path.Combine(AspNetDir, "machine.config"));
            string webBefore = File.ReadAllText(Path.Combine(AspNetDir, "web.config"));

            // The parse failure is only logged as a warning, and neither config file changes.
            env.RestoreGlobalAspNetSettings(cid);

            Assert.Contains("WARNING: Unable to restore ASP.NET global settings", Log(session));
            Assert.Equal(machineBefore, File.ReadAllText(Path.Combine(AspNetDir, "machine.config")));
            Assert.Equal(webBefore, File.ReadAllText(Path.Combine(AspNetDir, "web.config")));
        }

        [Fact]
        public void IisLoggingIsSwitchedOffAndOnThroughAppcmd()
        {
            RestoreEnv env = NewRestoreEnv(Host.NewDir());
            // The state file lists sites one per line; "site=false" marks a site whose logging is
            // off.
            File.AppendAllText(State("iis-sites"), "shop.example.com\n");

            Assert.True(env.IsIisLoggingEnabled("shop.example.com"));
            env.DisableIisLogging("shop.example.com");
            Assert.Contains("shop.example.com=false", File.ReadAllLines(State("iis-sites")));
            Assert.False(env.IsIisLoggingEnabled("shop.example.com"));
            env.EnableIisLogging("shop.example.com");
            Assert.True(env.IsIisLoggingEnabled("shop.example.com"));
        }

        [Fact]
        public void FailingAppcmdRaisesUtilExecutionException()
        {
            RestoreEnv env = NewRestoreEnv(Host.NewDir());

            // All three calls on an unknown site raise UtilExecutionException carrying the tool's
            // own message.
            foreach (Action call in new Action[] { () => env.IsIisLoggingEnabled("unknown.example.com"),
                () => env.DisableIisLogging("unknown.example.com"), () => env.EnableIisLogging("unknown.example.com") })
            {
                UtilExecutionException e = Assert.Throws<UtilExecutionException>(call);
                Assert.Contains("Cannot find SITE object with identifier \"unknown.example.com\"", e.Message);
            }
        }

        private static MsSqlScriptExecutor NewExecutor(string script)
        {
            // The constructor already reads the script header, so a bad header fails here, as
            // BadVersionInScriptHeaderIsRefused shows.
            return new MsSqlScriptExecutor("localhost", "sa", "admin-pw", "shop_user", "user-pw",
                new StringReader(script), NewRestoreEnv(Host.NewDir()), "shop");
        }

        private static object Field(object o, string name)
        {
            // Reads a non-public instance field by name; an unknown name makes GetField return
            // null and the call throw.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static object Call(object o, string name, params object[] args)
        {
            // Invokes a non-public instance method with args and returns its result; exceptions
            // come back wrapped in TargetInvocationException.
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        [Fact]
        public void ScriptHeaderGivesVersionsAndFilesToMove()
        {
            MsSqlScriptExecutor executor = NewExecutor(Script);

            // "1.1" and "10.50.1600.1" from the header are parsed into Version objects.
            Assert.Equal(new Version(1, 1), Field(executor, "m_scriptVersion"));
            Assert.Equal(new Version(10, 50, 1600, 1), Field(executor, "m_serverVersion"));
            // Each file from CREATE DATABASE becomes one PathChange, in script order, with the log
            // file typed LogFile.
            Assert.Equal(new[] { "shop|C:\\Data\\shop.mdf|DataFile", "shop_2|C:\\Data\\shop_2.ndf|DataFile", "shop_log|C:\\Data\\shop_log.ldf|LogFile" },
                executor.PathsForChange.Select(p => p.Name + "|" + p.Path + "|" + p.PathType));
        }

        [Fact]
        public void ScriptIsReplayedWithTheLineBreaksOfItsHeader()
        {
            // After construction, m_textReader replays the whole script, header included.
            TextReader reader = (TextReader)Field(NewExecutor(Script), "m_textReader");

            StringBuilder replayed = new StringBuilder();
            // Lines are appended without adding breaks: ReadLine here returns each line with its
            // own "\n", so the concatenation must equal Script.
            for (string line; (line = reader.ReadLine()) != null; )
                replayed.Append(line);
            Assert.Equal(Script, replayed.ToString());
        }

        [Fact]
        public void DomainLoginOfTheRestoringUserIsSkippedAsWritten()
        {
            string session = Host.NewDir();
            MsSqlScriptExecutor executor = new MsSqlScriptExecutor("localhost", "sa", "admin-pw", "SHOP\\user", "user-pw",
                new StringReader(Script), NewRestoreEnv(session), "shop");

            // A DROP USER of the restoring user's own login is skipped and logged, not treated as
            // a failure.
            Call(executor, "executeCommand", new SqlCommand("DROP USER [SHOP\\user]"));

            Assert.Contains("Skipping command for current user removing.", Log(session));
            Assert.DoesNotContain("WARNING", Log(session));
        }

        [Fact]
        public void BadVersionInScriptHeaderIsRefused()
        {
            // A version with a single part, such as "1" or "10", is refused with BUException.
            Assert.Throws<BUException>(() => NewExecutor("-- Generator version is 1\nGO\n"));
            Assert.Throws<BUException>(() => NewExecutor("-- Server version is 10\nGO\n"));
        }

        [Fact]
        public void CreateDatabaseKeepsEachDataFileSettingsForLater()
        {
            MsSqlScriptExecutor executor = NewExecutor(Script);
            foreach (MsSqlScriptExecutor.PathChange change in executor.PathsForChange)
                change.ChangedPath = "C:\\Program Files (x86)\\MSSQL\\DATA\\" + Path.GetFileName(change.Path.Replace('\\', '/'));

            // The rewritten CREATE DATABASE statement uses each file's ChangedPath.
            string create = (string)Call(executor, "getCreateDbQueryFromScript");

            // Data files get the new path with their SIZE removed and a fixed ",MAXSIZE=UNLIMITED,
            // FILEGROWTH = 10%". The log file keeps its settings as written.
            Assert.Contains("( NAME = N'shop', FILENAME = N'C:\\Program Files (x86)\\MSSQL\\DATA\\shop.mdf' ,MAXSIZE=UNLIMITED, FILEGROWTH = 10%)", create);
            Assert.Contains("FILENAME = N'C:\\Program Files (x86)\\MSSQL\\DATA\\shop_log.ldf' , SIZE = 1024KB , MAXSIZE = 2048GB , FILEGROWTH = 10%)", create);
            // The original SIZE, MAXSIZE and growth of each data file (not the log file) are kept
            // in m_scriptChanges. Their order isn't fixed, so they are sorted, and the values are
            // trimmed.
            IEnumerable changes = (IEnumerable)Field(executor, "m_scriptChanges");
            Assert.Equal(new[] { "shop 3072KB UNLIMITED 1024KB", "shop_2 2048KB 102400KB 10%" },
                changes.Cast<object>().Select(c => string.Join(" ", new[] { "Name", "Size", "MaxSize", "Growth" }
                    .Select(p => ((string)c.GetType().GetProperty(p).GetValue(c)).Trim()))).OrderBy(s => s));
        }

        [Fact]
        public void ScriptOfVersion1_0GetsBracketedColumnsAndNocheckConstraints()
        {
            // A script without a header is handled as version 1.0.
            MsSqlScriptExecutor executor = NewExecutor("CREATE TABLE [t] ([a] int, [b] int)\nGO\n");

            // PrepareScriptStrng brackets bare column names of an INSERT.
            Assert.Equal("INSERT [t] ([a], [b]) VALUES (1, 2)", Call(executor, "PrepareScriptStrng", "INSERT [t] (a, [b]) VALUES (1, 2)"));
            // ADD CONSTRAINT gets WITH NOCHECK before it.
            Assert.Equal("ALTER TABLE [t] WITH NOCHECK ADD CONSTRAINT [ck] CHECK ([a] > 0)",
                Call(executor, "PrepareScriptStrng", "ALTER TABLE [t] ADD CONSTRAINT [ck] CHECK ([a] > 0)"));
        }
    }
}
