// Stand-in for the panel's MS SQL helpers in psabackupcommon: host-name rules, server queries and
// the script generator. No SQL Server runs on these machines, so the generator is a plain
// stand-in: scripting a whole database would outgrow its callers; it writes the header that
// MsSqlScriptExecutor reads (generator and server version comments, CREATE DATABASE ... GO).
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Data.SqlClient;

namespace psabackupcommon
{
    public static class SqlUtils
    {
        /// <summary>"host:port" becomes SQL Server's "host,port"; surrounding blanks go.</summary>
        public static string PrepareMsSqlHostName(string host)
        {
            host = (host ?? string.Empty).Trim();
            int colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon)
                host = host.Substring(0, colon) + "," + host.Substring(colon + 1);
            return host;
        }

        /// <summary>The machine part of "machine\instance" or "machine,port" names this computer.</summary>
        public static bool IsLocalhostMSSQL(string host)
        {
            string machine = (host ?? string.Empty).Split('\\', ',')[0].Trim();
            foreach (string local in new[] { ".", "(local)", "localhost", "127.0.0.1", "::1", Environment.MachineName, Dns.GetHostName() })
            {
                if (string.Equals(machine, local, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string scalar(SqlConnection con, string sql, string value)
        {
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                if (value != null)
                    cmd.Parameters.AddWithValue("@value", value);
                object result = cmd.ExecuteScalar();
                return (result == null || result is DBNull) ? null : result.ToString();
            }
        }

        public static string GetMsSqlVersion(SqlConnection con)
        {
            return scalar(con, "SELECT SERVERPROPERTY('ProductVersion')", null);
        }

        public static string GetMsSqlInstanceName(SqlConnection con)
        {
            return scalar(con, "SELECT SERVERPROPERTY('InstanceName')", null);
        }

        /// <summary>Asks the server whether a file exists on its side.</summary>
        public static bool IsFileExistsInRemoteSql(SqlConnection con, string path, bool isMssql2000)
        {
            using (SqlCommand cmd = new SqlCommand("master..xp_fileexist", con))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@filename", path);
                using (SqlDataReader reader = cmd.ExecuteReader())
                    return reader.Read() && Convert.ToInt32(reader[0]) == 1;
            }
        }

        /// <summary>A path on the Windows server side: forward slashes become backslashes.</summary>
        public static string FixPathStructure(string path)
        {
            return path == null ? null : path.Replace('/', '\\');
        }
    }

    public static class PSAUtils
    {
        /// <summary>The server's default data and log folders.</summary>
        public static void GetSQLDataLocations(SqlConnection con, ref string dataPath, ref string logPath)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000))", con))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    dataPath = reader.IsDBNull(0) ? null : reader.GetString(0);
                    logPath = reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }
        }
    }

    public class MsSqlScriptEngine
    {
        public static readonly Version EngineVersion_1_1 = new Version(1, 1);
        public static readonly Version EngineVersion_1_2 = new Version(1, 2);

        public static readonly Version EngineVersion = EngineVersion_1_2;
    }

    public interface IMsSqlScriptGenerator
    {
        void GenerateDatabaseScript(string dumpFilename, SqlConnection connection);
    }

    public class MsSqlScriptGeneratorImpl : IMsSqlScriptGenerator
    {
        /// <summary>Writes, in big-endian UTF-16, the header and the CREATE DATABASE of the connection's database.</summary>
        public void GenerateDatabaseScript(string dumpFilename, SqlConnection connection)
        {
            using (StreamWriter writer = new StreamWriter(dumpFilename, false, Encoding.BigEndianUnicode))
            {
                writer.WriteLine("-- Generator version is {0}", MsSqlScriptEngine.EngineVersion);
                writer.WriteLine("-- Server version is {0}", SqlUtils.GetMsSqlVersion(connection));
                writer.WriteLine("CREATE DATABASE [{0}] ON PRIMARY", connection.Database.Replace("]", "]]"));
                string sql = "SELECT type, name, physical_name, size, max_size, growth, is_percent_growth FROM sys.database_files ORDER BY type, file_id";
                bool log = false, first = true;
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (Convert.ToInt32(reader[0]) == 1 && !log)
                        {
                            writer.WriteLine("LOG ON");
                            log = true;
                            first = true;
                        }
                        int maxSize = Convert.ToInt32(reader[4]);
                        writer.WriteLine("{0}( NAME = N'{1}', FILENAME = N'{2}' , SIZE = {3}KB , MAXSIZE = {4} , FILEGROWTH = {5})",
                            first ? " " : ",", reader.GetString(1).Replace("'", "''"), reader.GetString(2).Replace("'", "''"),
                            Convert.ToInt32(reader[3]) * 8, maxSize < 0 ? "UNLIMITED" : (maxSize * 8) + "KB",
                            Convert.ToBoolean(reader[6]) ? reader[5] + "%" : (Convert.ToInt32(reader[5]) * 8) + "KB");
                        first = false;
                    }
                }
                writer.WriteLine("GO");
            }
        }
    }
}
