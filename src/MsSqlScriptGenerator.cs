/*
 * Generates a database dump script by handing the target file name and the stored connection to an
 * MsSqlScriptGeneratorImpl created in the constructor.
 */
using Microsoft.Data.SqlClient;
using psabackupcommon;

namespace psadumpagent
{
    public class MsSqlScriptGenerator
    {
        private SqlConnection m_connection;
        private CommonEnv m_env;
        private IMsSqlScriptGenerator m_generator;

        public MsSqlScriptGenerator (SqlConnection con, CommonEnv env)
        {
            m_env = env;
            m_connection = con;
            m_generator = new MsSqlScriptGeneratorImpl();
        }

        public void GenerateDatabaseScript (string dumpFilename)
        {
            m_generator.GenerateDatabaseScript(dumpFilename, m_connection);
        }
    }
}
