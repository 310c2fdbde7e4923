using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure.Security
{
    public partial class LfFormsAccount
    {
        /// <summary>Whether the application has an account for the user with that SID.</summary>
        public static bool IsUserExistingInDb(string sid)
        {
            return FormsAppContext.Current.UserRepository.IsUserExistingInDb(sid);
        }

        /// <summary>
        /// The repository's user or group with that SID, asked over a connection of the Forms agent to the configured
        /// repository (cf_lfdb), closed afterwards.
        /// </summary>
        /// <exception cref="Exception">No repository or Forms agent is configured, the repository cannot be reached, or it
        /// knows no such trustee.</exception>
        public static LFSO83Lib.ILFSecurableTrustee GetTrusteeBySID(string sid)
        {
            return WithFormsAgentConnection(connection => (LFSO83Lib.ILFSecurableTrustee)connection.Database.GetTrusteeBySID(sid));
        }

        /// <summary>
        /// The accounts the configured repository trusts: its trusted domain (Windows) accounts and its own
        /// (repository) named users, each once.
        /// </summary>
        public static List<LfFormsAccount> GetAllTrustedAccounts()
        {
            // Distinct keeps the first of the accounts LfFormsAccountComparer counts equal, so a
            // domain account wins over a repository user that matches it.
            return WithFormsAgentConnection(connection => ToAccounts(connection.Database.TrustedDomainAccounts, true)
                .Concat(ToAccounts(connection.Database.Server.GetAllObnevioNamedUsers(), false))
                .Distinct(new LfFormsAccountComparer()).ToList());
        }

        /// <summary>
        /// The named users of the configured repository's server: its domain (Windows) named users and its own
        /// (repository) named users, each once.
        /// </summary>
        public static List<LfFormsAccount> GetNamedUserAccounts()
        {
            return WithFormsAgentConnection(connection => ToAccounts(connection.Database.Server.GetAllNamedUsers(), true)
                .Concat(ToAccounts(connection.Database.Server.GetAllObnevioNamedUsers(), false))
                .Distinct(new LfFormsAccountComparer()).ToList());
        }

        private static IEnumerable<LfFormsAccount> ToAccounts(System.Collections.IEnumerable trustees, bool windows)
        {
            // Every trustee becomes an account of type "user". The cast throws if an element is
            // not a trustee.
            return trustees.Cast<LFSO83Lib.ILFSecurableTrustee>().Select(t => new LfFormsAccount { Name = t.Name, Type = "user", IsWindowsAccount = windows });
        }

        /// <summary>
        /// Opens a connection as the Forms agent to the first configured repository, runs the call,
        /// and always terminates the connection, even when the call throws. The repository is
        /// checked before the agent, so with neither configured the repository error is thrown.
        /// </summary>
        private static T WithFormsAgentConnection<T>(Func<LFSO83Lib.LFConnection, T> call)
        {
            cf_lfdb lfdb = cf_lfdb.GetFirstLfDb(FormsAppContext.Current);
            if (lfdb == null)
            {
                throw new Exception(FormsResource.Properties.Resources.ERR_NO_LF_SERVER_REPO_CONFIGURED);
            }
            cf_users formsAgent = cf_users.GetFormsAgent(FormsAppContext.Current);
            if (formsAgent == null)
            {
                throw new Exception(FormsResource.Properties.Resources.ERR_FORMSAGENT_NOT_SET);
            }
            // The agent's stored password is decrypted only for this connection. The connection is
            // secure only when lf_ssl is exactly 1.
            var connection = new LFSO83Lib.LFConnection { UserName = formsAgent.username, Password = LFEncryptionProvider.Decrypt(formsAgent.password), Secure = lfdb.lf_ssl == 1 };
            connection.Create(new LFSO83Lib.LFDatabase(new LFSO83Lib.LFServer(lfdb.lf_server), lfdb.lf_repo));
            try
            {
                // Terminate runs after the call returns. Callers must therefore finish reading the
                // connection inside the call; the account lists are made into lists there for that
                // reason, since a lazy result would be read after the connection is gone.
                return call(connection);
            }
            finally
            {
                connection.Terminate();
            }
        }
    }
}
