using System;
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
            var connection = new LFSO83Lib.LFConnection { UserName = formsAgent.username, Password = LFEncryptionProvider.Decrypt(formsAgent.password), Secure = lfdb.lf_ssl == 1 };
            connection.Create(new LFSO83Lib.LFDatabase(new LFSO83Lib.LFServer(lfdb.lf_server), lfdb.lf_repo));
            try
            {
                return (LFSO83Lib.ILFSecurableTrustee)connection.Database.GetTrusteeBySID(sid);
            }
            finally
            {
                connection.Terminate();
            }
        }
    }
}
