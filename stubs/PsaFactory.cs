// Stand-in for the panel itself (a host part): its factory object, the panel database and MySQL
// connections, config params and component versions. Settings come from the stand-in registry
// (HostSettings); databases are reached through MySqlConnector.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MySqlConnector;
using psabackupcommon;

namespace PsaFactory
{
    public delegate void OnQueryEvent(string sql);

    public interface IPSARecordset : IDisposable
    {
        bool next();
        bool isNull(int index);
        string getItem(int index);
        string getItemByName(string name);
        string this[int index] { get; }
        void close();
    }

    public interface IPSADatabase : IDisposable
    {
        event OnQueryEvent OnSqlExec;
        event OnQueryEvent OnQuery;
        IPSARecordset query(string sql, params object[] values);
        void execute(string sql, params object[] values);
        string escapeValue(string value);
        bool isMySqlProvider { get; }
    }

    public static class Psafactory
    {
        private static readonly Psa s_psa = new Psa();
        public static Psa psa { get { return s_psa; } }
    }

    public sealed class Psa
    {
        private readonly object m_lock = new object();
        private IPSADatabase m_db;

        /// <summary>The panel database (DB_HOST, DB_PORT, DB_USER, DB_PASSWORD, DB_NAME), opened once.</summary>
        public IPSADatabase db
        {
            get
            {
                lock (m_lock)
                {
                    if (m_db == null)
                    {
                        string host = HostSettings.Get("DB_HOST");
                        if (string.IsNullOrEmpty(host))
                            throw new InvalidOperationException("The panel database is not configured (DB_HOST)");
                        string port = HostSettings.Get("DB_PORT");
                        m_db = new MySqlPsaDatabase(host, string.IsNullOrEmpty(port) ? 3306 : int.Parse(port, CultureInfo.InvariantCulture),
                            HostSettings.Get("DB_USER"), HostSettings.Get("DB_PASSWORD"), HostSettings.Get("DB_NAME"));
                    }
                    return m_db;
                }
            }
        }

        public IPSADatabase newMySqlDatabase(string host, string login, string pwd, int port)
        {
            return new MySqlPsaDatabase(host, port, login, pwd, null);
        }

        /// <summary>This stand-in host keeps passwords in plain form.</summary>
        public string DecryptPassword(string value) { return value; }

        public string getConfig(string name) { return HostSettings.Get(name); }

        public int get_ConfigDWORD(string name)
        {
            string value = HostSettings.Get(name);
            if (value == null)
                throw new KeyNotFoundException(string.Format("Config parameter '{0}' is not set", name));
            return int.Parse(value.Trim(), CultureInfo.InvariantCulture);
        }

        public void set_ConfigDWORD(string name, int value)
        {
            HostSettings.Set(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The installed version of a component, null when it is not installed.</summary>
        public string ComponentVersionInfo(string component)
        {
            return HostSettings.Get("ComponentVersion." + component);
        }

        public bool isVps
        {
            get
            {
                string v = (HostSettings.Get("isVps") ?? "").Trim();
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    internal sealed class MySqlPsaDatabase : IPSADatabase
    {
        private readonly MySqlConnection m_conn;

        public event OnQueryEvent OnSqlExec;
        public event OnQueryEvent OnQuery;

        public MySqlPsaDatabase(string host, int port, string user, string pwd, string dbName)
        {
            var csb = new MySqlConnectionStringBuilder
            {
                Server = host, Port = (uint)port, UserID = user ?? "", Password = pwd ?? "",
                TreatTinyAsBoolean = false, ConvertZeroDateTime = true, CharacterSet = "utf8mb4",
            };
            if (!string.IsNullOrEmpty(dbName))
                csb.Database = dbName;
            m_conn = new MySqlConnection(csb.ConnectionString);
            m_conn.Open();
        }

        public bool isMySqlProvider { get { return true; } }

        public IPSARecordset query(string sql, params object[] values)
        {
            OnQuery?.Invoke(sql);
            using (MySqlCommand cmd = makeCommand(sql, values))
            using (MySqlDataReader r = cmd.ExecuteReader())
                return new Recordset(r);
        }

        public void execute(string sql, params object[] values)
        {
            OnSqlExec?.Invoke(sql);
            using (MySqlCommand cmd = makeCommand(sql, values))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Each '?' or bare ? outside a literal becomes the next bound parameter @p0, @p1...</summary>
        private MySqlCommand makeCommand(string sql, object[] values)
        {
            values = values ?? new object[0];
            var text = new StringBuilder();
            int n = 0;
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    text.Append(c);
                    if (c == '\\' && quote != '`' && i + 1 < sql.Length) text.Append(sql[++i]);
                    else if (c == quote) quote = '\0';
                }
                else if (c == '?' || (c == '\'' && i + 2 < sql.Length && sql[i + 1] == '?' && sql[i + 2] == '\''))
                {
                    if (c == '\'') i += 2;
                    text.Append("@p").Append(n++);
                }
                else
                {
                    if (c == '\'' || c == '"' || c == '`') quote = c;
                    text.Append(c);
                }
            }
            if (n != values.Length)
                throw new ArgumentException(string.Format("The SQL has {0} placeholders but {1} values were given: {2}", n, values.Length, sql));
            var cmd = new MySqlCommand(text.ToString(), m_conn);
            for (int i = 0; i < n; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        public string escapeValue(string value)
        {
            if (value == null) return null;
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\0': sb.Append("\\0"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\x1a': sb.Append("\\Z"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public void Dispose() { m_conn.Dispose(); }

        /// <summary>Rows are read at once, so the connection is free for nested queries.</summary>
        private sealed class Recordset : IPSARecordset
        {
            private readonly List<string> m_names = new List<string>();
            private readonly List<string[]> m_rows = new List<string[]>();
            private int m_pos = -1;

            public Recordset(MySqlDataReader r)
            {
                for (int i = 0; i < r.FieldCount; i++)
                    m_names.Add(r.GetName(i));
                while (r.Read())
                {
                    var row = new string[r.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = r.IsDBNull(i) ? null : toText(r.GetValue(i));
                    m_rows.Add(row);
                }
            }

            private static string toText(object v)
            {
                if (v is byte[] b) return Encoding.UTF8.GetString(b);
                if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            private string[] Row
            {
                get
                {
                    if (m_pos < 0 || m_pos >= m_rows.Count)
                        throw new InvalidOperationException("The recordset is not on a row");
                    return m_rows[m_pos];
                }
            }

            public bool next() { return ++m_pos < m_rows.Count; }
            public bool isNull(int index) { return Row[index] == null; }
            public string getItem(int index) { return Row[index]; }
            public string this[int index] { get { return getItem(index); } }

            public string getItemByName(string name)
            {
                int i = m_names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                    throw new IndexOutOfRangeException(string.Format("No column '{0}' in the recordset", name));
                return Row[i];
            }

            public void close() { m_rows.Clear(); m_pos = -1; }
            public void Dispose() { close(); }
        }
    }
}
