using System;
using Obnevio.RepositoryAccess;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// The repository connections of the forms server: the repository it is configured with (cf_lfdb).
    /// </summary>
    public static class LFConnectionManager
    {
        public static LFDataSource LFDataSource { get; } = new LFDataSource();
    }

    /// <summary>
    /// The repository the forms server is configured with (cf_lfdb), where named users sign in.
    /// </summary>
    public class LFDataSource
    {
        /// <summary>The configured repository.</summary>
        /// <exception cref="Exception">No repository is configured.</exception>
        public RepositoryRegistration GetRepository()
        {
            cf_lfdb lfdb = cf_lfdb.GetFirstLfDb(FormsAppContext.Current);
            if (lfdb == null)
            {
                throw new Exception(FormsResource.Properties.Resources.ERR_NO_LF_SERVER_REPO_CONFIGURED);
            }
            return new RepositoryRegistration(lfdb.lf_server, lfdb.lf_repo);
        }
    }
}
