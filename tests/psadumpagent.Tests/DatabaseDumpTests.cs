/*
 * Runs the database providers against a live MySQL-compatible server at 127.0.0.1. The tests check
 * that a MySQL dump produces tables, rows, charset and collation, and passes credentials through
 * an option file that is never logged. They also check that on a VPS the system backup setting is
 * 0 while mysqldump runs and is restored afterwards, even when the dump fails. Unknown provider
 * types are refused, and so are native MSSQL dumps of remote servers. Each test that needs a
 * database gets a throwaway one from withDatabase, which drops it along with any user of the same
 * name.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using psabackupcommon;
using psadumpschema;
using psadumpschema.Types;
using Xunit;

namespace psadumpagent.Tests
{
    public class DatabaseDumpTests
    {
        /// <summary>
        /// The admin is Host.DbUser with a plain password on port 3306; the first test replaces the
        /// admin name.
        /// </summary>
        private static DbServer server(DatabaseType type, string host, string password)
        {
            return new DbServer
            {
                host = host, port = "3306", type = type,
                dbAdmin = new DbAdmin { name = Host.DbUser, password = new Password { type = PasswordType.Plain, Value = password } }
            };
        }

        /// <summary>A MariaDB database with two tables and a row in each, dropped after action with its user.</summary>
        private static void withDatabase(DumpEnv env, Action<string> action)
        {
            // Twelve hex characters from a new Guid keep the database names of separate runs
            // apart.
            string name = "psa_dump_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // Charset and collation are set explicitly so the test can check that the provider
            // reads them back into the Database object.
            env.db.execute("CREATE DATABASE `" + name + "` CHARACTER SET latin1 COLLATE latin1_swedish_ci");
            try
            {
                env.db.execute("CREATE TABLE `" + name + "`.clients (id INT PRIMARY KEY, login VARCHAR(32))");
                env.db.execute("CREATE TABLE `" + name + "`.domains (id INT PRIMARY KEY, name VARCHAR(64))");
                env.db.execute("INSERT INTO `" + name + "`.clients VALUES (?, '?')", 1, "jdoe");
                env.db.execute("INSERT INTO `" + name + "`.domains VALUES (?, '?')", 7, "example.com");
                action(name);
            }
            finally
            {
                // Dropping happens in finally so a failed assertion leaves nothing behind; IF
                // EXISTS is needed because only one test creates the user.
                env.db.execute("DROP DATABASE `" + name + "`");
                env.db.execute("DROP USER IF EXISTS '?'@'127.0.0.1'", name);
            }
        }

        [Fact]
        public void MySqlDatabaseIsDumpedToFileWithCharsetAndCollation()
        {
            DumpEnv env = Host.NewDumpEnv();
            withDatabase(env, name =>
            {
                // The owner's password holds what an option file must escape.
                const string password = "it's \"a\\ pass#1";
                DbServer mysql = server(DatabaseType.MySql, "127.0.0.1", password);
                // The admin is the per-database user created next, so the dump runs with that
                // user's grants and the tricky password.
                mysql.dbAdmin.name = name;
                env.db.execute("CREATE USER '?'@'127.0.0.1' IDENTIFIED BY '?'", name, password);
                env.db.execute("GRANT ALL ON `" + name + "`.* TO '?'@'127.0.0.1'", name);
                Database database = new Database { name = name };
                string file = Path.Combine(Host.NewDir(), name + ".sql");

                DatabaseProvider provider = DatabaseProviders.getDatabaseProvider(mysql);
                // The provider reports the archive type of what it wrote: MySqlDump.
                Assert.Equal(CidType.MySqlDump, provider.dumpToFile(env, database, mysql, null, env.Params, file));

                string dump = File.ReadAllText(file);
                Assert.Contains("CREATE TABLE `clients`", dump);
                Assert.Matches(@"INSERT INTO `clients` VALUES\s*\(1,'jdoe'\)", dump);
                Assert.Contains("CREATE TABLE `domains`", dump);
                Assert.Matches(@"INSERT INTO `domains` VALUES\s*\(7,'example.com'\)", dump);
                Assert.Equal("latin1", database.charset);
                Assert.Equal("latin1_swedish_ci", database.collation);
                Assert.Equal(new[] { "clients", "domains" }, ((MySqlDatabaseProvider)provider).GetTables(name, mysql));

                // The log must show the option-file argument and never the password, and no option
                // file may stay in the temp folder.
                string log = File.ReadAllText(Path.Combine(env.Params.m_sessionPath, "psadump.log"));
                Assert.Contains("--defaults-extra-file=", log);
                Assert.DoesNotContain(password, log);
                Assert.Empty(Directory.GetFiles(Config.DumpTempDir, "mysdp-dd-config*"));
            });
        }

        /// <summary>
        /// Needs a shell script with a Unix execute bit, so it is not run on Windows.
        /// </summary>
        [Fact, UnsupportedOSPlatform("windows")]
        public void VpsHostBackupIsOffWhileMysqldumpRunsAndWrongPasswordFails()
        {
            DumpEnv env = Host.NewDumpEnv();
            string bin = Host.NewDir();
            string seen = Path.Combine(bin, "seen");
            string wrapper = Path.Combine(bin, "mysqldump");
            // The fake mysqldump appends the SystemBackupEnabled line of the settings file named
            // by PSA_SETTINGS on each run, then execs the real binary with the same arguments.
            File.WriteAllText(wrapper, "#!/bin/sh\ngrep '^SystemBackupEnabled=' \"$PSA_SETTINGS\" >>'" + seen + "'\n"
                + "exec '" + env.GetMysqlDumpBinaryPath() + "' \"$@\"\n");
            File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            withDatabase(env, name =>
            {
                // The provider is looked up with an empty password; the server passed to each
                // dumpToFile call supplies the real credentials.
                DatabaseProvider provider = DatabaseProviders.getDatabaseProvider(server(DatabaseType.MySql, "127.0.0.1", ""));
                Database database = new Database { name = name };
                string file = Path.Combine(bin, "dump.sql");
                DumpEnvTests.WithSettings(() =>
                {
                    DbServer good = server(DatabaseType.MySql, "127.0.0.1", Host.DbPassword);
                    provider.dumpToFile(env, database, good, null, env.Params, file);
                    // The setting was 0 during the run and is back to 1 afterwards.
                    Assert.Equal("SystemBackupEnabled=0\n", File.ReadAllText(seen));
                    Assert.Equal(1, CommonEnv.getConfigDWORDParam("SystemBackupEnabled"));

                    DbServer bad = server(DatabaseType.MySql, "127.0.0.1", "not-the-password");
                    // On a wrong password the error quotes mysqldump's return and STDERR but not
                    // the option-file argument.
                    BUException ex = Assert.Throws<BUException>(() => provider.dumpToFile(env, database, bad, null, env.Params, file));
                    Assert.StartsWith("Cannot backup content of database '" + name + "'. The mysqldump utility has returned '", ex.Message);
                    Assert.Contains("\nSTDERR: ", ex.Message);
                    Assert.DoesNotContain("defaults-extra-file", ex.Message);
                    // The seen file still has no "1", so the failed run also had the setting at 0;
                    // it is restored afterwards as well.
                    Assert.DoesNotContain("1", File.ReadAllText(seen));
                    Assert.Equal(1, CommonEnv.getConfigDWORDParam("SystemBackupEnabled"));
                    Assert.Contains("Access denied for user", File.ReadAllText(Path.Combine(env.Params.m_sessionPath, "psadump.log")));

                    // When the setting is already 0, it stays 0 after a dump.
                    CommonEnv.setConfigDWORDParam("SystemBackupEnabled", 0);
                    provider.dumpToFile(env, database, good, null, env.Params, file);
                    Assert.Equal(0, CommonEnv.getConfigDWORDParam("SystemBackupEnabled"));
                }, "isVps=1", "SystemBackupEnabled=1", "MYSQL_BIN_D=" + bin);
            });
        }

        [Fact]
        public void ProviderLookupRefusesMissingServerAndUnknownType()
        {
            // A null server throws ArgumentNullException, while a type with no provider throws
            // BUException with its name.
            Assert.Throws<ArgumentNullException>(() => DatabaseProviders.getDatabaseProvider(null));
            BUException ex = Assert.Throws<BUException>(
                () => DatabaseProviders.getDatabaseProvider(server(DatabaseType.PostgreSQL, "127.0.0.1", "")));
            Assert.Equal("Provider for database of type 'PostgreSQL' is not found!", ex.Message);
        }

        [Fact]
        public void NativeMsSqlDumpOfRemoteServerIsRefusedBeforeConnecting()
        {
            // Plain DumpParams defaults to SqlScript; the environment built under
            // DumpMsSqlToScript=False gets Native.
            Assert.Equal(DumpMsSqlFormat.SqlScript, new DumpParams().m_msSqlDumpFormat);
            DumpEnvTests.WithSettings(() =>
            {
                DumpEnv env = Host.NewDumpEnv();
                Assert.Equal(DumpMsSqlFormat.Native, env.Params.m_msSqlDumpFormat);
                DbServer mssql = server(DatabaseType.MSSQL, "sql.example.com:1433", "pw");
                string file = Path.Combine(Host.NewDir(), "shop.bak");

                // A host with a port is treated as remote: InformationalException is thrown, and
                // no file is written.
                InformationalException ex = Assert.Throws<InformationalException>(() => DatabaseProviders.getDatabaseProvider(mssql)
                    .dumpToFile(env, new Database { name = "shop" }, mssql, null, env.Params, file));
                Assert.Contains("'shop'", ex.Message);
                Assert.Contains("located on a remote server", ex.Message);
                Assert.False(File.Exists(file));
            }, "DumpMsSqlToScript= False ");
        }
    }
}
