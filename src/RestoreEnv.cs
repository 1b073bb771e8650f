/*
 * Restores backed-up content onto the hosting server. It builds one log writer and a repository
 * connection from the restore parameters, then offers operations that unpack stored content ids
 * into temporary folders and apply them. MS SQL databases are restored either by running a script
 * dump or by a native RESTORE of a backup file, and orphaned database users are then relinked to
 * logins. Mail content restore is a staged sequence: initialize, add mailbox credentials and dump
 * files, run, then wait, which also cleans up and drops the restorer. Mime types and IIS logging
 * are changed by running external command-line tools, and global ASP.NET settings through a
 * separate restorer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using psabackupcommon;
using psacommon;
using psadumpschema;
using System.Threading;
using psa.idna;
using System.Xml;
using psabackupcommon.Logger;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using SqlUtils = psabackupcommon.SqlUtils;
using PsaFactory;

namespace psadumpagent
{
    /// <summary>
    /// Restore-side environment that holds the parameters, the repository helper and at most one
    /// mail content restorer at a time.
    /// </summary>
    public class RestoreEnv : CommonEnv
    {
        /// <summary>
        /// All setup happens in init, so a null parameter set is rejected before any logger or
        /// repository work starts.
        /// </summary>
        public RestoreEnv(RestoreParams _params)
        {
            init(_params);
        }

        // from interface
        internal override CommonParameters CommonParameters { get { return m_params; } }

        /// <summary>
        /// Set once by init; supplies the session path, verbosity, logger and repository pointers
        /// and the repository credentials.
        /// </summary>
        private RestoreParams m_params;
        private RepositoryHelper m_repository;
        /// <summary>
        /// Non-null only between InitMailContentRestore and WaitForMailContentRestoreFinish; the
        /// add and extract methods use it without a null check, so InitMailContentRestore must run
        /// first.
        /// </summary>
        private MailContentRestorer m_mailContentRestorer;

        /// <summary>
        /// Order matters here: the repository helper must exist before initLoggers, because the
        /// repository log writer wraps it, and loggers are registered before the repository
        /// connection is made.
        /// </summary>
        private void init(RestoreParams _params)
        {
            if(null == _params)
            {
                throw new ArgumentNullException("_params");
            }

            m_params = _params;
            m_repository = new RepositoryHelper(this, m_params.m_loggerPointer);
            initLoggers();
            connectToRepository();
        }

        /// <summary>
        /// Registers exactly one writer: the repository writer when a logger pointer was passed,
        /// otherwise psarestore.log inside an existing session folder, otherwise the console.
        /// </summary>
        protected virtual void initLoggers()
        {
            if(IntPtr.Zero != m_params.m_loggerPointer)
            {
                Logger.AddLogWriter(new RepositoryLogWriter("repo", m_repository, m_params.m_verboseLevel));
            }
            else
            {
                if(m_params.m_sessionPath != null && Directory.Exists(m_params.m_sessionPath))
                {
                    Logger.AddLogWriter(new FileLogWriter("file", Path.Combine(m_params.m_sessionPath, "psarestore.log"), m_params.m_verboseLevel));
                }
                else
                {
                    Logger.AddLogWriter(new ConsoleLogWriter("console", m_params.m_verboseLevel));
                }
            }
        }

        /// <summary>
        /// Picks the repository source in priority order: an existing native pointer, then a URL
        /// with login and password, then the session folder used as the address with no
        /// credentials; with none of them the restore cannot go on.
        /// </summary>
        private void connectToRepository()
        {
            if(m_params.m_repositoryPointer != IntPtr.Zero)
            {
                m_repository.ConnectToExist(m_params.m_repositoryPointer);
            }
            else if(!string.IsNullOrEmpty(m_params.m_repositoryUrl))
            {
                m_repository.Connect(m_params.m_repositoryUrl, m_params.m_repositoryLogin, m_params.m_repositoryPassword);
            }
            else if (!string.IsNullOrEmpty(m_params.m_sessionPath))
            {
                m_repository.Connect(m_params.m_sessionPath, null, null);
            }
            else
            {
                throw new BUFatalException("Cannot restore dump. The repository address is unknown.");
            }
        }

        protected override void addLog(LogType logType, string message, string details)
        {
            // Messages are dropped when the level is more verbose than requested; this relies on
            // LogType values growing with verbosity, ERROR lowest.
            if ((int)logType > m_params.m_verboseLevel)
            {
                return;
            }
            switch (logType)
            {
                case LogType.ERROR:
                    Logger.Error(message, details);
                    break;
                case LogType.WARNING:
                    Logger.Warning(message, details);
                    break;
                case LogType.INFO:
                    Logger.Info(message, details);
                    break;
                case LogType.DEBUG:
                    Logger.Debug(message, details);
                    break;
                case LogType.TRACE:
                    Logger.Trace(message, details);
                    break;
                // Log types not listed above are written at debug level.
                default:
                    Logger.Debug(message, details);
                    break;
            }
        }

        private RepositoryHelper Repository { get { return m_repository; } }

        /// <summary>
        /// Any earlier restorer is waited for and discarded first; the new restorer works from the
        /// session folder and reports through this environment, and a constructor failure is
        /// wrapped with its message.
        /// </summary>
        public virtual void InitMailContentRestore()
        {
            addDebug("InitMailContentRestore");

            WaitForMailContentRestoreFinish();

            if (m_mailContentRestorer != null)
            {
                throw new BUException("Mail names restore process is already started!");
            }

            try
            {
                m_mailContentRestorer = new MailContentRestorer(m_params.m_sessionPath, this);
            }
            catch (Exception ex)
            {
                throw new BUException(string.Format("Cannot create mail content restorer [{0}]!", ex.Message), ex);
            }
        }

        /// <summary>
        /// The domain is converted to its ASCII (IDNA) form and the stored password is decrypted
        /// before both are handed on; null mail or domain names are rejected, while the password is
        /// passed to decryption as given.
        /// </summary>
        public void AddMailNameRestoreInfo(string mailName, string password, string domainName)
        {
            if (null == mailName)
            {
                throw new ArgumentNullException("mailName");
            }

            if (null == domainName)
            {
                throw new ArgumentNullException("domainName");
            }

            domainName = Idn.ToAscii(domainName);
     
            password = PsaFactory.Psafactory.psa.DecryptPassword(password);

            m_mailContentRestorer.AddMailNameRestoreInfo(domainName, mailName, password);
        }

        /// <summary>
        /// Queues a dump file, with an optional includes path, on the current restorer.
        /// </summary>
        public void ExtractDomainMailContent(string localDumpFile, string includesPath = null)
        {
            m_mailContentRestorer.AddDumpFile(localDumpFile, includesPath);
        }

        /// <summary>
        /// Only starts the queued work; waiting and cleanup happen in
        /// WaitForMailContentRestoreFinish.
        /// </summary>
        public virtual void StartMailContentRestore()
        {
            addDebug("StartMailContentRestore called");

            if (m_mailContentRestorer == null)
            {               
                throw new BUException("Mail names restore process was not initialized properly");
            }
            else
            {
                m_mailContentRestorer.Run();
            }
        }

        /// <summary>
        /// Blocks until the restorer finishes, cleans it up and clears the field so that a new init
        /// can start; does nothing when there is no restorer.
        /// </summary>
        public void WaitForMailContentRestoreFinish()
        {
            if (m_mailContentRestorer != null)
            {
                addDebug("WaitForMailContentRestoreFinish: waiting...");
                m_mailContentRestorer.WaitFor();
                m_mailContentRestorer.Clean();
                m_mailContentRestorer = null;
            }
        }

        /// <summary>
        /// The technical mail log sits in the session folder; a null session path makes
        /// Path.Combine throw.
        /// </summary>
        public virtual string GetMailTechXmlLogFile()
        {
            return Path.Combine(m_params.m_sessionPath, "PSAMail.tech.xml");
        }

        /// <summary>
        /// Delegates to a new CommonRestoreFunction; mimeKeys and mimeValues are paired by index.
        /// </summary>
        public void RestoreDomainMimeTypes(string domainName, string subDomainName, ArrayList mimeKeys, ArrayList mimeValues, bool merge)
        {
            RestoreFunction.restoreMimeTypes(domainName, subDomainName, mimeKeys, mimeValues, merge);
        }

        /// <summary>
        /// Unpacks the ASP.NET configuration content into a temporary folder and restores only
        /// files whose base name is in the supported component list; other files are skipped.
        /// Deletion of the folder is tried in finally, and a delete failure is swallowed so that it
        /// does not replace the restore's own result.
        /// </summary>
        public void RestoreGlobalAspNetSettings(Cid aspnetConfigCid)
        {
            if (null == aspnetConfigCid)
            {
                throw new ArgumentNullException("aspnetConfigCid");
            }
            string tempDir = GetTempDirName("re-rgans-cid");
            try
            {
                UnpackCidToDir(aspnetConfigCid, tempDir);
                string[] files = Directory.GetFiles(tempDir);
                foreach(string path in files)
                {
                    if(CommonEnv.SupportedAspNetComponents.Contains(Path.GetFileNameWithoutExtension(path)))
                    {
                        AspNetGlobalSettingsRestorer.Restore(this, path);
                    }
                }
            }
            finally
            {
                try { Directory.Delete(tempDir, true); }
                catch (Exception ex) { ignoreException(ex); }
            }
        }

        private void UnpackCidToDir(Cid cid, string toDir)
        {
            Repository.UnpackCid(cid, toDir, null);
        }

        /// <summary>
        /// Overload without admin credentials; they are then looked up in the DatabaseServers table
        /// by server type and host.
        /// </summary>
        public void RestoreMsSQLDatabase(Cid cid, string databaseName,
            string host, string port,
            string user, string password)
        {
            RestoreMsSQLDatabase(cid, databaseName,
                host, port,
                user, password,
                null, null);
        }

        /// <summary>
        /// Opens an admin connection to master, unpacks the dump, restores it by script or by
        /// native backup according to the content id type, and then relinks orphaned users. The
        /// temporary folder is deleted before the outer catch rewraps any failure as an
        /// informational error naming the database and host.
        /// </summary>
        public void RestoreMsSQLDatabase(Cid cid, string databaseName,
            string host, string port,
            string user, string password,
            string adminLogin, string adminPassword)
        {
            // The prepared host name is used only for this admin connection; the script path and
            // the limit lookup receive the raw host.
            string hostDomain = SqlUtils.PrepareMsSqlHostName(host);
            addDebug(string.Format("RestoreMsSQLDatabase '{0}'", databaseName));
            // Looked-up credentials stay null when no server row matches the type and host.
            if (string.IsNullOrEmpty(adminLogin))
            {
                getDbServerAdministratorCredentials("mssql", host, out adminLogin, out adminPassword);
            }
            // Opened outside the try, so a connection failure is not rewrapped; the using block
            // disposes of the connection after the user check.
            using (SqlConnection con = GetConnection(hostDomain, adminLogin, adminPassword))
            {
                try
                {
                    string tempDir = GetTempDirName("re-rmssd-cid");
                    try
                    {
                        List<string> files = new List<string>();
                        Repository.UnpackCid(cid, tempDir, files);
                        if (0 == files.Count)
                        {
                            throw new BUException("Extracted database file list is empty!");
                        }
                        // Only the first extracted file is used as the dump.
                        string destFile = Path.Combine(tempDir, files[0]);

                        // cid.type may be null; a missing or unknown type ends in an error that
                        // shows the type, or an empty string when there is none.
                        if (null != cid.type && psadumpschema.Types.CidType.SqlDump == cid.type.Value)
                        {
                            restoreMsSQLDatabaseFromScript(host, user, password, databaseName, destFile, adminLogin, adminPassword);
                        }
                        else if (null != cid.type && psadumpschema.Types.CidType.SqlNativeDump == cid.type.Value)
                        {
                            restoreMsSQLDatabaseFromNativeDump(con, host, port, databaseName, destFile);
                        }
                        else
                            throw new BUException(string.Format("Unknown db cid format '{0}'",
                                (null == cid.type) ? string.Empty : cid.type.Value.ToString()));

                        // Runs for both formats on the same admin connection, which it switches to
                        // the restored database.
                        checkRestoredMsSqlUsers(con, databaseName);
                    }
                    finally
                    {
                        try { Directory.Delete(tempDir, true); }
                        catch (Exception ex) { ignoreException(ex); }
                    }
                }
                catch (Exception ex)
                {
                    // Only the inner message text goes into the new message; the original
                    // exception is attached as the inner exception.
                    throw new InformationalException("Unable to restore MS-SQL database '" + databaseName + "' to MS-SQL server '" + host + "'. Error info:" + Environment.NewLine + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Connects to master, the catalog from which this class issues its server-level restore
        /// commands.
        /// </summary>
        internal SqlConnection GetConnection(string hostName, string login, string password)
        {
            return GetConnection(hostName, login, password, "master");
        }

        /// <summary>
        /// First tries the host name as given, when both credentials are present. After a failure,
        /// or without credentials, it retries with the lpc: (shared memory) prefix and then the np:
        /// (named pipes) prefix. The first connection that opens is returned open and belongs to
        /// the caller; errors from single attempts only go to ignoreException, and if no attempt
        /// succeeds a BUException names the host and login.
        /// </summary>
        internal SqlConnection GetConnection(string hostName, string login, string password, string database)
        {
            SqlConnection con = null;

            SqlConnectionStringBuilder connStr = new SqlConnectionStringBuilder();
            connStr.ConnectTimeout = getADOConnectionTimeout();
            connStr.DataSource = hostName;
            connStr.InitialCatalog = database;
            connStr.PersistSecurityInfo = true;
            connStr.ApplicationName = "Zalnotor restore";
            connStr.UserID = login;
            connStr.Password = password;
            connStr.TrustServerCertificate = true;

            if (null != login && null != password)
            {
                try
                {
                    con = new SqlConnection(connStr.ToString());
                    con.Open();
                    return con;
                }
                catch (Exception ex)
                {
                    ignoreException(ex);
                    con = null;
                }
            }

            if (null == con)
            {

                // Example: host db1 is tried as lpc:db1 and then as np:db1.
                string[] protocols = new string[] { "lpc", "np" };
                foreach (string protocol in protocols)
                {
                    try
                    {
                        addDebug(string.Format("Trying protocol: {0}", protocol));
                        connStr.DataSource = protocol + ":" + hostName;
                        con = new SqlConnection(connStr.ToString());
                        con.Open();
                        return con;
                    }
                    catch (Exception ex)
                    {
                        ignoreException(ex);
                        continue;
                    }
                }
            }

            throw new BUException(string.Format("Unable to connect to {0} with login {1}", hostName, login));
        }

        /// <summary>
        /// Script dumps are read as UTF-16 big-endian text. Before the script runs, each data or
        /// log file path it would create is moved into the server's default data or log folder,
        /// with a bracketed counter added until the name is free on the server.
        /// </summary>
        private void restoreMsSQLDatabaseFromScript(string host, string login, string password, string dbName, string fileName, string adminLogin, string adminPassword)
        {
            using (StreamReader reader = new StreamReader(fileName, System.Text.Encoding.BigEndianUnicode))
            {
                MsSqlScriptExecutor executor = new MsSqlScriptExecutor(host, adminLogin, adminPassword, login, password, reader, this, dbName);

                string dataPath = null;
                string logPath = null;

                // This admin connection only serves the path checks and is closed before the
                // script runs; the executor was given the host and both credential pairs itself.
                using (SqlConnection con = GetConnection(host, adminLogin, adminPassword))
                {
                    PSAUtils.GetSQLDataLocations(con, ref dataPath, ref logPath);
                    if (dataPath == null | logPath == null)
                    {
                        throw new Exception(string.Format("Unable to obtain MS-SQL '{0}' Data path.", host));
                    }

                    // An empty version string counts as major version 8; otherwise only major 8
                    // sets the flag passed to the remote file check. Example: 15.0.2000.5 has
                    // major 15, so the flag is false.
                    string mssql_ver = SqlUtils.GetMsSqlVersion(con);
                    bool isMssql2000_8 = true;
                    if (!string.IsNullOrEmpty(mssql_ver))
                    {
                        Version mssql_ver_info = new Version(mssql_ver);
                        isMssql2000_8 = mssql_ver_info.Major == 8;
                    }

                    foreach (MsSqlScriptExecutor.PathChange change in executor.PathsForChange)
                    {
                        // Log files go to the log folder; all other files go to the data folder.
                        string destDir = (change.PathType == MsSqlScriptExecutor.PathType.LogFile) ?  logPath : dataPath;

                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(change.Path);
                        string ext = Path.GetExtension(change.Path);
                        string newFileName = Path.Combine(destDir, fileNameWithoutExt + ext);
                        int ind = 1;
                        // Example: if shop.mdf already exists in the data folder, shop[1].mdf is
                        // tried next, then shop[2].mdf, and so on.
                        while (SqlUtils.IsFileExistsInRemoteSql(con, newFileName,isMssql2000_8))
                        {
                            newFileName = Path.Combine(destDir, fileNameWithoutExt + "[" + ind.ToString() + "]" + ext);
                            ++ind;
                        }

                        // Writes the chosen path back into the executor's own change list before
                        // ExecuteScript runs.
                        change.ChangedPath = newFileName;
                    }
                }

                executor.ExecuteScript();
            }
        }

        /// <summary>
        /// Both outputs stay null when no row matches; the stored password is decrypted before it
        /// is returned.
        /// </summary>
        private void getDbServerAdministratorCredentials(string type, string host, out string adminLogin, out string adminPassword)
        {
            adminLogin = null;
            adminPassword = null;
            using (PSASQLRecordSet r = db.query("SELECT `admin_login`, `admin_password` FROM `DatabaseServers` WHERE `type` = '?' AND `host` = '?'", type, host))
            {
                if(r.next())
                {
                    adminLogin = r["admin_login"];
                    adminPassword = PsaFactory.Psafactory.psa.DecryptPassword(r["admin_password"]);
                }
            }
        }

        /// <summary>
        /// Reads the two file-size limits of the subscription that owns the database's domain,
        /// through its limitsId property, matched by database name, host and port. Both outputs
        /// start at -1, meaning no limit found; if a name appears more than once, the last row
        /// wins. The values are later compared as byte counts.
        /// </summary>
        private void getMssqlDbLimitsFromPsaDb(string dbName, string host, string port, out long maxDbFileSize, out long maxDbLogFileSize)
        {
            maxDbFileSize = -1;
            maxDbLogFileSize = -1;

            string query = "SELECT lim.limit_name, lim.value " +
"FROM data_bases AS db " +
"INNER JOIN databaseservers AS dbs ON db.db_server_id = dbs.id " +
"INNER JOIN subscriptions AS sub ON db.dom_id = sub.object_id AND sub.object_type = 'domain' " +
"INNER JOIN subscriptionproperties AS subp ON sub.id = subp.subscription_id " +
"INNER JOIN limits AS lim ON subp.value = lim.id " +
"WHERE " +
"dbs.type = 'mssql' " +
"AND db.name = '?' " +
"AND dbs.host = '?' " +
"AND dbs.port = '?' " +
"AND subp.name = 'limitsId' " +
"AND (lim.limit_name = 'mssql_dbase_filesize' " +
"OR lim.limit_name = 'mssql_dbase_log_filesize')"
;

            using (PSASQLRecordSet r = db.query(query, dbName, host, port))
            {
                while (r.next())
                {
                    if (0 == r[0].CompareTo("mssql_dbase_filesize"))
                    {
                        maxDbFileSize = Convert.ToInt64(r[1]);
                    }
                    if (0 == r[0].CompareTo("mssql_dbase_log_filesize"))
                    {
                        maxDbLogFileSize = Convert.ToInt64(r[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a T-SQL '...' literal; for example
        /// it's becomes it''s.
        /// </summary>
        private static string escapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside a [...] identifier; for example a]b
        /// becomes a]]b.
        /// </summary>
        private static string escapeSqlIdentifier(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Native restore. For a remote server, the local backup is copied to the server's network
        /// backup share under a random name, and RESTORE is given the server-side temp backup
        /// folder joined with that same name. The backup's file list is then read to check sizes
        /// against the limits and to build MOVE clauses. Finally the database is forced to
        /// single-user mode and replaced. In finally, the copied file is deleted and the share
        /// closed; multi-user mode is then set back, and failures while closing the share or
        /// switching modes are only logged.
        /// </summary>
        private void restoreMsSQLDatabaseFromNativeDump(SqlConnection con, string host, string port, string dbName, string fileName)
        {
            addDebug(string.Format("restoreMsSQLDatabaseFromNativeDump: instanceName = '{0}'", SqlUtils.GetMsSqlInstanceName(con)));

            RemoteWinConnection netConnection = null;
            string netSourceFileName = null;

            try
            {

                long maxDbFileSize = -1;
                long maxDbLogFileSize = -1;

                // Limits are read before any copying, so a database over its limit never causes a
                // file transfer.
                getMssqlDbLimitsFromPsaDb(dbName, host, port, out maxDbFileSize, out maxDbLogFileSize);

                // A local server reads the extracted file straight from its local path.
                if (!SqlUtils.IsLocalhostMSSQL(host))
                {
                    Dictionary<string, string> dbserverParams = getDbServerParameters("mssql", host, port);

                    MsSqlDatabaseProvider transport = new MsSqlDatabaseProvider();
                    try
                    {
                        if (!transport.isNetworkShareDefined(dbserverParams))
                        {
                            throw new BUException("MS SQL server backup settings are not defined.");
                        }

                        netConnection = transport.openNetworkShareConnection(dbserverParams);
                        string tempFileName = Path.Combine(
                            transport.getParameterValue("db_server_temp_backup_dir", dbserverParams),
                            Path.GetRandomFileName());

                        netSourceFileName = Path.Combine(transport.getParameterValue("db_server_network_backup_dir", dbserverParams),
                                                                        Path.GetFileName(tempFileName));

                        // File.Copy does not overwrite an existing file; the random name keeps
                        // copies from clashing.
                        File.Copy(fileName, netSourceFileName);

                        // From here on fileName is the path as the SQL Server sees it, not a local
                        // path.
                        fileName = tempFileName;
                    }
                    catch (Exception ex)
                    {
                        // Any setup failure, including the missing-settings error above, is logged
                        // only at debug level and replaced by a generic message for the user.
                        addDebug("Unable to copy the native dump file to the remote MS SQL server. Make sure you have MS SQL server backup settings configured properly at the server settings page.",
                            ex.Message);
                        throw new BUException("Currently there is no ability to restore MS SQL database from the native dump. Contact your hosting provider to get the ability to restore databases from native dumps.");
                    }
                }


                string dataPath = null;
                string logPath = null;

                PSAUtils.GetSQLDataLocations(con, ref dataPath, ref logPath);
                if (dataPath == null | logPath == null)
                {
                    throw new Exception("Unable to obtain MS-SQL Data path.");
                }

                fileName = SqlUtils.FixPathStructure(fileName);

                // FILELISTONLY lists the backup's logical files without restoring them; below,
                // columns 0, 1 and 2 are read by position as logical name, physical name and type.
                SqlCommand cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK='" + escapeSqlString(fileName) + "'", con);
                cmd.CommandTimeout = getADOCommandTimeout();
                SqlDataReader reader = null;
                try
                {
                    addDebug(string.Format("Execute: {0}", cmd.CommandText));
                    reader = cmd.ExecuteReader();
                }
                catch (SqlException ex)
                {
                    // 3241: The media family on device '%ls' is formatted to support %d media families.
                    //       Restore software can only process %d media families on that device.
                    if (ex.Number == 3241)
                    {
                        string msg = String.Format("MSSQL error {0} {1}{2}You attempt to restore a database from a backup created on a later version of SQL Server to an earlier version of SQL Server. You can only restore to the same or a later version of SQL Server. This is a SQL Server limitation.", ex.Number, ex.Message,
                            Environment.NewLine);

                        throw new Exception(msg);
                    }
                    else
                    {
                        // Any other SQL error propagates unchanged.
                        throw;
                    }
                }
                // Sizes come from the Size column in bytes. A later D or L row overwrites an
                // earlier one, so with several data files the last one's size is the one checked.
                long dbSize = 0;
                long dbLogSize = 0;
                string withSection = "";

                while (reader.Read())
                {
                    string logType = reader["Type"].ToString();
                    long fileSize = long.Parse(reader["Size"].ToString());
                    switch (logType)
                    {
                        case "D":
                            dbSize = fileSize;
                            break;
                        case "L":
                            dbLogSize = fileSize;
                            break;
                    }

                    // Example: for database shop, logical file shop_data with physical name x.mdf
                    // gives MOVE 'shop_data' TO '<dataPath>\shop_<32 hex digits>.mdf'; the new
                    // GUID keeps the name clear of existing files.
                    if (withSection != "") withSection += ", ";
                    // The type is read again by position and upper-cased to pick the folder, while
                    // the size switch above uses the raw value.
                    string type = reader.GetString(2).ToUpper();
                    string rootDir = (type == "L") ? logPath : dataPath;
                    string fname = dbName + "_" + System.Guid.NewGuid().ToString("N") + Path.GetExtension(reader.GetString(1));
                    withSection += "MOVE '" + escapeSqlString(reader.GetString(0)) + "' TO '" + escapeSqlString(Path.Combine(rootDir, fname)) + "'";
                }
                reader.Close();
                // A limit of zero or less turns the check off. The message shows whole megabytes;
                // for example, 157286400 bytes shows as 150Mb.
                if (maxDbFileSize > 0 && dbSize > maxDbFileSize)
                {
                    throw new BUException(string.Format("Unable to restore the Microsoft SQL database: '{0}': File size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb",
                                            dbName,
                                            dbSize / (1024 * 1024),
                                            maxDbFileSize / (1024 * 1024)));
                }
                if(maxDbLogFileSize > 0 && dbLogSize > maxDbLogFileSize)
                {
                    throw new BUException(string.Format("Unable to restore the Microsoft SQL database: '{0}': Log file size ({1}Mb) in backup is greater than the maximum allowed size: {2}Mb",
                                            dbName,
                                            dbLogSize / (1024 * 1024),
                                            maxDbLogFileSize / (1024 * 1024)));
                }

                // Disconnects other sessions and rolls back their open transactions, so the
                // restore can take sole use of the database.
                SqlCommand preRestoreCmd = new SqlCommand(
                        string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", escapeSqlIdentifier(dbName))
                        , con);
                preRestoreCmd.CommandTimeout = getADOCommandTimeout();

                addDebug(string.Format("Execute: {0}", preRestoreCmd.CommandText));
                preRestoreCmd.ExecuteNonQuery();

                // REPLACE lets the restore overwrite the existing database; all MOVE clauses from
                // the file list follow WITH.
                SqlCommand restoreCmd = new SqlCommand(
                        "RESTORE DATABASE [" + escapeSqlIdentifier(dbName) + "] FROM DISK='" + escapeSqlString(fileName) + "' WITH " + withSection + ", REPLACE"
                        , con);
                restoreCmd.CommandTimeout = getADOCommandTimeout();

                addDebug(string.Format("Execute: {0}", restoreCmd.CommandText));
                restoreCmd.ExecuteNonQuery();
            }
            finally
            {
                // Runs on success or failure: the copied backup on the share is removed first,
                // then the share connection is closed.
                if (null != netSourceFileName)
                {
                    FileUtils.TryDeleteFile(netSourceFileName);
                }
                if (null != netConnection)
                {
                    try
                    {
                        netConnection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        addDebug(string.Format("Unable to close connection to {0}", netConnection.RemoteName), ex.Message);
                    }
                }

                // Multi-user mode is set back even when the restore or the single-user step
                // failed; a failure here is only logged at debug level.
                try
                {
                    SqlCommand closeCmd = new SqlCommand(
                        string.Format("ALTER DATABASE [{0}] SET MULTI_USER", escapeSqlIdentifier(dbName))
                        , con);
                    closeCmd.CommandTimeout = getADOCommandTimeout();
                    addDebug(string.Format("Execute: {0}", closeCmd.CommandText));
                    closeCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    addDebug("Unable to revert multi-user mode", ex.Message);
                }
            }
        }

        /// <summary>
        /// Two-step lookup: the server row gives a parameters record id, and that record's
        /// parameter/value rows fill the dictionary. A missing row or an empty id gives an empty
        /// dictionary, and a repeated parameter name keeps its last value.
        /// </summary>
        private Dictionary<string, string> getDbServerParameters(string type, string host, string port)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            using (PSASQLRecordSet dbServersInfo =
                db.query("SELECT `parameters_id` FROM `DatabaseServers` " +
                "WHERE `type` = '?' AND `host` = '?' AND `port` = '?'", type, host, port)
                )
            {
                if (dbServersInfo.next())
                {
                    string paramsRecId = dbServersInfo["parameters_id"];
                    if (string.IsNullOrEmpty(paramsRecId))
                        return res;

                    using (PSASQLRecordSet paramsRS = db.query("SELECT parameter, value FROM Parameters WHERE id = ?", paramsRecId))
                    {
                        while (paramsRS.next())
                        {
                            res[paramsRS["parameter"]] = paramsRS["value"];
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// After a restore, database users may not match server logins. The Report action lists
        /// such orphaned users, and Auto_Fix relinks each one to a login of the same name. Names
        /// are collected first, so the reader is closed before the fix commands run on the same
        /// connection. Failures, per user or overall, only add warnings and never fail the restore.
        /// </summary>
        private void checkRestoredMsSqlUsers(SqlConnection connection, string dbName)
        {
            try
            {
                connection.ChangeDatabase(dbName);

                List<string> users = new List<string>();

                SqlCommand cmd = connection.CreateCommand();
                cmd.CommandText = "sp_change_users_login";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@Action", SqlDbType.VarChar, 10).Value = "Report";

                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        users.Add(r["UserName"] as string);
                    }
                }

                foreach (string user in users)
                {
                    try
                    {
                        addDebug(string.Format("Fix SQL server user-login link for {0}", user));
                        SqlCommand fixCmd = connection.CreateCommand();
                        fixCmd.CommandText = "sp_change_users_login";
                        fixCmd.CommandType = CommandType.StoredProcedure;
                        fixCmd.Parameters.Add("@Action", SqlDbType.VarChar, 10).Value = "Auto_Fix";
                        fixCmd.Parameters.Add("@UserNamePattern", SqlDbType.NVarChar, 128).Value = user;
                        fixCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        addWarning(string.Format("Unable to fix restored Microsoft SQL Server user {0}", user), ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                addWarning("Unable to check restored Microsoft SQL Server users", ex.ToString());
            }
        }

        /// <summary>
        /// Helper that holds only the environment, which it uses to run tools and to log warnings.
        /// </summary>
        private class CommonRestoreFunction
        {
            private CommonEnv m_env;

            public CommonRestoreFunction(CommonEnv env)
            {
                m_env = env;
            }

            /// <summary>
            /// Writes the pairs as key=value; entries into a temporary file and passes that file,
            /// with the vhost name, to the tool at WebSrvMngPath, adding --merge when asked.
            /// Example: keys .json and .md with values application/json and text/markdown write
            /// .json=application/json;.md=text/markdown; to the file. Because of index pairing,
            /// mimeValues needs at least as many entries as mimeKeys.
            /// </summary>
            public void restoreMimeTypes(string domain, string subdomain,
                 ArrayList mimeKeys, ArrayList mimeValues, bool merge)
            {
                // The subdomain is put in front of the domain, so blog and example.com give
                // blog.example.com, which is then converted to ASCII form.
                string vhostName = !String.IsNullOrEmpty(subdomain) ? subdomain + "." + domain : domain;
                string mimeTypesConfig = GetTempFileName("re-rmt-mime");
                try
                {
                    vhostName = Idn.ToAscii(vhostName);

                    using (StreamWriter writer = new StreamWriter(mimeTypesConfig))
                    {
                        for (int i = 0; i < mimeKeys.Count; i++)
                        {
                            writer.Write(String.Format("{0}={1};", mimeKeys[i], mimeValues[i]));
                        }
                        writer.Close();
                    }

                    m_env.execUtil(WebSrvMngPath,
                        "--set-mime-types " + ExecUtils.escapeCmdArgument("--vhost-name=" + vhostName) + " " +
                        ExecUtils.escapeCmdArgument("--mime-types=" + mimeTypesConfig) + (merge ? " --merge" : "")
                        );
                }
                catch (Exception ex)
                {
                    // Logs a warning and rethrows the original exception; the temporary file is
                    // still removed in finally.
                    m_env.addWarning(String.Format("Unable to update list of mime types configuration of '{0}': {1}", vhostName, ex.Message));
                    throw;
                }
                finally
                {
                    if (File.Exists(mimeTypesConfig))
                    {
                        FileUtils.TryDeleteFile(mimeTypesConfig);
                    }
                }
            }

            /// <summary>
            /// Removes top-level elements that have no attributes and saves the file in place. The
            /// child list is copied first so that removal does not disturb the loop, and external
            /// resource resolution is turned off before loading.
            /// </summary>
            private void removeInvalidNodesFromErrorDocsCfg(string errorDocsFile)
            {
                XmlDocument errorDocsDom = new XmlDocument();
                errorDocsDom.XmlResolver = null;
                errorDocsDom.Load(errorDocsFile);
                XmlNode errorDocsRootNode = errorDocsDom.DocumentElement;
                if (null != errorDocsRootNode)
                {
                    foreach (XmlElement node in errorDocsRootNode.ChildNodes.Cast<XmlElement>().ToList())
                    {
                        if (!node.HasAttributes)
                        {
                            errorDocsRootNode.RemoveChild(node);
                        }
                    }
                }

                errorDocsDom.Save(errorDocsFile);
            }
        }

        /// <summary>
        /// Each access builds a new helper; nothing is kept between calls.
        /// </summary>
        private CommonRestoreFunction RestoreFunction
        {
            get
            {
                return new CommonRestoreFunction(this);
            }
        }

        /// <summary>
        /// Asks appcmd for the site's logFile.enabled value. A nonzero exit code throws; otherwise
        /// any occurrence of true in the output counts as enabled.
        /// </summary>
        public bool IsIisLoggingEnabled(string domainName)
        {
            ExecUtils.ExecResult result = execExtUtil(AppCmdUtilPath, "list site " + ExecUtils.escapeCmdArgument(domainName) + " /text:logFile.enabled", null, null, true);
            if (result.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to check logging on domain '" + domainName + "'. The call of appcmd.exe failed with an error: " + result.OutputString);
            }

            return result.OutputString.IndexOf("true") >= 0;
        }

        /// <summary>
        /// After the change, polls up to 10 times at 500 ms intervals (about 5 seconds) until the
        /// setting reads as disabled; if it never does, the method still returns normally.
        /// </summary>
        public void DisableIisLogging(string domainName)
        {
            ExecUtils.ExecResult result = execExtUtil(AppCmdUtilPath, "set config -section:system.applicationHost/sites " + ExecUtils.escapeCmdArgument("/[name='" + domainName + "'].logFile.enabled:False") + " /commit:apphost", null, null, true);
            if (result.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to disable logging on domain '" + domainName + "'. The call of appcmd.exe failed with an error: " + result.OutputString);
            }

            // confirm 
            for (int i = 0; i < 10; ++i)
            {
                if(!IsIisLoggingEnabled(domainName))
                    break;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Unlike disabling, enabling does not wait to confirm the change.
        /// </summary>
        public void EnableIisLogging(string domainName)
        {
            ExecUtils.ExecResult result = execExtUtil(AppCmdUtilPath, "set config -section:system.applicationHost/sites " + ExecUtils.escapeCmdArgument("/[name='" + domainName + "'].logFile.enabled:True") + " /commit:apphost", null, null, true);
            if (result.ExitCode != 0)
            {
                throw new UtilExecutionException("Unable to enable logging on domain '" + domainName + "'. The call of appcmd.exe failed with an error: " + result.OutputString);
            }
        }
    }
}
