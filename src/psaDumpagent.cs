using System;
using System.Collections.Generic;

using PsaFactory;
using psadumpschema;

namespace psadumpagent
{
    /// <summary>
    /// The numeric values are fixed explicitly, so keep them unchanged if the values are stored or
    /// passed between components.
    /// </summary>
    public enum DumpConfigurationMode
    {
        all = 0,
        onlyMail = 1,
        onlyHosting = 2,
        onlyDatabase = 3
    };
    
    /// <summary>
    /// The numeric values are given explicitly, so existing values keep their meaning.
    /// </summary>
    public enum DumpMailContentMode
    {
        DontSave = 0,
        Native = 1,
        Independent = 2
    };

    /// <summary>
    /// Dumps data from the PSA database to the migration format.
    /// See the documentation for details on the format
    /// </summary>
    public abstract class PsaDumpagent
    {
        /// <summary>
        /// Set only in the constructor and never null after it returns.
        /// </summary>
        DumpEnv m_dumpEnv;
        FileNameStructureCreator m_fsCreator;
        

        public abstract string getDumpVersion();
        public abstract string getDumpFormat();

        /// <summary>
        /// Dumps administrator data
        /// </summary>
        public abstract void dumpAdmin (Admin admin);

        /// <summary>
        /// Dumps one or more resellers.
        /// Individual reseller data may be replaced by an error, while dump proceeds as usual
        /// </summary>
        public abstract List<Reseller> dumpResellers(string[] resellerLogins);

        /// <summary>
        /// Dumps one or more clients.
        /// Individual client data may be replaced by an error, while dump proceeds as usual.
        /// Empty <see cref="Client.domains" />,  <see cref="Client.resellers" />
        /// elements indicate that the entire content
        /// of the PSA should be dumped; a list of items included in those elements indicates
        /// that only a part of the content should be dumped.
        /// </summary>
        public abstract List<Client> dumpClients(string[] clientLogins);

        /// <summary>
        /// Dumps one or more domains.
        /// Individual reseller data may be replaced by an error, while dump proceeds as usual.
        /// Empty <see cref="Domain.websites" />,  <see cref="Domain.users" />, <see cref="Domain.mailboxes" />,
        /// <see cref="Domain.mailAliases" />, <see cref="Domain.mailRedirects" />, <see cref="Domain.mailLists" />
        /// elements indicate that the entire domain data should be dumped; a list of items included in those 
        /// elements indicates that only a part of the domain data should be dumped.
        /// </summary>
        public abstract List<Domain> dumpDomains(string[] domainNames, IDomainOwner schemaOwner);

        /// <summary>
        /// Dumps server parameters and settings
        /// </summary>
        public abstract void dumpServerSettings(MigrationDump dump);

        /// <summary>
        /// Dumps server service information
        /// </summary>
        public abstract void dumpServerInfo(MigrationDump dump);

        /// <summary>
        /// Blocks until mail content saving has finished; call it before the dump is treated as
        /// complete.
        /// </summary>
        public abstract void WaitForMailContentSave();

        /// <summary>
        /// Marks the given domain as disabled in PSA
        /// </summary>
        public abstract void suspendDomain(string domainName);

        /// <summary>
        /// Marks all PSA domains as not disabled. Used after any suspend
        /// operation in case of error or by a user request.
        /// </summary>
        public abstract void unsuspendDomain();

        /// <summary>
        /// Both arguments are required; a null argument throws ArgumentNullException, so the
        /// properties below never return null.
        /// </summary>
        protected PsaDumpagent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            if (dumpEnv == null)
                throw new ArgumentNullException("dumpEnv");
            if (fsCreator == null)
                throw new ArgumentNullException("fsCreator");
            m_dumpEnv = dumpEnv;
            m_fsCreator = fsCreator;
        }

        /// <summary>
        /// Comes from the DumpEnv passed to the constructor, not from a separate connection.
        /// </summary>
        public PSASQLDatabase Db {
            get {
                return m_dumpEnv.db;
            }
        }

        public DumpEnv DumpEnv { get { return m_dumpEnv; } }

        public FileNameStructureCreator FsCreator { get { return m_fsCreator; } }

        public string getAgentName()
        {
            return "Zalnotor";
        }


        /// <summary>
        /// Each call returns a new builder that shares this agent's DumpEnv and FsCreator.
        /// </summary>
        public ContentBuilder CreateContentBuilder()
        {
            return new ContentBuilder(this.DumpEnv, this.FsCreator);
        }
    }
}
