/*
 * Reads agent settings through psabackupcommon Config. DebugMode is read once, when the type is
 * first used, from an Int32 "Debug" value: nonzero turns it on, while any other type or any read
 * error leaves it false. DumpMsSqlToScript is read again on each access.
 */
using System;
using psabackupcommon;

namespace psadumpagent
{
	/// <summary>
	/// Config layer which uses psabackupcommon.Config
	/// </summary>
	public static class BackupConfig
	{
		public static bool DebugMode { get { return m_DebugMode; } set { m_DebugMode = value; } }
		private static bool m_DebugMode;

		static BackupConfig()
		{
			try {
				m_DebugMode = false;
				System.Object value = Config.GetValue("Debug");
				if (value is System.Int32)
				{
					m_DebugMode = ((Int32)value != 0);
				}
			}
			catch {
			}
		}

		public static bool DumpMsSqlToScript
		{
			get
			{
				string s = Config.GetValue("DumpMsSqlToScript") as string;

				if (null == s)
				{
					return true;
				}

				// Only "false", after trimming and in any case, turns it off. " FALSE " gives
				// false, while a missing value, "0" or "no" gives true.
				if (s.Trim().ToLower() == "false")
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}
	}
}
