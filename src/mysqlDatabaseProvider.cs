/*
 * Backs up one MySQL database by running mysqldump, then records that database's collation and
 * character set on the schema object. doDump writes the admin password to a temporary defaults
 * file and may switch a host backup setting off while the tool runs. It runs the tool once more
 * with --skip-secure-auth when the first run exits with 2, and its finally block restores the
 * setting and deletes the file. connect opens a session with the database selected; GetTables and
 * the collation step both use it and dispose the connection they get.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using PsaFactory;
using psadumpschema;
using psadumpschema.Types;
using psabackupcommon;

namespace psadumpagent
{
    public class MySqlDatabaseProvider : DatabaseProvider
    {
        override public DatabaseType Type { get { return DatabaseType.MySql; } }
        public bool CanFilterTables { get { return true; } }

        /// <summary>
        /// Returns the first column of each SHOW TABLES row, in the order the server sends them,
        /// after connect has selected dbName with USE.
        /// </summary>
        public List<string> GetTables (string dbName, DbServer dbServer)
        {
            using (IPSADatabase db = connect(dbName, dbServer))
            {
                List<string> tables = new List<string>();

                using (IPSARecordset rs = db.query(String.Format("SHOW TABLES")))
                {
                    while (rs.next())
                        tables.Add(rs[0]);
                }

                return tables;
            }
        }

        protected override CidType doDump (DumpEnv env, Database database,
            DbServer dbserver, Dictionary<string, string> dbServerParameters, string backupFileName)
        {
            string host = dbserver.host;
            string adminName = dbserver.dbAdmin.name;
            string adminPassword = getRealDbServerPassword(dbserver);

            // A port that is missing or not an integer falls back to 3306, so "abc" gives 3306.
            int port;
            if (!Int32.TryParse(dbserver.port, out port))
                port = 3306;

            string configFileName = CommonEnv.GetTempFileName("mysdp-dd-config");

            bool disableHostBackup = false;

            try
            {
                // The password goes into the [mysqldump] group of this file, written without a
                // byte order mark and with "\n" line endings, so it is not put on the command
                // line; --defaults-extra-file points the tool at it.
                using (StreamWriter config = new StreamWriter(configFileName, false, new UTF8Encoding(false)))
                {
                    config.NewLine = "\n";
                    config.WriteLine("[mysqldump]");
                    config.WriteLine("password=\"{0}\"", Psafactory.psa.db.escapeValue(adminPassword));
                }

                // Make sure that MySQL wasn't installed as addon according to the MySQL license.
                // Having mysqldump as an addon is considered to be using MySQL...
                if (Psafactory.psa.db.isMySqlProvider && Psafactory.psa.isVps)
                {
                    // Starting at 1 means an unreadable parameter counts as enabled: the setting
                    // is then still written as 0 and later put back to 1.
                    int backupEnabled = 1;
                    try
                    {
                        backupEnabled = CommonEnv.getConfigDWORDParam("SystemBackupEnabled");
                    }
                    catch
                    {
                        // completely ignore
                    }
                    if (backupEnabled == 1)
                    {
                        disableHostBackup = true;
                        CommonEnv.setConfigDWORDParam("SystemBackupEnabled", 0);
                    }
                }

                // Kept as its own string so the retry can cut exactly this many characters off the
                // front of cmdLine and insert --skip-secure-auth right after it.
                string defaultsFileOption = "--defaults-extra-file=\"" + configFileName + "\"";
                // -Q quotes identifiers and --routines adds stored procedures and functions to the
                // dump; every user-supplied value passes through escapeCmdArgument.
                string cmdLine =
                    defaultsFileOption +
                    " -Q " +
                    ExecUtils.escapeCmdArgument("-h" + host) +
                    " " +
                    ExecUtils.escapeCmdArgument("-u" + adminName) +
                    " " +
                    ExecUtils.escapeCmdArgument("-P" + port) +
                    " --routines " +
                    //!!! Caution: "--" is really necessary in case of database name or
                    // hostname starting with '-'
                    ExecUtils.escapeCmdArgument("--") +
                    " " +
                    ExecUtils.escapeCmdArgument(database.name) +
                    " > " +
                    ExecUtils.escapeCmdArgument(backupFileName);

                ExecUtils.ExecResult res = env.execExtUtil(env.GetMysqlDumpBinaryPath(), cmdLine);

                if (res.ExitCode == 2)
                {
                    env.addDebug(
                        String.Format("The mysqldump failed with error '{0}'. Try to use '--skip-secure-auth' option.",
                            res.ExitCode), res.OutputString);
                    // Try to use --skip-secure-auth (added in MySQL 5.6.5) only if
                    // the first attempt has returned 2 ("unknown option"), after --defaults-extra-file
                    res = env.execExtUtil(env.GetMysqlDumpBinaryPath(),
                        defaultsFileOption + " --skip-secure-auth" + cmdLine.Substring(defaultsFileOption.Length));
                }

                // Any nonzero exit code left after the possible retry ends the dump with a
                // BUException carrying the tool output; the finally block still runs first.
                if (res.ExitCode != 0)
                {
                    env.addDebug(
                        String.Format("The mysqldump failed with error '{0}'", res.ExitCode), res.OutputString);
                    throw new BUException(
                        String.Format("Cannot backup content of database '{0}'. The mysqldump utility has returned '{1}'.\nSTDERR: {2}",
                            database.name, res.ExitCode, res.OutputString));
                }
            }
            finally
            {
                // Only true when this call switched the parameter from 1 to 0, so a setting that
                // was already 0 is left as it was.
                if (disableHostBackup)
                {
                    CommonEnv.setConfigDWORDParam("SystemBackupEnabled", 1);
                }

                #pragma warning disable 168 // ignored exception
                try
                {
                    if (File.Exists(configFileName))
                        FileUtils.TryDeleteFile(configFileName);
                }
                catch (Exception e)
                {
                    env.ignoreException(e);
                    // ignore
                }
                #pragma warning restore 168
            }

            // This runs only after a successful dump, and a failure here adds only a warning.
            // rs[1] is the value column of SHOW VARIABLES; if no row comes back, the field keeps
            // its earlier value.
            try
            {
                env.addDebug(String.Format("Dump charset and collation of database '{0}'", database.name));
                using (IPSADatabase db = connect(database.name, dbserver))
                {
                    using (IPSARecordset rs = db.query("SHOW VARIABLES LIKE \"collation_database\""))
                    {
                        if (rs.next())
                            database.collation = rs[1];
                    }
                    using (IPSARecordset rs = db.query("SHOW VARIABLES LIKE \"character_set_database\""))
                    {
                        if (rs.next())
                            database.charset = rs[1];
                    }
                }
            }
            catch (Exception e)
            {
                env.addWarning(String.Format("Cannot dump collation for database '{0}'", database.name),
                    e.Message);
            }
            return CidType.MySqlDump;
		}

        /// <summary>
        /// The caller owns the returned connection and must dispose it. If creating it or the USE
        /// statement fails, the partly opened connection is disposed before the exception is
        /// rethrown.
        /// </summary>
        protected IPSADatabase connect (string dbName, DbServer dbServer)
        {
            string host = dbServer.host;
            string admin = dbServer.dbAdmin.name;
            string password = getRealDbServerPassword(dbServer);

            int port;
            if (!Int32.TryParse(dbServer.port, out port))
                port = 3306;

            IPSADatabase db = null;
            try
            {
                db = Psafactory.psa.newMySqlDatabase(host, admin, password, port);
                // Backticks are doubled inside the quoted identifier, so a`b becomes `a``b`; a
                // null name becomes an empty one.
                db.execute(string.Format("USE `{0}`", (dbName ?? string.Empty).Replace("`", "``")));
                return db;
            }
            catch (Exception)
            {
                if (db != null)
                    db.Dispose();
                throw;
            }
        }
    }
}
