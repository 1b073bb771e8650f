using System;
using System.Collections.Generic;

namespace psadumpagent
{
    /// <summary>
    /// Manipulates with the PSA object structure.
    /// Instance methods of the class should be threadsafe, since they operate over a transaction
    /// and logical transaction nesting is performed by the enclosing class of the enclosing method.
    /// This enclosing method should be called within a non-closed transaction; otherwise,
    /// exceptions will be thrown.
    /// </summary>
    public abstract class PsaStructure
    {
        /// <summary>
        /// Set only in the constructor and never null after it returns.
        /// </summary>
        CommonEnv m_env;

        /// <summary>
        /// Passing a null env throws ArgumentNullException.
        /// </summary>
        protected PsaStructure(CommonEnv env)
        {
            if (env == null)
                throw new ArgumentNullException("env");
            m_env = env;
        }

        protected CommonEnv Env { get { return m_env; } }

        

        /// Note: results of queries performed by the methods below depend on the current thread's user.
        /// (This is determined by the enclosing <see cref="AdminPsaDumpagent" /> / <see cref="ClientPsaDumpagent" /> object)
        /// <summary>
        /// Returns all resellers
        /// </summary>
        public abstract string[] GetResellers();
        /// <summary>
        /// Returns those of the given resellers that are present in the PSA, and puts
        /// those of the given resellers that are not present in the PSA in the second array.
        /// </summary>
        public abstract string[] GetResellersFromId(string[] ids, out string[] missedIds);

        /// <summary>
        /// Returns  clients of the given owner (admin or reseller)
        /// </summary>
        public abstract string[] GetClients(string ownerLogin);
        /// <summary>
        /// Returns all clients that are accessible to the given account (admin or client)
        /// </summary>
        public abstract string[] GetClientsFromId(string[] ids, out string[] missedIds);

        /// <summary>
        /// Returns the login of the given account by its id.
        /// </summary>
        public abstract string GetAccountNameFromId(string accountId);

        /// <summary>
        /// Returns the id of the owner of the given account.
        /// </summary>
        public abstract string GetAccountParentId(string accountLogin);

        /// <summary>Tests if the given account is an administrator account</summary>
        public abstract bool IsAdmin(string accountLogin);
        /// <summary>Tests if the given account is a client account</summary>
        public abstract bool IsClient(string accountLogin);
        /// <summary>Tests if the given account is a reseller account</summary>
        public abstract bool IsReseller(string accountLogin);

        /// <summary>Returns subscribed or non-subscribed domains of the given owner (admin or client)</summary>
        public abstract string[] GetDomains(string ownerLogin);
        /// <summary>
        /// Returns  all domains that are accessible to the given account (admin or client)
        /// </summary>
        public abstract string[] GetDomainsFromId(string[] ids, out string[] missedIds);

        /// <summary>
        ///  Returns  the id of the given domain.
        /// </summary>
        public abstract string GetDomainId(string domainName);

        /// <summary>
        /// Returns the domain name for a single id, or null when the id is null or empty, is not
        /// found, or does not resolve to exactly one domain.
        /// </summary>
        public string GetDomainFromId(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                string[] missedDomains;
                string[] existingDomain = GetDomainsFromId(new string[]{id}, out missedDomains);
                // A result with more than one entry is treated the same as no match.
                if (existingDomain.Length == 1)
                    return existingDomain[0];
            }
            return null;
        }

        /// <summary>
        /// Returns  the ascii name of the given domain.
        /// </summary>
        public abstract string GetDomainAscName(string domainName);

        /// <summary>
        /// Returns  the id of the PSA admin user.
        /// </summary>
        public abstract string GetAdminId();

        /// <summary>
        /// Returns the guid of the admin account.
        /// </summary>
        public abstract string GetAdminGuid ();

        /// <summary>
        /// Returns  the name of the PSA admin user.
        /// </summary>
        public abstract string GetAdminName();

        ///<summary>
        /// Returns all clients directly owned by the admin.
        /// </summary>
        public abstract string[] GetAdminClients();

        ///<summary>
        /// Returns all domains directly owned by the admin.
        /// </summary>
        public abstract string[] GetAdminDomains();

        /// <summary>
        /// Unlike the owner-based queries, these take no owner and return all accounts or domains.
        /// </summary>
        public abstract string[] GetAllAccounts();
        public abstract string[] GetAllDomains();

        /// <summary>
        /// Returns the guid of a given account.
        /// </summary>
        public abstract string GetAccountGuid(string accountLogin);

        /// <summary>
        /// Returns the id of a given account.
        /// </summary>
        public abstract string GetAccountId(string accountLogin);

        /// <summary>
        /// Returns the guid of a given domain.
        /// </summary>
        public abstract string GetDomainGuid(string domainName);

        /// <summary>
        /// Returns a list of ip addresses assigned to the given account
        /// </summary>
        public abstract string[] GetAccountIps(string accountLogin);

        /// <summary>
        ///  Returns the type of ip address (dedicated, shared) assigned to the given account
        /// </summary>
        public abstract string GetAccountIpType(string accountLogin, string ipAddress);

        /// <summary>
        /// Returns a list of ip addresses assigned to the given domain
        /// </summary>
        public abstract IList<string> GetDomainIps( string domainName );

        ///<summary>
        /// Obsolete ( Zalnotor 12.5 )
        /// Returns true if the subscription can be managed by server web management utility.
        /// </summary>
        public abstract bool IsDomainManagableByWebSrvMng(string domainName);

        ///<summary>
        /// Returns the linux user id that is the owner of the subscription.
        /// </summary>
        public abstract string GetDomainOwnerId(string domainName);
        
        /// <summary>
        /// Returns a list of vhost ids assigned to the given domain 
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="ascName">If true return ascii name of the internal vhost ( e.g. vhost-ascii.domain.tld ),
        /// othervise - vhost name e.g (vhost.domain.tld)</param>
        /// <returns>List of internal vhost names</returns>
        public abstract IList<string> GetSubscriptionInternalVhosts( string domainName, bool ascName );

         /// <summary>
        /// Returns IDs of vhosts with a custom mail bounce documents enabled
        /// </summary>
        public abstract List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains);
    }
}
