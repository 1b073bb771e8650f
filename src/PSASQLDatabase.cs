/*
 * Wraps the database interface from Psafactory.psa. PSASQLDatabase runs queries and statements and
 * traces each one's GetTickCount duration in milliseconds to its CommonEnv. PSASQLRecordSet
 * exposes a result's current row by index or column name. The underlying connection is a static
 * field, shared by every instance and fetched on first use.
 */
using System;
using System.Runtime.InteropServices;

namespace psadumpagent
{
	using PsaFactory;

	public class PSASQLDatabase
	{
		/// <summary>
		/// The event handlers are attached only when this shared field is first filled. SQL text
		/// events are therefore traced through the environment of the instance that fetched it
		/// first.
		/// </summary>
		private static IPSADatabase m_db;
		private CommonEnv m_env;
		private CommonEnv Env
		{
			get
			{
				return m_env;
			}
		}

		private IPSADatabase db
		{
			get
			{
				if (m_db == null)
				{
					m_db = Psafactory.psa.db;
					m_db.OnSqlExec += new OnQueryEvent(onSQLExecEvent);
					m_db.OnQuery += new OnQueryEvent(onSQLQueryEvent);
				}

				return m_db;
			}
		}

		internal PSASQLDatabase(CommonEnv env)
		{
			m_env = env;
		}

		[DllImport("kernel32.dll")]
		static extern uint GetTickCount();
		
		/// <summary>
		/// The returned record set is closed only through its IDisposable.Dispose.
		/// </summary>
		public PSASQLRecordSet query(string queryStr, params object[] parameters)
		{
			// GetTickCount wraps around about every 49.7 days; the unsigned difference stays
			// exact across a wrap.
			uint dwStart = GetTickCount();

			PSASQLRecordSet result = new PSASQLRecordSet(db.query(queryStr, parameters));

			uint dwEnd = GetTickCount();
			Env.addTrace(string.Format("Last query time:{0} ms", unchecked(dwEnd - dwStart)));
			return result;
		}

		public void execute(string queryStr, params object[] parameters)
		{
			uint dwStart = GetTickCount();
			db.execute(queryStr, parameters);
			uint dwEnd = GetTickCount();
			Env.addTrace(string.Format("Last query time:{0} ms", unchecked(dwEnd - dwStart)));
		}

		public string escape(string value)
		{
			return db.escapeValue(value);
		}

		void onSQLExecEvent(string sql)
		{
			Env.addTrace("Exec SQL", sql);
		}

		void onSQLQueryEvent(string sql)
		{
			Env.addTrace("query SQL", sql);
		}
	}

	/// <summary>
	/// Dispose is implemented explicitly, so callers need a using block or a cast to IDisposable to
	/// close the set.
	/// </summary>
	public class PSASQLRecordSet : IDisposable
	{
		private IPSARecordset m_rs;

		internal PSASQLRecordSet(IPSARecordset rs)
		{
			m_rs = rs;
		}

		private void close()
		{
			m_rs.close();
		}

		public bool next()
		{
			return m_rs.next();
		}

		public bool isNull(int index)
		{
			return m_rs.isNull(index);
		}

		public string this[int Index]
		{
			get
			{
				return m_rs.getItem(Index);
			}
		}

		public string this[string name]
		{
			get
			{
				return m_rs.getItemByName(name);
			}
		}

		/// <summary>
		/// Convert.ToInt32 on a null column value returns 0, and non-numeric text throws
		/// FormatException.
		/// </summary>
		public Int32 getInt32(string name)
		{
			return Convert.ToInt32(this[name]);
		}

		/// <summary>
		/// Parsing ignores case, so "active" maps to a member named Active, and an unknown name
		/// throws.
		/// </summary>
		public T getEnum<T>(string name)
		{
			return (T)Enum.Parse(typeof(T), this[name], true);
		}

		void IDisposable.Dispose()
		{
			close();
		}
	}
}
