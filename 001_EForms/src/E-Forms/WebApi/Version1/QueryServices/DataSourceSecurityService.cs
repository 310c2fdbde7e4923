using System.Collections.Generic;
using System.Linq;
using QuaraZo.Api.DataContract.ProcessImport;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Which business processes may read an external database's tables and stored procedures (the links of its data
    /// sources to business processes).
    /// </summary>
    public class DataSourceSecurityService
    {
        private readonly IEntityContext appContext;

        /// <param name="identity">The user whose rights are asked about (null: the signed-in user).</param>
        public DataSourceSecurityService(IEntityContext appContext, ILfFormsRoles roles, ObnevioIdentity identity = null)
        {
            this.appContext = appContext;
            Roles = roles;
            Identity = identity;
        }

        public ILfFormsRoles Roles { get; private set; }

        public ObnevioIdentity Identity { get; private set; }

        /// <summary>
        /// Whether the user may use the external database <paramref name="databaseId"/> in the processes they design: the
        /// system administrators may use every one, the others those that list them or one of their groups (GetDataSourceAccounts).
        /// </summary>
        public bool CheckDataSourceSecurityByUser(int databaseId)
        {
            var db = appContext.GetPersistenceContext();
            if (!db.cf_external_databases.Any(d => d.database_id == databaseId))
            {
                return false;
            }
            if (Roles.IsUserInRole(appContext, FormsSystemRole.Administrators, TenantScope.All))
            {
                return true;
            }
            var user = Identity ?? LfFormsRoles.Current.GetObnevioIdentity();
            if (user == null)
            {
                return false;
            }
            var groupSids = (user.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            var groupIds = db.cf_usergroups.Where(g => groupSids.Contains(g.sid)).Select(g => g.group_id).ToList();
            return db.cf_external_database_security.Where(s => s.database_id == databaseId).ToList().Any(s =>
                s.type == (int)SecurityAccountType.Group ? groupIds.Contains(s.user_group_id) : s.user_group_id == user.UserId);
        }

        /// <summary>
        /// The registered data sources (tables and stored procedures with their databases) an imported process may be pointed
        /// at: those the user may use, and those the process being overwritten (<paramref name="bpId"/>) already reads
        /// (ProcessRights).
        /// </summary>
        public List<DataSourceSetting> GetAvailableDataSourcesForUpload(int? bpId)
        {
            var available = new List<DataSourceSetting>();
            foreach (var source in E_Forms.Handlers.BusinessProcessUtil.GetAllTablesSPsFromTargetDB())
            {
                if (CheckDataSourceSecurityByUser(source.DatabaseId))
                {
                    available.Add(source);
                }
                else if (bpId.HasValue && CheckDataSourceSecurityByProcess(bpId.Value, source.DatabaseId))
                {
                    source.ProcessRights = true;
                    available.Add(source);
                }
            }
            return available;
        }

        /// <summary>Whether the business process <paramref name="bpId"/> may read a data source of the external database <paramref name="databaseId"/>.</summary>
        public bool CheckDataSourceSecurityByProcess(int bpId, int databaseId)
        {
            var db = appContext.GetPersistenceContext();
            return db.cf_external_datasources.OfType<cf_external_dbtables>().Where(t => t.database_id == databaseId).ToList<cf_external_datasources>()
                .Concat(db.cf_external_datasources.OfType<cf_external_stored_procedures>().Where(p => p.database_id == databaseId).ToList())
                .Any(s => s.cf_business_processes.Any(bp => bp.bp_id == bpId));
        }

        /// <summary>
        /// Links every data source of the external database <paramref name="databaseId"/> to exactly the business processes
        /// <paramref name="bpIds"/>; the processes whose link was dropped or made are added (id, name) to
        /// <paramref name="removedProcesses"/> and <paramref name="addedProcesses"/>. The caller commits.
        /// </summary>
        public void UpdateDataSourceBusinessProcessLink(int[] bpIds, int databaseId, Dictionary<int, string> removedProcesses, Dictionary<int, string> addedProcesses)
        {
            var db = appContext.GetPersistenceContext();
            var wanted = bpIds ?? new int[0];
            var processes = db.cf_business_processes.Where(bp => wanted.Contains(bp.bp_id) && bp.is_deleted != 1).ToList();
            var sources = db.cf_external_datasources.OfType<cf_external_dbtables>().Where(t => t.database_id == databaseId).ToList<cf_external_datasources>()
                .Concat(db.cf_external_datasources.OfType<cf_external_stored_procedures>().Where(p => p.database_id == databaseId).ToList()).ToList();
            foreach (var source in sources)
            {
                foreach (var bp in source.cf_business_processes.Where(bp => !wanted.Contains(bp.bp_id)).ToList())
                {
                    source.cf_business_processes.Remove(bp);
                    removedProcesses[bp.bp_id] = bp.name;
                }
                foreach (var bp in processes.Where(bp => !source.cf_business_processes.Contains(bp)))
                {
                    source.cf_business_processes.Add(bp);
                    addedProcesses[bp.bp_id] = bp.name;
                }
            }
        }

        /// <summary>The external databases that the business process of the form may read (by name), for its lookup rules.</summary>
        public List<E_Forms.Classes.LookupServiceProvider.DataSource> GetAvailableDataSourcesByForm(int formId)
        {
            var bp = cf_bp_processes.GetProcessByFormId(appContext, formId)?.cf_business_processes;
            if (bp == null)
            {
                return new List<E_Forms.Classes.LookupServiceProvider.DataSource>();
            }
            return E_Forms.Classes.LookupServiceProvider.GetDataSourcesOfBusinessProcess(appContext.GetPersistenceContext(), bp.bp_id);
        }

        /// <summary>
        /// Whether the user may have the business process read the data sources (tables and stored procedures)
        /// <paramref name="datasourceIds"/>: those it already reads, and any for a system administrator.
        /// </summary>
        public bool CheckTableStoredProcedureSecurity(int bpId, List<int> datasourceIds)
        {
            var db = appContext.GetPersistenceContext();
            var linked = db.cf_external_datasources.Where(d => datasourceIds.Contains(d.datasource_id) && d.cf_business_processes.Any(b => b.bp_id == bpId))
                .Select(d => d.datasource_id).ToList();
            if (datasourceIds.All(linked.Contains))
            {
                return true;
            }
            return Roles.IsUserInRole(appContext, FormsBusinessProcessRole.SYSTEM_ADMIN, -1);
        }

        /// <summary>
        /// Links the imported business process to the data sources of its file (<paramref name="databases"/>, matched here by
        /// server, database, table and account) that the user may use, or, for a process that is overwritten (not
        /// <paramref name="isNew"/>), of the databases it already read; the ids of the databases whose data sources it was
        /// newly linked to. The caller saves.
        /// </summary>
        public List<int> AddDataSourceToNewBusinessProcess(cf_business_processes bp, QuaraZo.Api.DataContract.ExternalDatabaseList databases, bool isNew)
        {
            var databaseIds = new List<int>();
            foreach (var database in databases ?? new QuaraZo.Api.DataContract.ExternalDatabaseList())
            {
                var source = database.GetExternalDatasource(appContext) as cf_external_dbtables;
                if (source == null || source.cf_business_processes.Any(b => b == bp)
                    || !(CheckDataSourceSecurityByUser(source.database_id) || (!isNew && CheckDataSourceSecurityByProcess(bp.bp_id, source.database_id))))
                {
                    continue;
                }
                source.cf_business_processes.Add(bp);
                if (!databaseIds.Contains(source.database_id))
                {
                    databaseIds.Add(source.database_id);
                }
            }
            return databaseIds;
        }

        /// <summary>Links the data sources to the business process; the ids of those it did not read yet. The caller commits.</summary>
        public List<int> AddDataSourceBusinessProcessLink(cf_business_processes bp, List<int> datasourceIds)
        {
            var added = new List<int>();
            var db = appContext.GetPersistenceContext();
            foreach (var source in db.cf_external_datasources.Where(d => datasourceIds.Contains(d.datasource_id)).ToList())
            {
                if (!source.cf_business_processes.Any(b => b.bp_id == bp.bp_id))
                {
                    source.cf_business_processes.Add(bp);
                    added.Add(source.datasource_id);
                }
            }
            return added;
        }

        /// <summary>Refuses (ConfigurationDataSourceNotFoundError) an external database <paramref name="databaseId"/> that is not registered.</summary>
        public void CheckDataSourceExisted(int databaseId)
        {
            if (!appContext.GetPersistenceContext().cf_external_databases.Any(d => d.database_id == databaseId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ConfigurationDataSourceNotFoundError, databaseId);
            }
        }

        /// <summary>
        /// Unlinks the data sources of the external database <paramref name="databaseId"/> from the business processes of
        /// <paramref name="processData"/>; the names of the processes unlinked are added to <paramref name="removedProcessNames"/>.
        /// </summary>
        public void DeleteDataSourceBusinessProcesses(int databaseId, DataSourceProcessDataDC processData, List<string> removedProcessNames)
        {
            CheckDataSourceExisted(databaseId);
            var bpIds = (processData?.BusinessProcesses ?? new List<DataSourceProcessDC>()).Select(p => p.Id).ToList();
            var removed = new Dictionary<int, string>();
            var linked = appContext.GetPersistenceContext().cf_external_datasources.Where(d => d.cf_business_processes.Any(bp => bpIds.Contains(bp.bp_id))).ToList();
            foreach (var source in linked.Where(d => (d as cf_external_dbtables)?.database_id == databaseId || (d as cf_external_stored_procedures)?.database_id == databaseId))
            {
                foreach (var bp in source.cf_business_processes.Where(bp => bpIds.Contains(bp.bp_id)).ToList())
                {
                    source.cf_business_processes.Remove(bp);
                    removed[bp.bp_id] = bp.name;
                }
            }
            appContext.Commit();
            removedProcessNames.AddRange(removed.Values);
        }

        /// <summary>The users and groups that may use the external database <paramref name="databaseId"/>.</summary>
        public DataSourceSecurityDCList GetDataSourceAccounts(int databaseId)
        {
            CheckDataSourceExisted(databaseId);
            var list = new DataSourceSecurityDCList();
            foreach (var row in appContext.GetPersistenceContext().cf_external_database_security.Where(s => s.database_id == databaseId).ToList())
            {
                bool isGroup = row.type == (int)SecurityAccountType.Group;
                list.Add(new DataSourceSecurityDC
                {
                    Id = row.user_group_id,
                    Name = row.rdname,
                    IsGroup = isGroup,
                    Sid = isGroup ? cf_usergroups.GetGroupById(appContext, row.user_group_id)?.sid : cf_users.GetSingleUserById(appContext, row.user_group_id)?.sid
                });
            }
            return list;
        }

        /// <summary>Lets the users and groups <paramref name="accounts"/> use the external database <paramref name="databaseId"/> (those not listed yet).</summary>
        public void AddDataSourceAccounts(int databaseId, DataSourceSecurityDCList accounts)
        {
            CheckDataSourceExisted(databaseId);
            var security = appContext.GetPersistenceContext().cf_external_database_security;
            foreach (var account in accounts ?? new DataSourceSecurityDCList())
            {
                int type = (int)(account.IsGroup ? SecurityAccountType.Group : SecurityAccountType.User);
                if (!security.Any(s => s.database_id == databaseId && s.user_group_id == account.Id && s.type == type))
                {
                    security.Add(new cf_external_database_security { database_id = databaseId, user_group_id = account.Id, type = type, rdname = account.Name });
                }
            }
            appContext.Commit();
        }

        /// <summary>Takes from the users and groups <paramref name="accounts"/> the use of the external database <paramref name="databaseId"/>.</summary>
        public void DeleteDataSourceAccounts(int databaseId, DataSourceSecurityDCList accounts)
        {
            var security = appContext.GetPersistenceContext().cf_external_database_security;
            foreach (var account in accounts ?? new DataSourceSecurityDCList())
            {
                int type = (int)(account.IsGroup ? SecurityAccountType.Group : SecurityAccountType.User);
                security.RemoveRange(security.Where(s => s.database_id == databaseId && s.user_group_id == account.Id && s.type == type).ToList());
            }
            appContext.Commit();
        }
    }
}
