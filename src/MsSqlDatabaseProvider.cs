/*
 * Backs up an MS SQL database either as a generated SQL script or as a native BACKUP DATABASE
 * file, and reports which kind it made. doDump resolves the host and rejects remote Native
 * requests. It then opens a connection, trying the SQL Server login first and Windows
 * authentication second, and picks a route from the dump format and whether the server is local. A
 * remote native backup is written to a temporary directory on the database server and copied back
 * through a network share named in the server parameters. If that share cannot be reached, the
 * script route is used instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.SqlClient;
using psabackupcommon;
using psacommon;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	public class MsSqlDatabaseProvider: DatabaseProvider
	{
		override public DatabaseType Type => DatabaseType.MSSQL;

		/// <summary>
		/// Returns SqlDump for a script dump and SqlNativeDump for a native backup. The connection
		/// is disposed on every path.
		/// </summary>
		protected override CidType doDump( DumpEnv env, Database database, DbServer dbserver,
			Dictionary<string, string> dbServerParameters, string backupFileName )
		{
			string hostName = SqlUtils.PrepareMsSqlHostName( dbserver.host );

			DumpParams p = env.Params;
			// This check runs before any connection is opened, so a remote Native request
			// never touches the database server.
			if ( p.m_msSqlDumpFormat == DumpMsSqlFormat.Native && !SqlUtils.IsLocalhostMSSQL( hostName ) )
				throw new InformationalException( "Unable to back up MS-SQL database '" + database.name
					+ "'. Zalnotor does not support backing up MS-SQL databases located on a remote server."
					+ " Only Zalnotor configuration for this database will be backed up." );

			using ( SqlConnection con = openSqlConnection( env, database, dbserver, hostName ) )
			{
				// && binds tighter than ||, so this means SqlScript, or NativeOnlyLocal on a
				// remote host.
				if ( p.m_msSqlDumpFormat == DumpMsSqlFormat.SqlScript
					|| p.m_msSqlDumpFormat == DumpMsSqlFormat.NativeOnlyLocal
						&& !SqlUtils.IsLocalhostMSSQL( hostName ) )
				{
					doScriptDump( env, con, backupFileName );
					return CidType.SqlDump;
				}

				// NativeIfPossible on a remote host needs all four share settings; if any is
				// missing, the script dump is made instead.
				if ( p.m_msSqlDumpFormat == DumpMsSqlFormat.NativeIfPossible
					&& !SqlUtils.IsLocalhostMSSQL( hostName )
					&& !isNetworkShareDefined( dbServerParameters ) )
				{
					env.addDebug( "Unable to create the native MS SQL database dump: MS SQL server backup settings are not defined. Try to create SQL-script dump." );
					doScriptDump( env, con, backupFileName );
					return CidType.SqlDump;
				}

				// A local server is reached here for Native, NativeOnlyLocal or
				// NativeIfPossible. It is backed up straight to the target file.
				if ( SqlUtils.IsLocalhostMSSQL( hostName ) )
				{
					doNativeDump( con, database.name, backupFileName );
					return CidType.SqlNativeDump;
				}

				// Reached for NativeIfPossible on a remote host with the share settings present.
				return doRemoteNativeDump( env, con, database.name, backupFileName, dbServerParameters );
			}
		}

		private void doScriptDump( DumpEnv env, SqlConnection con, string backupFileName )
		{
			try
			{
				MsSqlScriptGenerator subj = new MsSqlScriptGenerator( con, env );
				subj.GenerateDatabaseScript( backupFileName );
			}
			catch( Exception e )
			{
				StringBuilder sb = new StringBuilder( "Unable to dump MS SQL database." );
				// Two specific COM error codes get a hint about the SQL DMO installation instead
				// of the raw message; any other exception contributes its own message.
				if ( e is COMException && ( ( COMException ) e ).ErrorCode == -2147165949 /*Query timeout expired*/
					|| ( e is COMException && ( ( COMException ) e ).ErrorCode == -2147319779 ) )
					sb.Append( " Probably SQL DMO do not installed or installed too old version of SQL DMO." );
				else
					sb.Append( " " + e.Message );

				sb.Append( " Database backup will be not included to Zalnotor backup." );
				// The original exception is kept as the inner exception so the cause stays visible
				// to callers.
				throw new InformationalException( sb.ToString(), e );
			}
		}

		private void doNativeDump( SqlConnection con, string databaseName, string backupFileName )
		{
			// Both the database name and the target path are passed as parameters rather than
			// spliced into the statement text.
			SqlCommand cmd = new SqlCommand( "BACKUP DATABASE @databaseName TO DISK=@backupFileName", con );
			cmd.Parameters.AddWithValue( "@databaseName", databaseName );
			cmd.Parameters.AddWithValue( "@backupFileName", backupFileName );
			cmd.CommandTimeout = CommonEnv.getADOCommandTimeout();
			cmd.ExecuteNonQuery();
		}

		private CidType doRemoteNativeDump( DumpEnv env, SqlConnection con, string databaseName,
			string backupFileName, Dictionary<string, string> dbServerParameters )
		{
			// Declared outside the try so the using block below can dispose the share connection
			// once it is open.
			RemoteWinConnection conn = null;
			try
			{
				conn = openNetworkShareConnection( dbServerParameters );
			}
			catch( Exception e )
			{
				string networkPath = getParameterValue( "db_server_network_backup_dir", dbServerParameters );
				env.addDebug(
					string.Format
						(
							"Unable to connect to {0} to make native MS SQL database dump."
								+ " Make sure you have MS SQL server backup settings configured properly at the server settings page."
								+ " Try to create SQL-script dump.",
							networkPath ),
					e.Message
				);

				// The debug entry carries the technical detail, while this info entry is the
				// user-facing notice that a script dump replaces the native one.
				env.addInfo(
					string.Format
						(
							"Currently there is no ability to make the native MS SQL dump of database '{0}'."
								+ " The SQL-script dump will be created."
								+ " Contact your hosting provider to get the ability to make native dumps.",
							databaseName )
				);
				doScriptDump( env, con, backupFileName );
				return CidType.SqlDump;
			}

			using ( conn )
			{
				// The DBMS writes into its own temp directory, and the agent reads the same file
				// name through the share. For example, with temp dir D:\Tmp, share \\db\Tmp and
				// random name abc.xyz, the server writes D:\Tmp\abc.xyz and the agent copies
				// \\db\Tmp\abc.xyz. The copy finds the file only if the share exposes that temp
				// directory.
				string tempFilePathAtDBMS
					= Path.Combine( getParameterValue( "db_server_temp_backup_dir", dbServerParameters ), Path.GetRandomFileName() );
				string tempFilePathAtOurMachine =
					Path.Combine( getParameterValue( "db_server_network_backup_dir", dbServerParameters ),
						Path.GetFileName( tempFilePathAtDBMS ) );

				try
				{
					doNativeDump( con, databaseName, tempFilePathAtDBMS );
					// Overwrites an existing backupFileName.
					File.Copy( tempFilePathAtOurMachine, backupFileName, true );
					return CidType.SqlNativeDump;
				}
				finally
				{
					// Runs whether the backup or the copy fails, so the temporary file on the
					// server is removed either way; any error still propagates.
					FileUtils.TryDeleteFile( tempFilePathAtOurMachine );
				}
			}
		}

		/// <summary>
		/// Returns an open connection that the caller must dispose.
		/// </summary>
		private SqlConnection openSqlConnection( DumpEnv env, Database database, DbServer dbserver, string hostName )
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.ConnectTimeout = CommonEnv.getADOConnectionTimeout();
			builder.DataSource = hostName;
			builder.InitialCatalog = database.name;
			builder.PersistSecurityInfo = true;
			builder.ApplicationName = "Zalnotor backup";

			// Holds the SQL Server authentication failure so it can be rethrown if the Windows
			// authentication attempt also fails.
			Exception e1;

			try
			{
				builder.UserID = dbserver.dbAdmin.name;
				builder.Password = getRealDbServerPassword( dbserver );

				SqlConnection con = new SqlConnection( builder.ToString() );
				con.Open();

				return con;
			}
			catch( Exception e )
			{
				env.addDebug( string.Format( "Failed to connect to MSSQL using SQL Server Authentication: {0}", e.Message ) );
				e1 = e;
			}

			try
			{
				env.addDebug( "Try to use Windows Authentication" );
				// The credentials are removed so the second connection string relies on integrated
				// security alone.
				builder.Remove( "User ID" );
				builder.Remove( "Password" );
				builder.IntegratedSecurity = true;

				SqlConnection con = new SqlConnection( builder.ToString() );
				con.Open();

				return con;
			}
			catch( Exception e2 )
			{
				env.addDebug( string.Format( "Failed to connect to MSSQL using Windows Authentication: {0}", e2.Message ) );
			}

			// The exception from the first attempt is the one reported; the second failure is only
			// logged.
			throw e1;
		}

		/// <summary>
		/// Opens the share connection with the login and password from the server parameters; the
		/// stored password goes through DecryptPassword first.
		/// </summary>
		public RemoteWinConnection openNetworkShareConnection( Dictionary<string, string> dbServerParameters )
		{
			string networkPath = RemoteWinConnection.GetHostName( getParameterValue( "db_server_network_backup_dir", dbServerParameters ) );

			string login = getParameterValue( "db_server_network_backup_usr", dbServerParameters );
			string password = PsaFactory.Psafactory.psa.DecryptPassword(
				getParameterValue( "db_server_network_backup_pwd", dbServerParameters ) );

			RemoteWinConnection conn = new RemoteWinConnection();
			conn.ConnectToNetworkResource( networkPath, new RemoteWinConnection.ConnectionParameters( login, password ) );

			return conn;
		}

		/// <summary>
		/// True only when the share directory, password, user and server temp directory are all
		/// non-empty.
		/// </summary>
		public bool isNetworkShareDefined( Dictionary<string, string> dbServerParameters )
		{
			return !string.IsNullOrEmpty( getParameterValue( "db_server_network_backup_dir", dbServerParameters ) )
				   && !string.IsNullOrEmpty( getParameterValue( "db_server_network_backup_pwd", dbServerParameters ) )
				   && !string.IsNullOrEmpty( getParameterValue( "db_server_network_backup_usr", dbServerParameters ) )
				   && !string.IsNullOrEmpty( getParameterValue( "db_server_temp_backup_dir", dbServerParameters ) );
		}

		/// <summary>
		/// Returns null both when the dictionary is null and when the key is absent, so callers
		/// need no separate check for either.
		/// </summary>
		public string getParameterValue( string name, Dictionary<string, string> dbServerParameters )
		{
			if ( dbServerParameters == null )
				return null;
			if ( !dbServerParameters.ContainsKey( name ) )
				return null;

			return dbServerParameters[name];
		}
	}
}
