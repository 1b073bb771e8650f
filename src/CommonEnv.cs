/*
 * Base for agent environments, providing logging, external program execution and settings access.
 * Each log helper passes to the subclass's addLog. Errors, warnings and info are also registered
 * with Logger as InformationalException, while debug and trace go only to addLog. External
 * utilities and PHP scripts run through ExecUtils: each command is logged at debug level, and a
 * nonzero exit code becomes an exception. Paths are built under RootDir, which is read from the
 * PRODUCT_ROOT_D setting. The static constructor runs AssemblyLoader.Init before any member is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using psabackupcommon.Logger;

namespace psadumpagent
{
	using System.Text;
	using PsaFactory;
	using psabackupcommon;

	public abstract class CommonEnv : IDisposable
	{
		public static readonly List<string> SupportedAspNetComponents = new List<string> { "asp_dot_net2", "asp_dot_net4" };

		/// <summary>
		/// Makes concurrent onError(Exception) calls log one at a time.
		/// </summary>
		private readonly object m_onErrorLockObject = new object();

		/// <summary>
		/// Created on the first access to db and kept for the object's lifetime.
		/// </summary>
		private PSASQLDatabase m_db = null;

		static CommonEnv()
		{
			// Initialize Assebly Loader for reading configuration via psabackupconfig
			AssemblyLoader.Init();
		}

		/// <summary>
		/// Numeric values run from ERROR = 0 through WARNING 1, INFO 2 and DEBUG 3 to TRACE 4.
		/// </summary>
		protected enum LogType
		{
			ERROR = 0x0,
			WARNING,
			INFO,
			DEBUG,
			TRACE
		}


		protected CommonEnv()
		{
		}

		// Log manipulation
		abstract protected void addLog(LogType logType, string message, string details);

		internal abstract CommonParameters CommonParameters { get; }

		//
		// Basic logging
		//
		public void addError(string message)
		{
			// The cast selects the string overload. A bare null would be ambiguous with the
			// Exception overload.
			addError(message, (string)null);
		}
		public void addError(string message, string details)
		{
			addLog(LogType.ERROR, message, details);
			// Details are appended in brackets. For example, "Copy failed" with "disk full" is
			// registered as "Copy failed [disk full]".
			if (!String.IsNullOrEmpty(details))
				Logger.RegisterError(new InformationalException(string.Format("{0} [{1}]", message, details)));
			else
				Logger.RegisterError(new InformationalException(message));
		}

		/// <summary>
		/// The log gets the exception's full ToString text. An InformationalException is registered
		/// as it is, and any other exception is wrapped with the message.
		/// </summary>
		public void addError(string message, Exception ex)
		{
			addLog(LogType.ERROR, message, ((ex != null) ? ex.ToString() : null));
			if (ex == null)
				Logger.RegisterError(new InformationalException(message));
			else
			{
				InformationalException infoException = ex as InformationalException;
				Logger.RegisterError(infoException ?? new InformationalException(message, ex));
			}
		}

		/// <summary>
		/// Logged only through addLog and never registered with Logger. A null exception is
		/// ignored.
		/// </summary>
		public void ignoreException(Exception ex)
		{
			if (ex != null)
				addLog(LogType.WARNING, "Exception ignored", ex.ToString());
		}

		public void addWarning(string message)
		{
			addWarning(message, null);
		}

		public void addWarning(string message, string details)
		{
			addLog(LogType.WARNING, message, details);
			if (String.IsNullOrEmpty(details))
				Logger.RegisterWarning(new InformationalException(message));
			else
				Logger.RegisterWarning(new InformationalException(string.Format("{0} [{1}]", message, details)));

		}

		/// <summary>
		/// Private. The public one-argument overload calls it with null details.
		/// </summary>
		void addInfo(string message, string details)
		{
			addLog(LogType.INFO, message, details);
			if (String.IsNullOrEmpty(details))
				Logger.RegisterInfo(new InformationalException(message));
			else
				Logger.RegisterInfo(new InformationalException(string.Format("{0} [{1}]", message, details)));
		}

		public void addInfo(string message)
		{
			addInfo(message, null);
		}

		/// <summary>
		/// Debug and trace entries go only to addLog.
		/// </summary>
		public void addDebug(string message, string details)
		{
			addLog(LogType.DEBUG, message, details);
		}

		public void addDebug(string message)
		{
			addDebug(message, null);
		}

		public void addTrace(string message, string details)
		{
			addLog(LogType.TRACE, message, details);
		}

		public void addTrace(string message)
		{
			addTrace(message, null);
		}

		public PSASQLDatabase db
		{
			get
			{
				if (m_db == null)
				{
					m_db = new PSASQLDatabase(this);
				}
				return m_db;
			}
		}

		/// <summary>
		/// checkError may rethrow before anything is logged. Otherwise the exception's own message
		/// is logged and registered.
		/// </summary>
		public void onError(Exception ex)
		{
			lock (m_onErrorLockObject)
			{
				checkError(ex);

				addError(ex.Message, ex);
			}
		}

		/// <summary>
		/// The fatal-type check runs on the inner exception first, so those types propagate
		/// unwrapped. Other exceptions are wrapped in an InformationalException, which addError
		/// then registers directly.
		/// </summary>
		public void onError(string message, Exception ex)
		{
			checkError(ex);
			onError(new InformationalException(message, ex));
		}

		/// <summary>
		/// These four exception types go back to the caller instead of being reported as errors.
		/// Their full text is logged at debug level first.
		/// </summary>
		private void checkError(Exception ex)
		{
			if (ex is BUFatalException || ex is TypeLoadException || ex is MemberAccessException || ex is TypeInitializationException)
			{
				addDebug("Non-catchable exception with original stack", ex.ToString());
				// We do re-throw just for make sure that stack trace is as is
				throw ex;
			}
		}

		public virtual void Dispose()
		{
		}

		public string[] execUtil(string utilName, string Arguments)
		{
			return execUtil(utilName, Arguments, null, null, false);
		}

		/// <summary>
		/// Runs the engine's php.exe with the whole command line as arguments. A nonzero exit
		/// throws UtilExecutionException with the output, and otherwise the whole output string is
		/// returned.
		/// </summary>
		public string execPhpUtil(string fullUtilityCommandLine)
		{
			if (String.IsNullOrEmpty(fullUtilityCommandLine))
				throw new ArgumentException("fullUtilityCommandLine is null or empty string");

			ExecUtils.ExecResult taskResult = execExtUtil(PanelEngineBin, fullUtilityCommandLine);
			if (taskResult.ExitCode != 0)
			{
				throw new UtilExecutionException("Error in execute ''" + fullUtilityCommandLine + "':" + Environment.NewLine + taskResult.OutputString);
			}
			return taskResult.OutputString;
		}

		public ExecUtils.ExecResult execApiCli(string utilName, IDictionary<string, string> arguments)
		{
			return execApiCli(utilName, arguments, null);
		}

		/// <summary>
		/// Runs the script with an empty environment table and UTF-8 output. A nonzero exit throws
		/// ApiCliExecutionException, which carries the full result.
		/// </summary>
		private ExecUtils.ExecResult execApiCli(string utilName, IDictionary<string, string> arguments, string inputString)
		{
			string entryPoint;
			StringBuilder argsString;
			prepeareApiCliArgs(utilName, arguments, out entryPoint, out argsString);

			ExecUtils.ExecResult taskResult = execExtUtil(
										PanelEngineBin,
										string.Format("{0} {1}", ExecUtils.escapeCmdArgument(entryPoint), argsString),
										inputString,
										new Hashtable(),
										true);

			if (taskResult.ExitCode != 0)
			{
				throw new ApiCliExecutionException(
					string.Format("Error in execute '{0}' '{1}':{2}{3}",
								  utilName, argsString,
								  Environment.NewLine, taskResult.OutputString),
					taskResult);
			}

			return taskResult;
		}

		/// <summary>
		/// utilName "domain" gives the entry point RootDir\admin\plib\cu\domain.php. Each key is
		/// appended escaped and followed by its escaped value unless the value is null, so a null
		/// value passes a bare flag.
		/// </summary>
		private static void prepeareApiCliArgs(string utilName, IDictionary<string, string> arguments, out string entryPoint, out StringBuilder args)
		{
			entryPoint = Path.Combine(PanelApiCliDir, utilName + ".php");
			args = new StringBuilder();
			foreach (string argName in arguments.Keys)
			{
				args.AppendFormat(" {0}", ExecUtils.escapeCmdArgument(argName));
				if (arguments[argName] != null)
					args.AppendFormat(" {0}", ExecUtils.escapeCmdArgument(arguments[argName]));
			}
		}

		public string execPhpUtil(string utilName, string Arguments)
		{
			if (String.IsNullOrEmpty(utilName))
				throw new ArgumentException("utilName is null or empty string");

			// ("script.php", "-a") becomes "script.php -a", and null or empty arguments leave only
			// utilName.
			Arguments = !String.IsNullOrEmpty(Arguments)
							? utilName + " " + Arguments
							: utilName;
			return execPhpUtil(Arguments);
		}

		protected string[] execUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility)
		{
			utilName = getExecUtilFullPath(utilName);

			ExecUtils.ExecResult taskResult = execExtUtil(utilName, Arguments, inputString, envs, utf8Utility);
			if (taskResult.ExitCode != 0)
			{
				throw new UtilExecutionException("Error in execute ''" + utilName + "' " + Arguments + "':" + Environment.NewLine + taskResult.OutputString);
			}
			// Split keeps empty entries, so the output "a\r\nb" becomes "a", "", "b".
			return taskResult.OutputString.Split(new char[] { '\n', '\r' });
		}

		/// <summary>
		/// Rooted paths are returned unchanged, and relative names are resolved under
		/// RootDir\admin\bin.
		/// </summary>
		private string getExecUtilFullPath(string utilName)
		{
			if (!Path.IsPathRooted(utilName))
			{
				return Path.Combine(PanelAdminBinDir, utilName);
			}
			else
			{
				return utilName;
			}
		}

		public bool isExecUtilExists(string utilName)
		{
			utilName = getExecUtilFullPath(utilName);
			return File.Exists(utilName);
		}

		public ExecUtils.ExecResult execExtUtil(string utilName, string Arguments)
		{
			return execExtUtil(utilName, Arguments, null, null, false);
		}

		protected ExecUtils.ExecResult execExtUtil(string utilName, string Arguments, string inputString, Hashtable envs, bool utf8Utility)
		{
			addDebug("Exec '" + utilName + "' '" + Arguments + "'");

			return ExecUtils.execExtUtil(utilName, Arguments, inputString, envs, utf8Utility);
		}

		public static string getConfigParam(string name)
		{
			return Psafactory.psa.getConfig(name);
		}

		public static int getConfigDWORDParam(string name)
		{
			return Psafactory.psa.get_ConfigDWORD(name);
		}

		public static void setConfigDWORDParam(string name, int value)
		{
			Psafactory.psa.set_ConfigDWORD(name, value);
		}

		/// <summary>
		/// Temp names are generated inside Config.DumpTempDir with the given prefix.
		/// </summary>
		public static string GetTempFileName(string prefix)
		{
			return FileUtils.generateTempFileName(Config.DumpTempDir, prefix);
		}

		public static string GetTempDirName(string prefix)
		{
			return FileUtils.generateTempDirName(Config.DumpTempDir, prefix);
		}

		/// <summary>
		/// Path to Zalnotor installation folder
		/// </summary>
		public static string RootDir
		{
			get
			{
				return getConfigParam("PRODUCT_ROOT_D");
			}
		}

		public static string DumpDir
		{
			get
			{
				return getConfigParam("DUMP_D");
			}
		}

		private static string PanelApiCliDir
		{
			get { return Path.Combine(RootDir, @"admin\plib\cu"); }
		}

		public static string PanelAdminBinDir
		{
			get { return Path.Combine(RootDir, @"admin\bin"); }
		}

		public static string PanelAdminBin64Dir
		{
			get { return Path.Combine(RootDir, @"admin\bin64"); }
		}

		protected static string PanelEngineBin
		{
			get { return Path.Combine(RootDir, @"admin\engine\php.exe"); }
		}

		protected static string WebSrvMngPath
		{
			get
			{
				// admin\bin64 is used only when the version is at least 12.0 and the OS is 64-bit.
				// Version 11.5 on a 64-bit OS still gets admin\bin.
				string adminBinDir = psabackupcommon.Config.getPSAVersion() >= new Version("12.0") && Environment.Is64BitOperatingSystem
											? PanelAdminBin64Dir
											: PanelAdminBinDir;
				return Path.Combine(adminBinDir, "websrvmng");
			}
		}

		protected static string AppCmdUtilPath
		{
			// %windir% is returned literally and is not expanded here.
			get { return @"%windir%\System32\inetsrv\appcmd.exe"; }
		}

		/// <summary>
		/// A read failure leaves 0, so the result is never below 60. A setting of 30 gives 60, and
		/// 120 gives 120.
		/// </summary>
		public static int getADOConnectionTimeout()
		{
			int def = 60; // Seconds
			int value = 0;

			try
			{
				value = getConfigDWORDParam("ADOConnectionTimeout");
			}
			catch { }

			return Math.Max(def, value);

		}

		/// <summary>
		/// Same rule with a floor of 36000, so a failed read or a smaller setting gives 36000.
		/// </summary>
		public static int getADOCommandTimeout()
		{
			int def = 36000; // Seconds
			int value = 0;

			try
			{
				value = getConfigDWORDParam("ADOCommandTimeout");
			}
			catch { }

			return Math.Max(def, value);

		}
	}
}
