/*
 * Dump parameters: split size starts at -1, and MS SQL dump format follows
 * BackupConfig.DumpMsSqlToScript at construction.
 */
namespace psadumpagent
{
	public class DumpParams : CommonParameters
	{
		public string m_sessionPath;
		public bool m_donnotCompress;
		public long m_splitSize;
		public DumpMsSqlFormat m_msSqlDumpFormat = BackupConfig.DumpMsSqlToScript ? DumpMsSqlFormat.SqlScript : DumpMsSqlFormat.Native;

		public DumpParams()
			: base()
		{
			m_splitSize = -1;
		}
	}
}
