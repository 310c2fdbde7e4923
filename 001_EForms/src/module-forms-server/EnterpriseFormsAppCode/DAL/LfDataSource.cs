/*
 * Lazily loads and caches, for the whole process, the first configured LF server and repository
 * record, plus its datasource id and SSL flag. LfDatasourceId and UseSSL are filled in only as a
 * side effect of reading LfRepo. Until then they keep their defaults of 0 and false, so callers
 * read LfRepo first. GetLFServer goes through LfRepo, so it may trigger that load.
 */
using System;
using System.Security.Principal;
using QuaraZo.CommonUtils;
using System.Collections.Concurrent;
using QuaraZo.EntityModels;
using FormsResource;

namespace E_Forms.Infrastructure.Security
{
    public class LfDataSource
    {
        private static LFSO83Lib.LFDatabase lfRepo;

        private static int lfDatasourceId;

        private static bool useSSL; 

        private LfDataSource()
        {
        }


        public static LFSO83Lib.LFDatabase LfRepo
        {
            get
            {
                // The lookup runs only while lfRepo is null. If GetLfRepoByServerAndDbName yields
                // null, the next read queries the database again.
                if (lfRepo == null)
                {
                    using (var ctx = new FormsEntities())
                    {
                        cf_lfdb lfServerRepoEntity = cf_lfdb.GetFirstLfDb(FormsAppContext.Current);
                        if (lfServerRepoEntity != null)
                        {
                            string lfServerName = lfServerRepoEntity.lf_server;
                            string lfRepoName = lfServerRepoEntity.lf_repo;
                            lfDatasourceId = lfServerRepoEntity.lf_datasource;
                            // Only an lf_ssl value of exactly 1 enables SSL. 0, 2 or any other
                            // value gives false.
                            useSSL = (lfServerRepoEntity.lf_ssl == 1 ? true : false);
                            lfRepo = LFHelper.GetLfRepoByServerAndDbName(lfServerName, lfRepoName);
                        }
                        else
                        {
                            // Throwing here leaves lfRepo null, so a later read retries once a
                            // record has been configured.
                            throw new Exception(FormsResource.Properties.Resources.ERR_NO_LF_SERVER_REPO_CONFIGURED);
                        }
                    }

                }
                return lfRepo;
            }
        }

        public static int LfDatasourceId
        {
            get
            {
                return lfDatasourceId;
            }
        }

        /// <summary>
        /// Can throw the no-server-configured error, because LfRepo may load on first use.
        /// </summary>
        public static LFSO83Lib.LFServer GetLFServer()
        {
            return LfRepo.Server;
        }

        public static bool UseSSL
        {
            get
            {
                return useSSL;
            }
        }
    }
	
}
