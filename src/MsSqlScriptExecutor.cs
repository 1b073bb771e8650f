/*
 * Restores a SQL Server database from a text dump script. The constructor reads the script header
 * at once, taking the version comments and each NAME/FILENAME pair of the CREATE DATABASE
 * statement; these pairs are exposed as PathsForChange so a caller can set ChangedPath before
 * ExecuteScript. ExecuteScript then runs three phases on separate connections. As admin it drops
 * and recreates the database and adds the user as db_owner; as that user it replays the whole
 * script, header included, batch by batch on GO lines; as admin again it restores recorded file
 * sizes and the access mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using psabackupcommon;
using System.Data;

namespace psadumpagent
{
    /// <summary>
    /// Derives from MsSqlScriptEngine, whose EngineVersion, EngineVersion_1_1 and EngineVersion_1_2
    /// decide which compatibility rewrites PrepareScriptStrng applies to scripts with a lower
    /// generator version.
    /// </summary>
    sealed class MsSqlScriptExecutor : MsSqlScriptEngine
    {
        /// <summary>
        /// Tells whether a file was listed in the data-file part of CREATE DATABASE or after LOG
        /// ON; only data files get their size clauses moved out by PrepareScriptStrng.
        /// </summary>
        public enum PathType : byte
        {
            DataFile,
            LogFile
        }

        /// <summary>
        /// One database file found in the dump header: its logical name, its path as written in the
        /// script, and the path to put in its place. PrepareScriptStrng reads ChangedPath for every
        /// FILENAME clause naming Path while ExecuteScript runs, so it is set before that call.
        /// </summary>
        public sealed class PathChange
        {
            string m_path;
            string m_changedPath;
            string m_name;
            PathType m_pathType;

            public PathChange(string path, string name, PathType pathType)
            {
                m_path = path;
                m_name = name;
                m_pathType = pathType;
                m_changedPath = null;
            }

            public string Path
            {
                get { return m_path; }
            }

            public string Name
            {
                get { return m_name; }
            }

            public PathType PathType
            {
                get
                {
                    return m_pathType;
                }
            }

            public string ChangedPath
            {
                get { return m_changedPath; }
                set { m_changedPath = value; }
            }
        }

        /// <summary>
        /// Wraps the dump reader; it first replays the header lines Init consumed, then streams the
        /// rest, so execBackupScript sees the whole script from its first line.
        /// </summary>
        private InternalTextReader m_textReader;
        /// <summary>
        /// Used for logging commands
        /// </summary>
        private RestoreEnv m_env;
        /// <summary>
        /// Used to check for removing DB
        /// </summary>
        private static readonly Regex m_dropDbRegex = new Regex(@"\s*DROP\s+DATABASE*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Used to check for recreating DB
        /// </summary>
        private static readonly Regex m_createDbRegex = new Regex(@"\s*CREATE\s+DATABASE*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Db name for restore
        /// </summary>
        private readonly string m_dbName;
        /// <summary>
        /// Db host
        /// </summary>
        private readonly string m_host;
        /// <summary>
        /// DB login name and password for current user
        /// </summary>
        private readonly string m_userLogin;
        private readonly string m_userPassword;
        /// <summary>
        /// DB login name and password for system user
        /// </summary>
        private readonly string m_adminLogin;
        private readonly string m_adminPassword;
        private Version m_serverVersion;
        /// <summary>
        /// Each pattern skips only the first command it matches, because executeCommand removes the
        /// entry on that match and later matching commands then run. The patterns are not anchored,
        /// so they match the phrase anywhere in a trimmed batch.
        /// </summary>
        private Dictionary<Regex, string> m_onceMatchedRegexpForExcludeSqlCommand = new Dictionary<Regex, string>();

        public MsSqlScriptExecutor(string host, string adminLogin, string adminPassword,
                                    string userLogin, string userPassword,
                                    TextReader textReader, RestoreEnv env, string dbName)
        {
            m_host = host;
            m_userLogin = userLogin;
            m_userPassword = userPassword;
            m_adminLogin = adminLogin;
            m_adminPassword = adminPassword;
            m_env = env;
            m_dbName = dbName;

            // recreateDatabase has already dropped and created the database, and the replayed
            // header still holds the dump's CREATE DATABASE, so the first command of each kind is
            // skipped.
            m_onceMatchedRegexpForExcludeSqlCommand.Add(m_createDbRegex, "Skipping command for database create.");
            m_onceMatchedRegexpForExcludeSqlCommand.Add(m_dropDbRegex, "Skipping command for database remove.");
            // The login is escaped, so a domain account such as DOMAIN\user is matched as written.
            m_onceMatchedRegexpForExcludeSqlCommand.Add(new Regex(String.Format (@"\s*DROP\s+USER\s+\[{0}\]", Regex.Escape(userLogin)), RegexOptions.Compiled | RegexOptions.IgnoreCase), "Skipping command for current user removing.");
            // sp_adduser in recreateDatabase already creates this login's user in the new
            // database, so the script's first CREATE USER and DROP USER for the same bracketed
            // name are skipped.
            m_onceMatchedRegexpForExcludeSqlCommand.Add(new Regex(String.Format(@"\s*CREATE\s+USER\s+\[{0}\]", Regex.Escape(userLogin)), RegexOptions.Compiled | RegexOptions.IgnoreCase), "Skipping command for current user creation.");

            // Init reads the header here in the constructor, so PathsForChange is already filled
            // when the caller gets the object.
            m_textReader = new InternalTextReader(textReader);
            m_pathChanges = m_textReader.Init();
            // Without a generator version in the header the field initializer's 1.0 stays, and
            // PrepareScriptStrng compares that value with EngineVersion_1_1 and EngineVersion_1_2.
            if (m_textReader.ScriptVersion != null)
            {
                try
                {
                    m_scriptVersion = new Version(m_textReader.ScriptVersion);
                }
                catch (Exception ex)
                {
                    throw new BUException(String.Format("Wrong version of database script: {0}", m_textReader.ScriptVersion), ex);
                }
            }

            // A malformed version in either header comment aborts construction with BUException; a
            // missing server version only turns off the version check in ExecuteScript.
            if (!string.IsNullOrEmpty(m_textReader.ServerVersion))
            {
                try
                {
                    m_serverVersion = new Version(m_textReader.ServerVersion);
                }
                catch (Exception ex)
                {
                    throw new BUException($"Wrong version of server version was written in dump the script: {m_textReader.ServerVersion}", ex);
                }
            }
        }

        /// <summary>
        /// Size, MAXSIZE and FILEGROWTH values taken out of data-file specifications by
        /// PrepareScriptStrng, at most one entry per logical name, applied at the end by
        /// finallyDBChanges.
        /// </summary>
        private List<ScriptChange> m_scriptChanges = new List<ScriptChange>();
        private List<PathChange> m_pathChanges = new List<PathChange>();
        public IList<PathChange> PathsForChange
        {
            get { return m_pathChanges; }
        }
        Version m_scriptVersion = new Version(1, 0);
        /// <summary>
        /// Access mode applied in the last phase; executeCommand replaces it with the mode of each
        /// ALTER DATABASE ... SET SINGLE_USER, MULTI_USER or RESTRICTED_USER command it sees, so
        /// the last one wins.
        /// </summary>
        string m_dbUserAccessMode = "MULTI_USER";

        /// <summary>
        /// Runs the phases in order: the database must exist before the user connection can open it
        /// by name, and size and access-mode changes wait until all data is loaded. Errors from
        /// recreateDatabase and the final access-mode change propagate; errors in script batches
        /// and MODIFY FILE commands only become warnings.
        /// </summary>
        public void ExecuteScript()
        {
            m_env.addDebug(String.Format("Start: Executing restore database '{0}' script", m_dbName));
            m_env.addDebug(String.Format("Script version is {0}, scripting engine version is {1}", m_scriptVersion, EngineVersion));
            if (m_serverVersion != null)
            {
                m_env.addDebug(String.Format("Original DB server version is {0}", m_serverVersion));
            }

            using (SqlConnection connection = m_env.GetConnection(m_host, m_adminLogin, m_adminPassword))
            {
                if (m_serverVersion != null)
                {
                    // A dump made on 15.0 and restored to a server reporting 14.0 compares 15.0 >
                    // 14.0 and logs a warning; the restore still goes on.
                    var currentVerStr = SqlUtils.GetMsSqlVersion(connection);
                    // An empty version string is skipped.
                    var currentVerMajor = string.IsNullOrEmpty(currentVerStr) ? null : new Version(currentVerStr);
                    if (!string.IsNullOrEmpty(currentVerStr) && m_serverVersion > currentVerMajor)
                    {
                        m_env.addWarning(string.Format(@"Your are attempt to restore dump from MSSQL {0} to MSSQL {1}. Newer version of MSSQL may have SQL instructions, which are not supported by the previous version. Check restoration log for any errors", m_serverVersion, currentVerMajor));
                    }
                }

                recreateDatabase(connection);
            }

            waitDebugEvent();

            // Clearing the pools discards the pooled admin connection, so the next phase opens a
            // new physical connection instead of reusing it.
            SqlConnection.ClearAllPools();
            using (SqlConnection connection = m_env.GetConnection(m_host, m_userLogin, m_userPassword, m_dbName))
            {
                execBackupScript(connection);
            }

            SqlConnection.ClearAllPools();
            using (SqlConnection connection = m_env.GetConnection(m_host, m_adminLogin, m_adminPassword))
            {
                finallyDBChanges(connection);
            }

            m_env.addDebug(String.Format("End: Executing restore database '{0}' script", m_dbName));
        }

        /// <summary>
        /// Streams the script line by line, gathering lines into a batch until a line that is just
        /// GO, then runs the batch through executeCommand. A batch whose first line starts with
        /// lowercase 'insert ' or 'update ' runs inside its own transaction, committed right after
        /// it; other batches run without one. Since executeCommand turns command errors into
        /// warnings, a failed batch does not stop the restore.
        /// </summary>
        private void execBackupScript(SqlConnection connection)
        {
            SqlCommand cmd = connection.CreateCommand();
            // Timeout in seconds, 20 minutes, applied to every batch run through this command
            // object.
            cmd.CommandTimeout = 1200;
            cmd.CommandText = String.Empty;

            StringBuilder cmdText = new StringBuilder();
            string currentString;
            int stringProcessed = 0;

            int transactionStringCount = 0;
            SqlTransaction transaction = null;
            bool hasTargetData = false;

            long stringProcessedTraseholder = m_textReader.Length;
            long stringProcessedForTraseholder = 0;

            List <string> transactionCommands = new List <string> ();

            try
            {
                // True while a batch is being gathered: blank lines are then kept, and no trimming
                // or '--' filtering is done, so lines inside a batch are kept as read apart from
                // PrepareScriptStrng.
                bool sourceCommandFromCmdText = false;
                while ((currentString = m_textReader.ReadLine()) != null)
                {
                    if (!IsEmpty(currentString) || sourceCommandFromCmdText)
                    {
                        if (!sourceCommandFromCmdText)
                        {
                            currentString = currentString.TrimStart();
                        }
                        // Whole-line comments are dropped only between batches; a '--' line inside
                        // a batch stays part of it.
                        if (!sourceCommandFromCmdText && currentString.StartsWith("--"))
                            continue;
                        // The GO check ignores case and surrounding whitespace, including the
                        // newline kept by ReadLine, so 'go' and '  GO  ' both end the batch.
                        if (String.Compare(currentString.Trim(), "GO", true) == 0)
                        {
                            // A data batch opens a transaction if none is open, and the same
                            // transaction is attached to the command below.
                            if (hasTargetData)
                            {
                                transactionStringCount++;
                                if (transaction == null)
                                {
                                    transaction = connection.BeginTransaction();
                                }
                                transactionCommands.Add(cmdText.ToString());
                            }
                            else if (transactionStringCount > 0)
                            {
                                CommitTransactionScript(transaction, transactionCommands);
                                transaction = null;
                                transactionStringCount = 0;
                            }

                            // Runs even when no transaction was opened, with the command's
                            // Transaction set to null.
                            cmd.CommandText = cmdText.ToString();
                            cmd.Transaction = transaction;
                            executeCommand(cmd);
                            // Empties the builder for the next batch; with
                            // sourceCommandFromCmdText reset, leading blanks and comment lines are
                            // skipped again.
                            cmdText.Remove(0, cmdText.Length);
                            stringProcessed++;
                            sourceCommandFromCmdText = false;

                            // Commits the data batch right after it ran; a commit failure is
                            // rolled back and reported inside CommitTransactionScript rather than
                            // thrown here.
                            if (transactionStringCount >= 1)
                            {
                                CommitTransactionScript(transaction, transactionCommands);
                                transaction = null;
                                transactionStringCount = 0;
                            }
                            hasTargetData = false;
                        }
                        else
                        {
                            // Only the first line of a batch decides whether it is a data batch or
                            // a stand-alone command.
                            if (cmdText.Length == 0)
                            {
                                // The check is case-sensitive and needs the trailing space:
                                // 'insert into' marks a data batch, 'INSERT INTO' does not.
                                if (currentString.StartsWith("insert ") || currentString.StartsWith("update "))
                                {
                                    hasTargetData = true;
                                }
                                // A first line starting with SET or GRANT runs at once as its own
                                // command, outside any transaction, and is not added to the batch.
                                // For example 'SET IDENTITY_INSERT [t] ON' runs alone, and the
                                // following lines start a new batch.
                                if (mustBeSingle(currentString))
                                {
                                    cmd.CommandText = currentString;
                                    cmd.Transaction = null;
                                    executeCommand(cmd);
                                    continue;
                                }
                            }
                            // Each line is rewritten on its own by PrepareScriptStrng before it is
                            // added, so its path and size rules only see clauses that sit on one
                            // line.
                            cmdText.Append(PrepareScriptStrng(currentString));
                            sourceCommandFromCmdText = true;
                        }
                        if (stringProcessed >= 1 && stringProcessedTraseholder > 0)
                        {
                            stringProcessedForTraseholder += stringProcessed;
                            stringProcessed = 0;
                        }
                    }
                }


                CommitTransactionScript(transaction, transactionCommands);
                transaction = null;

                // Text after the last GO still runs, as one command outside any transaction.
                if (cmdText.Length > 0)
                {
                    cmd.CommandText = cmdText.ToString();
                    cmd.Transaction = null;
                    executeCommand(cmd);
                }
            }
            finally
            {
                // Rolls back a transaction still attached when an exception escapes, for example
                // one rethrown from CommitTransactionScript.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
        }

        /// <summary>
        /// True for text that, after trimming, starts with SET or GRANT in any letter case; blank
        /// text is never single.
        /// </summary>
        private static bool mustBeSingle(string cmd)
        {
            return !IsEmpty(cmd) && (cmd.Trim().StartsWith("SET", StringComparison.OrdinalIgnoreCase) ||
                                     cmd.Trim().StartsWith("GRANT", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Puts back the sizes taken out of the data-file specifications, one ALTER DATABASE ...
        /// MODIFY FILE per file that has any value. For Size '8192KB' and Growth '65536KB' it runs
        /// ALTER DATABASE [db] MODIFY FILE(  NAME = [data], SIZE = 8192KB, FILEGROWTH  = 65536KB).
        /// </summary>
        private void finallyDBChanges(SqlConnection connection)
        {
            foreach (ScriptChange scriptChange in m_scriptChanges)
            {
                if (!IsEmpty(scriptChange.Size) || !IsEmpty(scriptChange.MaxSize) || !IsEmpty(scriptChange.Growth))
                {
                    // Names go between brackets with ']' doubled by QuoteIdentifier; the values
                    // are inserted as captured, which the Parse patterns limit to digits, the
                    // letters K M G T B, spaces, '%' or UNLIMITED.
                    string alterCmdString = String.Format("ALTER DATABASE [{0}] MODIFY FILE(  NAME = [{1}]", QuoteIdentifier(m_dbName), QuoteIdentifier(scriptChange.Name));
                    if (!IsEmpty(scriptChange.Size))
                    {
                        alterCmdString += String.Format(", SIZE = {0}", scriptChange.Size);
                    }

                    if (!IsEmpty(scriptChange.MaxSize))
                    {
                        alterCmdString += String.Format(", MAXSIZE = {0}", scriptChange.MaxSize);
                    }

                    if (!IsEmpty(scriptChange.Growth))
                    {
                        alterCmdString += String.Format(", FILEGROWTH  = {0}", scriptChange.Growth);
                    }
                    alterCmdString += ")";


                    SqlCommand cmdAlter = connection.CreateCommand();
                    cmdAlter.CommandText = alterCmdString;
                    executeCommand(cmdAlter);
                }
            }
            // Applies MULTI_USER, or the mode the script asked for, only after all data and sizes
            // are in place.
            setDatabaseUserAccessMode(connection, m_dbUserAccessMode);
        }
        /// <summary>
        /// True for null, empty or whitespace-only text.
        /// </summary>
        private static bool IsEmpty(string str)
        {
            return (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(str.Trim()));
        }

        /// <summary>
        /// Escapes ']' as ']]' for use between brackets, e.g. 'a]b' becomes 'a]]b'; callers add the
        /// brackets themselves, and null stays null.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for N'...' literals, e.g. O'Neil becomes O''Neil; null stays null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Rewrites one script line, or the whole CREATE DATABASE statement from
        /// getCreateDbQueryFromScript, in four steps: path substitution, data-file size extraction,
        /// then two rewrites for older script versions. It also changes state: each data-file
        /// specification it sees replaces that file's entry in m_scriptChanges.
        /// </summary>
        private string PrepareScriptStrng(string cmdString)
        {
            if (cmdString == null)
                return null;

            string retString = cmdString;
            string orgString = retString;

            if (m_pathChanges.Count != 0)
            {
                // The match is case-sensitive and uses the path text exactly as written in the
                // header, so the FILENAME keyword must be upper case for the path to change.
                const string strPathRegexString = @"FILENAME\s*=\s*N'{0}'";
               
                foreach (var pathChange in m_pathChanges)
                {
                    var filenameRegex = new Regex(String.Format(strPathRegexString, Regex.Escape(pathChange.Path)));

                    // Puts in the caller's ChangedPath with quotes doubled; for example
                    // FILENAME=N'C:\old\db.mdf' becomes FILENAME = N'D:\new\db.mdf'.
                    retString = filenameRegex.Replace(retString, string.Format("FILENAME = N'{0}'", EscapeSqlString(pathChange.ChangedPath)));

                    // A data file's size clauses are taken only from the file specification naming it
                    // (a quoted path may hold ')'), and recorded under its name for finallyDBChanges.
                    Match fileSpec = Regex.Match(retString, String.Format(@"\(\s*NAME\s*=\s*N'{0}'(?:'[^']*'|[^')])*\)", Regex.Escape(EscapeSqlString(pathChange.Name))), RegexOptions.IgnoreCase);
                    // Only data files are reshaped; log file specifications keep their SIZE,
                    // MAXSIZE and FILEGROWTH.
                    if (pathChange.PathType == PathType.DataFile && fileSpec.Success)
                    {
                        ScriptChange scriptChange = new ScriptChange(pathChange.Name);
                        // The spec passes through ParseSize, ParseMaxSize and ParseGrowth in that
                        // order, each recording its value in scriptChange. For example ", SIZE =
                        // 8192KB, MAXSIZE = 100MB, FILEGROWTH = 65536KB)" becomes
                        // ",MAXSIZE=UNLIMITED, FILEGROWTH = 10%)", with Size '8192KB', MaxSize
                        // '100MB' and Growth '65536KB' recorded.
                        string spec = ParseGrowth(ParseMaxSize(ParseSize(fileSpec.Value, scriptChange), scriptChange), scriptChange);
                        // The rewritten spec is spliced back at the match's position, so text
                        // around it is left as it was.
                        retString = retString.Substring(0, fileSpec.Index) + spec + retString.Substring(fileSpec.Index + fileSpec.Length);
                        // Keeps one entry per logical name; a later pass over the same
                        // specification replaces the earlier entry.
                        m_scriptChanges.RemoveAll(change => change.Name == pathChange.Name);
                        m_scriptChanges.Add(scriptChange);
                    }
                }
                if (orgString != retString)
                    m_env.addDebug(String.Format("Replace FILENAME, SIZE clause from `{0}` to `{1}`", orgString, retString));
            }

            // For scripts below EngineVersion_1_1, 'INSERT INTO t (a, [b]) VALUES (1, 2)' becomes
            // 'INSERT INTO t ([a], [b]) VALUES (1, 2)'. Only a line starting with upper-case
            // INSERT is touched, and only the text between its first '(' and the next ')'.
            if (m_scriptVersion < MsSqlScriptEngine.EngineVersion_1_1 && retString.TrimStart().StartsWith("INSERT"))
            {
                //Script in version 1.0 does not have brackets for column names. Bracket it here.
                int indexOfBrace = retString.IndexOf('(');
                if (indexOfBrace > 0)
                {
                    string insertString = retString.Substring(0, indexOfBrace + 1);
                    indexOfBrace = retString.IndexOf(')', insertString.Length);
                    if (indexOfBrace > 0)
                    {
                        string columnNamesSubstring = retString.Substring(insertString.Length, indexOfBrace - insertString.Length);
                        string endBrackets = retString.Substring(indexOfBrace);
                        string[] columns = columnNamesSubstring.Split(',');
                        for (int index=0; index<columns.Length; index++)
                        {
                            columns[index] = columns[index].Trim();
                            if (!columns[index].StartsWith("["))
                            {
                                columns[index] = "[" + columns[index] + "]";
                            }
                        }
                        retString = insertString + string.Join(", ", columns) + endBrackets;
                    }
                }
            }        

            // For scripts below EngineVersion_1_2, 'ALTER TABLE [t] ADD CONSTRAINT [fk] ...'
            // becomes 'ALTER TABLE [t] WITH NOCHECK ADD CONSTRAINT [fk] ...', so rows already
            // loaded are not checked against the new constraint.
            if (m_scriptVersion < MsSqlScriptEngine.EngineVersion_1_2)
            {
                Match m = m_addConstraintRegex.Match(retString);
                // An empty 'test' group means the line did not already say WITH NOCHECK before ADD
                // CONSTRAINT.
                if (m.Success && String.IsNullOrEmpty(m.Groups["test"].Value))
                    retString = m.Groups["table"].Value + " WITH NOCHECK " + m.Groups["rest"].Value;
            }

            return retString;
        }

        /// <summary>
        /// Records the FILEGROWTH value, made of digits, upper-case K M G T B, spaces and an
        /// optional '%'. It then replaces every FILEGROWTH clause with 10%, so ', FILEGROWTH =
        /// 65536KB' records '65536KB' and becomes ', FILEGROWTH = 10%'.
        /// </summary>
        private static string ParseGrowth(string retString, ScriptChange scriptChange)
        {
            const string strGrowthRegexString = @",\s*FILEGROWTH\s*=\s*(?<growth>[0-9KMGTB\ ]+\s*%?)?";
            Regex growthRegex = new Regex(strGrowthRegexString);
            Match growthMatch = growthRegex.Match(retString);
            if (growthMatch.Success)
            {
                scriptChange.Growth = growthMatch.Groups["growth"].Value;
                retString = growthRegex.Replace(retString, ", FILEGROWTH = 10%");
            }
            return retString;
        }

        /// <summary>
        /// Records the SIZE value and removes the clause with its leading comma, so the file is
        /// created without a SIZE. finallyDBChanges sets the recorded size afterwards. The required
        /// comma right before SIZE keeps ', MAXSIZE' from matching; ', SIZE = 8192KB' records
        /// '8192KB'.
        /// </summary>
        private static string ParseSize(string retString, ScriptChange scriptChange)
        {

            const string strSizeRegexString = @",\s*SIZE\s*=\s*(?<size>[0-9KMGTB\ ]+)";
            Regex sizeRegex = new Regex(strSizeRegexString);
            Match sizeMatch = sizeRegex.Match(retString);
            if (sizeMatch.Success)
            {
                scriptChange.Size = sizeMatch.Groups["size"].Value;
                retString = sizeRegex.Replace(retString, "");
            }
            return retString;
        }
        /// <summary>
        /// Records MAXSIZE, a sized value or UNLIMITED, and replaces the clause with
        /// ',MAXSIZE=UNLIMITED'; finallyDBChanges writes the recorded limit back once the data is
        /// in.
        /// </summary>
        private static string ParseMaxSize(string retString, ScriptChange scriptChange)
        {

            const string strMaxSizeRegexString = @",\s*MAXSIZE\s*=\s*(?<size>[0-9KMGTB\ ]+|UNLIMITED)";
            Regex maxsizeRegex = new Regex(strMaxSizeRegexString);
            Match maxsizeMatch = maxsizeRegex.Match(retString);
            if (maxsizeMatch.Success)
            {
                scriptChange.MaxSize = maxsizeMatch.Groups["size"].Value;
                retString = maxsizeRegex.Replace(retString, ",MAXSIZE=UNLIMITED");
            }
            return retString;
        }

        /// <summary>
        /// Commits the given transaction and clears the recorded batch texts; null does nothing. A
        /// failed commit is rolled back, a rollback failure is only logged, and the commit error
        /// goes to m_env.onError as an InformationalException rather than being rethrown here.
        /// Out-of-memory, stack-overflow and thread-abort exceptions are rethrown as they are.
        /// </summary>
        void CommitTransactionScript(SqlTransaction transaction, List <string> transactionCommands)
        {
            m_env.addDebug("CommitTransactionScript");
            if (transaction == null)
            {
                return;
            }
            try
            {
                m_env.addDebug("Commiting...");
                transaction.Commit();
                transactionCommands.Clear();
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (StackOverflowException)
            {
                throw;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rex)
                {
                    m_env.addDebug(String.Format("Rollback transaction error during restore database '{0}': {1}", m_dbName, rex));
                }
                m_env.onError(new InformationalException(String.Format("Commit transaction error during restore database '{0}': '{1}'", m_dbName, ex.Message), ex));
            }
        }

        /// <summary>
        /// Filters one batch in order: blank text is ignored, the first command matching each
        /// exclusion pattern is skipped, and an ALTER DATABASE ... SET access mode is recorded
        /// instead of run. Broker options get WITH ROLLBACK IMMEDIATE. Any exception, from the
        /// filters or the server, becomes a warning with the failing text, so callers continue.
        /// </summary>
        private void executeCommand(SqlCommand cmd)
        {
            if (IsEmpty(cmd.CommandText))
                return;

            try
            {
                // Trimming matters because the access-mode and broker patterns are anchored at the
                // start of the text.
                cmd.CommandText = cmd.CommandText.Trim();

                foreach (Regex regex in m_onceMatchedRegexpForExcludeSqlCommand.Keys)
                {
                    if (regex.IsMatch(cmd.CommandText))
                    {
                        m_env.addDebug(m_onceMatchedRegexpForExcludeSqlCommand[regex]);
                        // Removing the entry during enumeration is followed at once by return, so
                        // the enumeration is never resumed.
                        m_onceMatchedRegexpForExcludeSqlCommand.Remove(regex);
                        return;
                    }
                }


                Match m = m_alterDbSetDbUserAccessRegex.Match(cmd.CommandText);
                if (m.Success)
                {
                    if (m.Groups["accessMode"].Success)
                    {
                        m_dbUserAccessMode = m.Groups["accessMode"].Value;
                    }
                    return;
                }

                // WITH ROLLBACK IMMEDIATE rolls back other sessions' open transactions so the
                // option change need not wait; 'ALTER DATABASE [db] SET ENABLE_BROKER' becomes
                // 'ALTER DATABASE [db] SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE'. The database
                // name must contain no whitespace to match.
                if (m_alterDbSetBrokerRegex.IsMatch(cmd.CommandText))
                    cmd.CommandText = cmd.CommandText.Trim() + " WITH ROLLBACK IMMEDIATE";

                execNonQuery(cmd);
                waitDebugEvent();
            }
            catch (Exception exc)
            {
                // The finally makes sure the full exception reaches the debug log even if writing
                // the warning throws.
                try
                {
                    m_env.addWarning(String.Format("Script execution error during restore database '{0}': {1}\nFailed command:\n{2}", m_dbName, exc.Message, cmd.CommandText));
                }
                finally
                {
                    m_env.addDebug(String.Format("Last error occured in command: '{0}'. Error info:\n{1}", cmd.CommandText, exc));
                }
            }
        }

        /// <summary>
        /// to parce create db query from scriot
        /// </summary>
        /// <returns>
        /// create db query from script
        /// </returns>
        private string getCreateDbQueryFromScript()
        {
            List<String> initString = m_textReader.GetInitString();
            string createDbQueryStr = "";

            if (initString != null && initString.Count > 0)
            {
                var isCreatingDb = false;
                // Collects from the first line that starts with CREATE DATABASE, not trimmed as in
                // Init, up to but not including the next line starting with GO, joining lines with
                // '\n'.
                foreach (var s in initString)
                {
                    if (!isCreatingDb && s.StartsWith("CREATE DATABASE", StringComparison.OrdinalIgnoreCase))
                        isCreatingDb = true;

                    if (isCreatingDb)
                    {
                        if (s.Trim().StartsWith("GO"))
                            break;
                        createDbQueryStr += s + "\n";
                    }                    
                }
            }
            // The joined statement is rewritten as one string, so file specifications spread over
            // several lines still get their paths and sizes changed; an empty result makes
            // recreateDatabase fall back to a bare CREATE DATABASE.
            if (!string.IsNullOrEmpty(createDbQueryStr))
                createDbQueryStr = PrepareScriptStrng(createDbQueryStr);
            return createDbQueryStr;
        }

        /// <summary>
        /// Runs on the admin connection and lets errors propagate, which ends the restore. After
        /// the drop and create it switches the connection to the new database and calls sp_adduser,
        /// so the restoring login becomes the db_owner user that the second phase connects as.
        /// </summary>
        private void recreateDatabase(SqlConnection connection)
        {
            // Drops other sessions so DROP DATABASE does not fail on open connections; both are
            // skipped when the database does not exist yet.
            setDatabaseUserAccessMode(connection, "SINGLE_USER");

            SqlCommand cmdDrop = connection.CreateCommand();
            // The name appears twice: as a parameter for DB_ID and bracket-quoted in the DROP
            // text, since DROP DATABASE cannot take its name from a parameter.
            cmdDrop.CommandText = String.Format("IF DB_ID(@dbName) IS NOT NULL DROP DATABASE [{0}]", QuoteIdentifier(m_dbName));
            cmdDrop.Parameters.Add("@dbName", SqlDbType.NVarChar, 128).Value = m_dbName;
            execNonQuery(cmdDrop);

            string createDbQueryStr = getCreateDbQueryFromScript();
            SqlCommand cmdCreate = connection.CreateCommand();
            if (string.IsNullOrEmpty(createDbQueryStr))
            {
                cmdCreate.CommandText = String.Format("CREATE DATABASE [{0}]", QuoteIdentifier(m_dbName));
            }
            else
            {
                cmdCreate.CommandText = createDbQueryStr;
            }
            execNonQuery(cmdCreate);
            connection.ChangeDatabase(m_dbName);
            // The command object is reused, so CommandType is switched to StoredProcedure; its
            // parameter list is still empty because cmdCreate was created without any.
            cmdCreate.CommandText = "sp_adduser";
            cmdCreate.CommandType = CommandType.StoredProcedure;
            // The login name is also used as the user name inside the database.
            cmdCreate.Parameters.Add("@loginame", SqlDbType.VarChar, 128).Value = m_userLogin;
            cmdCreate.Parameters.Add("@name_in_db", SqlDbType.NVarChar, 128).Value = m_userLogin;
            cmdCreate.Parameters.Add("@grpname", SqlDbType.NVarChar, 128).Value = "db_owner";
            execNonQuery(cmdCreate);
        }

        /// <summary>
        /// Sets the mode WITH ROLLBACK IMMEDIATE, which rolls back other sessions' work instead of
        /// waiting, and does nothing when the database does not exist. A mode other than
        /// SINGLE_USER, MULTI_USER or RESTRICTED_USER, in any case, is ignored, which limits the
        /// text placed unparameterized into the command to those words.
        /// </summary>
        private void setDatabaseUserAccessMode(SqlConnection connection, string mode)
        {
            List<string> allowedModes = new List<string>();
            allowedModes.Add("SINGLE_USER");
            allowedModes.Add("MULTI_USER");
            allowedModes.Add("RESTRICTED_USER");

            if (!allowedModes.Exists(delegate (string item)
            {
                return string.Compare(item, mode, StringComparison.OrdinalIgnoreCase) == 0;
            }))
            {
                return;
            }

            SqlCommand cmdAlter = connection.CreateCommand();
            cmdAlter.CommandText = string.Format("IF DB_ID(@dbName) IS NOT NULL ALTER DATABASE [{0}] SET {1} WITH ROLLBACK IMMEDIATE", QuoteIdentifier(m_dbName), mode);
            cmdAlter.Parameters.Add("@dbName", SqlDbType.NVarChar, 128).Value = m_dbName;
            execNonQuery(cmdAlter);
        }


        /// <summary>
        /// Execute sql command for DB server, checking transaction state
        /// </summary>
        /// <param name="command">command to execute</param>
        private void execNonQuery(SqlCommand command)
        {
            // Server exceptions are not caught here: executeCommand catches them, while
            // recreateDatabase and setDatabaseUserAccessMode let them propagate.
            m_env.addDebug("Transaction " + (command.Transaction != null ? "exist" : "does not exist"), command.CommandText);
            command.ExecuteNonQuery();
        }

        private static void waitDebugEvent()
        {
        }

        /// <summary>
        /// Used to check for brocker options
        /// </summary>
        private static readonly Regex m_alterDbSetBrokerRegex = new Regex(@"^ALTER\s+DATABASE\s+\S+\s+SET\s+(?:ENABLE_BROKER|DISABLE_BROKER|NEW_BROKER|ERROR_BROKER_CONVERSATIONS|HONOR_BROKER_PRIORITY\s+(?:ON|OFF))\W*?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Used to check for user access mode options
        /// </summary>
        private static readonly Regex m_alterDbSetDbUserAccessRegex = new Regex(@"^ALTER\s+DATABASE\s+\S+\s+SET\s+(?<accessMode>SINGLE_USER|MULTI_USER|RESTRICTED_USER)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// 'table' is the shortest ALTER TABLE prefix, 'test' holds a WITH NOCHECK directly before
        /// ADD CONSTRAINT if there is one, and 'rest' runs from ADD CONSTRAINT to the end of the
        /// line.
        /// </summary>
        private static readonly Regex m_addConstraintRegex = new Regex(@"(?<table>\s*ALTER\s*TABLE\s*.*?\s*.*?)(?<test>(WITH\s*NOCHECK)?)\s*(?<rest>ADD\s*CONSTRAINT.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits the dump into a header, read by Init through the wrapped reader's ReadLine and
        /// kept in m_initialStrings, and the rest, read in 1024-character blocks. ReadLine replays
        /// the header first, then the rest, and joins physical lines so a quoted literal spanning
        /// lines comes back whole. Character-level reads are refused while the header is being
        /// replayed.
        /// </summary>
        private class InternalTextReader : TextReader
        {
            /// <summary>
            /// Tracks where Init is: before CREATE DATABASE it looks for version comments, after it
            /// for data files, after LOG ON for log files.
            /// </summary>
            private enum InitialReadingState : byte
            {
                CreateDbNotReaded = 0,
                DataFileReding = 1,
                LogFilesReading = 2
            }

            TextReader m_reader;
            string m_scriptVersion;
            string m_serverVersion;
            /// <summary>
            /// True until the header has been replayed; m_currentInitString is the next header line
            /// to return and becomes -1 once replay ends.
            /// </summary>
            bool m_readFromInitStrings = true;
            List<string> m_initialStrings = new List<string>();
            int m_currentInitString;
            const int MAX_BUFFER_SIZE = 1024;
            int m_bufSize = MAX_BUFFER_SIZE;
            char[] m_buf = null;
            /// <summary>
            /// Starting equal to m_bufSize marks the buffer as empty, so the first raw read fills
            /// it.
            /// </summary>
            int m_bufPos = MAX_BUFFER_SIZE;

            public InternalTextReader(TextReader reader)
            {
                m_reader = reader;
                m_buf = new char[MAX_BUFFER_SIZE];
            }

            /// <summary>
            /// Length of the underlying stream in bytes when the wrapped reader is a StreamReader,
            /// otherwise 0.
            /// </summary>
            public long Length
            {
                get
                {
                    StreamReader input = m_reader as StreamReader;
                    if (input != null)
                        return input.BaseStream.Length;

                    return 0;
                }
            }

            public long Position
            {
                get
                {
                    StreamReader input = m_reader as StreamReader;
                    if (input != null)
                        return input.BaseStream.Position;

                    return 0;
                }
            }

            public List<string> GetInitString()
            {
                return m_initialStrings;
            }

            /// <summary>
            /// Reads and stores lines until it has stored a line starting with GO after CREATE
            /// DATABASE, or input ends, so a script without CREATE DATABASE is read wholly into
            /// memory here. Returns one PathChange for each NAME = N'...', FILENAME = N'...' pair
            /// found on a single line, typed as data or log by the section it is in.
            /// </summary>
            public List<PathChange> Init()
            {
                List<PathChange> detectedPath = new List<PathChange> ();
                string line;
                InitialReadingState state = InitialReadingState.CreateDbNotReaded;

                line = m_reader.ReadLine();
                while (line != null)
                {
                    m_initialStrings.Add(line);

                    // Lines are trimmed before the keyword checks, so indentation does not matter.
                    if (line.Trim().StartsWith("CREATE DATABASE", StringComparison.OrdinalIgnoreCase))
                    {
                        state = InitialReadingState.DataFileReding;
                    }
                    else if (line.Trim().StartsWith("LOG ON", StringComparison.OrdinalIgnoreCase))
                    {
                        state = InitialReadingState.LogFilesReading;
                    }

                    bool isGo = false;
                    switch (state)
                    {
                        case InitialReadingState.CreateDbNotReaded:
                            // For '-- Generator version is 1.2' the comment group is ' Generator
                            // version is' and the version '1.2'; a 'Server version is' comment
                            // fills m_serverVersion the same way. Only lines before CREATE
                            // DATABASE are checked.
                            const string strVersionPattern = @"--(?<comment>[\w\s\.]+)\s+(?<version>[0-9\.]+).*";
                            Match matchVersion = new Regex(strVersionPattern).Match(line);
                            if (matchVersion.Success)
                            {
                                string comment = matchVersion.Groups["comment"].Value;
                                if (comment.IndexOf("Generator version is", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    m_scriptVersion = matchVersion.Groups["version"].Value;
                                }
                                if (comment.IndexOf("Server version is", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    m_serverVersion = matchVersion.Groups["version"].Value;
                                }
                            }
                            break;

                        case InitialReadingState.DataFileReding:
                        case InitialReadingState.LogFilesReading:
                            // The GO line is still stored and scanned for file pairs before the
                            // loop stops.
                            if (line.Trim().StartsWith("GO"))
                                isGo = true;

                            // NAME must come right before FILENAME on the same line, and each lazy
                            // group stops at the first closing quote after it.
                            const string strFilenameRegexString = @"NAME\s*=\s*N'(?<name>.*?)'\s*,\s*FILENAME\s*=\s*N'(?<filename>.*?)'";
                            var fileRegex = new Regex(strFilenameRegexString);
                            var matchList = fileRegex.Matches(line);

                            foreach (Match match in matchList)
                            {
                                PathType pathType;
                                switch (state)
                                {
                                    case InitialReadingState.DataFileReding:
                                        pathType = PathType.DataFile;
                                        break;
                                    case InitialReadingState.LogFilesReading:
                                        pathType = PathType.LogFile;
                                        break;
                                    default:
                                        throw new ApplicationException("Unexpected reader state");
                                }
                                detectedPath.Add(new PathChange(match.Groups["filename"].Value, match.Groups["name"].Value, pathType));
                            }
                            break;

                        default:
                            throw new ApplicationException("Unexpected reader state");
                    }

                    if (isGo)
                        break;

                    line = m_reader.ReadLine();
                }
                return detectedPath;
            }

            public string ScriptVersion
            {
                get
                {
                    return m_scriptVersion;
                }
            }

            public string ServerVersion
            {
                get
                {
                    return m_serverVersion;
                }
            }

            /// <summary>
            /// Closes the wrapped reader and ends header replay, releasing the stored header lines.
            /// </summary>
            public override void Close()
            {
                m_reader.Close();

                m_initialStrings.Clear();
                m_readFromInitStrings = false;
                m_currentInitString = -1;
            }

            /// <summary>
            /// While the header is replayed these reads throw NotSupportedException; afterwards
            /// they go to the base TextReader implementations, not to the wrapped reader.
            /// </summary>
            public override int Peek()
            {
                if (m_readFromInitStrings)
                    throw new NotSupportedException("Not supported");

                return base.Peek();
            }

            public override int Read()
            {
                if (m_readFromInitStrings)
                    throw new NotSupportedException("Not supported");

                return base.Read();
            }

            public override int Read(char[] buffer, int index, int count)
            {
                if (m_readFromInitStrings)
                    throw new NotSupportedException("Not supported");

                return base.Read(buffer, index, count);
            }

            public override int ReadBlock(char[] buffer, int index, int count)
            {
                if (m_readFromInitStrings)
                    throw new NotSupportedException("Not supported");

                return base.ReadBlock(buffer, index, count);
            }

            // Special case for non completed string literals.
            public override string ReadLine()
            {
                // Keeps appending raw lines while the count of single quotes read so far is odd:
                // "VALUES ('a" (one quote) followed by "b')" (two in total) comes back as one line
                // holding both with the newline between. An escaped quote '' adds two and keeps
                // the parity, and at end of input whatever was gathered is returned even with an
                // unmatched quote.
                string result = null;
                int numQuotes = 0;
                do
                {
                    string str = ReadRawLine();
                    if (str == null)
                    {
                        break;
                    }
                    else
                    {
                        result = result == null ? str : result + str;
                        numQuotes += str.Count(x => x == '\'');
                    }
                } while ((numQuotes % 2) != 0);
                return result;
            }            

            /// <summary>
            /// Returns the next line including its newline, or null at end; header lines, read
            /// without one, get a newline back.
            /// </summary>
            private string ReadRawLine()
            {
                if (m_readFromInitStrings)
                {
                    if (m_currentInitString < 0)
                        throw new ApplicationException("Unexpected reader state");

                    if (m_currentInitString < m_initialStrings.Count)
                    {
                        string result = m_initialStrings[m_currentInitString];
                        ++m_currentInitString;

                        return result + "\n";
                    }
                    else
                    {
                        m_readFromInitStrings = false;
                        m_currentInitString = -1;
                    }
                }


                string line;
                StringBuilder builder = new StringBuilder(256);

                // Scans the buffer from m_bufPos for '\n'; if one is found the line ends just
                // after it, otherwise the rest of the buffer is taken and a new block of up to
                // 1024 characters is read. The loop ends at a newline or when ReadBlock returns 0.
                do
                {
                    if (m_bufPos != m_bufSize)
                    {
                        int blockEnd = m_bufSize;
                        bool endLinePresent = false;
                        for (int i = m_bufPos; i < m_bufSize; ++i)
                        {
                            // Only '\n' ends a line, so with '\r\n' input the '\r' stays in the
                            // line; the Trim-based checks in execBackupScript still see past it.
                            if (m_buf[i] == '\n')
                            {
                                blockEnd = i + 1;
                                endLinePresent = true;
                                break;
                            }
                        }

                        builder.Append(m_buf, m_bufPos, blockEnd - m_bufPos);
                        m_bufPos = blockEnd;

                        if (endLinePresent)
                            break;
                    }

                    m_bufSize = m_reader.ReadBlock(m_buf, 0, m_buf.Length);
                    m_bufPos = 0;
                } while (m_bufSize != 0);


                if (builder.Length < 1)
                    line = null;
                else
                    line = builder.ToString();

                return line;
            }

            public override string ReadToEnd()
            {
                StringBuilder builder = new StringBuilder();
                foreach (string str in m_initialStrings)
                {
                    builder.Append(str);
                }
                builder.Append(base.ReadToEnd());
                return builder.ToString();
            }
        }


        /// <summary>
        /// Size, MAXSIZE and FILEGROWTH texts of one data file as the script gave them, keyed by
        /// logical name; a value stays null when its clause was absent, and finallyDBChanges treats
        /// null and blank alike.
        /// </summary>
        private class ScriptChange
        {
            string m_name;
            string m_size;
            string m_maxSize;
            string m_growth;

            public ScriptChange(string name)
            {
                m_name = name;
            }

            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            public string Size
            {
                get
                {
                    return m_size;
                }
                set
                {
                    m_size = value;
                }
            }

            public string MaxSize
            {
                get
                {
                    return m_maxSize;
                }
                set
                {
                    m_maxSize = value;
                }
            }

            public string Growth
            {
                get
                {
                    return m_growth;
                }
                set
                {
                    m_growth = value;
                }
            }
        }
    }
}
