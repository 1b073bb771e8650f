using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using psabackupcommon;
using psadumpschema;
using psadumpschema.Types;
using psabackupcommon.Logger;

namespace psadumpagent
{
    /// <summary>
    /// Maps database server types to their dump providers, built lazily on first lookup.
    /// </summary>
    public static class DatabaseProviders
    {
        private static void load()
        {
            Logger.Debug("Loading database providers");
            Dictionary<DatabaseType, DatabaseProvider> providers = new Dictionary<DatabaseType, DatabaseProvider>();

            providers[DatabaseType.MSSQL] = new MsSqlDatabaseProvider();
            providers[DatabaseType.MySql] = new MySqlDatabaseProvider();
            m_providers = providers;
        }

        public static DatabaseProvider getDatabaseProvider(DbServer dbserver)
        {
            if (dbserver == null)
                throw new ArgumentNullException("dbserver");

            if (dbserver.type == null)
                throw new ArgumentNullException("dbserver.type");

            // Lazy loading without locking, so concurrent first calls may each build the
            // dictionary; it is published only when filled.
            if (m_providers == null)
                load();

            if (m_providers.ContainsKey(dbserver.type.Value))
            {
                return m_providers[dbserver.type.Value];
            }

            // Any type other than MSSQL and MySql ends up here.
            throw new BUException(string.Format("Provider for database of type '{0}' is not found!", dbserver.type.Value));
        }

        private static Dictionary<DatabaseType, DatabaseProvider> m_providers;
    }
}
