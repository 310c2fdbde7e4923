using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The rights the query services ask for. The low bits are the tiers a user holds on one business process (its
    /// cf_users_in_role / cf_usergroups_in_role rows of role type "b"), the high bits the tiers of the system role that
    /// the tenant mapping of the user or of one of the user's groups gives (role types "u" and "s"). A higher tier holds
    /// every right of the lower ones; a participant (role type "p") holds no system tier and on a business process
    /// only the submitter's. The first commit's callers name the same tiers in more than one way (E_Forms.Infrastructure.Security's
    /// older enum: None, Submitter, DataAdmin, Admin); both names stand for one value.
    /// </summary>
    public enum FormsBusinessProcessRole
    {
        NONE = 0x0,
        None = 0x0,
        UNKNOWN = 0x0,                      // no tier on the business process
        ROLE_SUBMITTER = 0x1,               // "submitter"
        ROLE_LIMITED_SUBMITTER = 0x1,       // "submitter": may start the process under its least visibility
        ViewSubmissions = 0x1,              // "submitter"
        View = 0x1,                         // "submitter": may view the process's definition (its attributes)
        Submitter = 0x1,                    // "submitter"
        FormsInitiator = 0x1,               // "submitter": may start the process (fill its trigger form)
        Responder = 0x1,                    // "submitter": may see the process's instances and answer its tasks
        Instantiators = 0x1,                // "submitter": may start the process's instances (and change their variables' values)
        FormSubmitter = 0x1,                // "submitter": may see their own drafts of the process's forms
        InstantiateProcess = 0x1,           // "submitter": may submit the process's start form
        SubmissionProcessor = 0x1,          // "submitter": may open the process's start form while it is not public
        MONITOR_INSTANCES_ROLE = 0x3,       // "data admin"
        ROLE_VIEWER = 0x3,                  // "data admin": may view the process's instances
        ROLE_SUBMISSION_MANAGER = 0x3,      // "data admin": may manage the process's submissions
        DataAdmin = 0x3,                    // "data admin"
        STR_FormsBPRoleDbAdministrator = 0x3, // "data admin": may build the process's custom reports
        FormsApprover = 0x3,
        CancelView = 0x3,                   // "data admin": may cancel the process's instances, retry, skip or interrupt their steps                // "data admin": may see and act on the others' submissions and tasks
        BUSINESS_PROCESS_ROLE_VIEWER = 0x3, // "data admin": may view every dashboard of the process
        BusinessProcessViewer = 0x3,        // "data admin": may view the reports of the process
        ActivityHistoryViewer = 0x3,        // "data admin": may view the instances' activity (their tasks' forms) of an unpublished process
        FormsDataAdminExceptParticipants = 0x3, // "data admin" (a participant holds no such tier)
        FormsProcessAdmin = 0x7,            // "admin"
        VIEW_PROCESS_ADMIN_ROLE = 0x7,      // "admin"
        Admin = 0x7,                        // "admin"
        FormsBusinessProcessAdmin = 0x7,    // "admin"
        FormsAdministrator = 0x7,           // "admin": may export the business process, or overwrite it by an import
        Author = 0x7,                       // "admin": may change the business process (its design, its custom error messages)
        B_DESIGNER = 0x7,                   // "admin": may design the process (its signals)
        FormDesigner = 0x7,                 // "admin": may design the process's forms (custom error messages, data sources)
        BusinessProcessTemplateAdmin = 0x7, // "admin": may open the process's forms in the (modern) designer
        Manager = 0x7,                      // "admin": may see the process's start form (its thumbnail) while it is not public
        PublishProcess = 0x7,               // "admin": may publish the process (as an import that overwrites it leaves it)
        ProcessDesigner = 0x7,              // "admin": may preview the process's forms and see their thumbnails
        Owner = 0x7,                        // "admin": may publish the process, change its access rights, variables and custom errors
        Editor = 0x7,                       // "admin": may open the process in the process modeler
        BusinessProcessWorker = 0x3,        // "data admin": may restart the steps of the process's instances (as CancelView retries and skips them)
        FILL_FORMS_NECESSARY_INFO_RO = 0x10, // any named (not participant) user
        CREATOR = 0x30,                     // "creator": may make new business processes
        FormsAdmin = 0x70,                  // "system administrator": may import and export teams
        TeamAdministrator = 0x70,           // "system administrator"
        SYSTEM_ADMIN = 0x70,                // "system administrator"
        Administrator = 0x70,               // "system administrator" (the tier FormsSystemRole.Administrator names)
        SystemAdministrator = 0x70,         // "system administrator": keeps the business process admin right after an import
        FILE_NAMER = 0x7,                   // "admin": may read the tables and stored procedures of a database the process's lookups use
        AuthorizeBusinessProcess = 0x7,     // "admin": may see and change who holds the process's roles
        BpUserRole = 0x3,                   // "data admin": may manage the others' tasks of the process (release, reassign, due date, priority)
        BpDirectApprovalRole = 0x1,         // "submitter": may answer the process's tasks from the task list (direct approval)
        CanAdministerDesignProcess = 0x7    // "admin": may see the overdue predictions of the tasks of every user
    }

    /// <summary>Which tenant's role assignments a role check reads.</summary>
    public enum TenantScope
    {
        TENANT,            // the tenant of the signed-in user; a business process must belong to it
        Department = TENANT, // the same: the signed-in user's tenant (department)
        Tenant = TENANT,     // the same: the signed-in user's tenant
        CurrentUser = TENANT, // the same: the signed-in user's tenant
        CurrentTenant = TENANT, // the same: the signed-in user's tenant
        PerOrg = TENANT,     // the same: the signed-in user's tenant (organisation)
        ParticipantTenant, // the built-in tenant (0), where the participants are
        DefaultBpId,       // the tenant the business process itself belongs to
        BusinessProcess = DefaultBpId, // the same: the business process's own tenant
        Process = DefaultBpId, // the same: the business process's own tenant
        Global = DefaultBpId, // the same: the business process's own tenant, whichever the user's is
        All,               // any tenant: a system right held in any tenant's mapping
        NoTenant = All,    // the same: whichever tenant holds the right
        SkipTenantScope = All, // the same: the tenant is not looked at
        AnySelectedGroup = TENANT, // the signed-in user's tenant, through the user or any of its groups (as TENANT reads them)
        Both = TENANT      // the signed-in user's tenant, which the business process belongs to as well
    }

    /// <summary>Role checks of the signed-in user (the ObnevioIdentity of the request, or of the thread outside a request).</summary>
    public class LfFormsRoles : ILfFormsRoles
    {
        private const int SYSTEM_TIERS = 0x70;

        public static LfFormsRoles Current { get; } = new LfFormsRoles();

        public ObnevioIdentity GetObnevioIdentity()
        {
            var principal = HttpContext.Current != null ? HttpContext.Current.User : Thread.CurrentPrincipal;
            var identity = principal == null ? null : principal.Identity as ObnevioIdentity;
            return identity != null && identity.IsAuthenticated ? identity : null;
        }

        /// <summary>True when the signed-in user is a participant account of the built-in tenant.</summary>
        public bool IsParticipant(IEntityContext appContext)
        {
            var identity = GetObnevioIdentity();
            return identity != null && identity.TenantId == 0 && appContext.UserRepository.IsParticipantUser(identity.SID);
        }

        /// <summary>
        /// Whether the signed-in user holds <paramref name="role"/>: a system right through the user's (or a group's)
        /// tenant mapping, or a business process right on <paramref name="businessProcessId"/>, which must belong to
        /// the tenant of <paramref name="scope"/>. A system administrator holds every right.
        /// </summary>
        public bool IsUserInRole(IEntityContext appContext, FormsBusinessProcessRole role, int businessProcessId = -1, TenantScope scope = TenantScope.TENANT)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return false;
            }
            var db = appContext.GetPersistenceContext();
            int tenantId = scope == TenantScope.ParticipantTenant ? 0
                : scope == TenantScope.DefaultBpId ? db.cf_business_processes.Where(b => b.bp_id == businessProcessId).Select(b => b.tenant_id).FirstOrDefault() ?? identity.TenantId
                : identity.TenantId;
            string sid = identity.SID;
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();

            var systemRoles = db.cf_tenant_user_mapping.Where(m => m.tenant_id == tenantId && m.cf_users.sid == sid && m.cf_roles != null).Select(m => m.cf_roles)
                .Concat(db.cf_tenant_group_mapping.Where(m => m.tenant_id == tenantId && m.cf_usergroups.is_activated != 0 && groupSids.Contains(m.cf_usergroups.sid) && m.cf_roles != null).Select(m => m.cf_roles))
                .ToList();
            bool participant = systemRoles.Any(r => r.role_type == "p");
            int held = participant ? 0 : systemRoles.Aggregate(0, (tiers, r) => tiers | SystemTier(r));
            if ((held & SYSTEM_TIERS) == SYSTEM_TIERS)
            {
                return true;
            }
            if (((int)role & SYSTEM_TIERS) != 0)
            {
                return (held & (int)role) == (int)role;
            }
            if (businessProcessId <= 0 || !db.cf_business_processes.Any(b => b.bp_id == businessProcessId && b.tenant_id == tenantId))
            {
                return false;
            }
            var bpRoles = db.cf_users_in_role.Where(ur => ur.bizprocess_applied == businessProcessId && ur.cf_users.sid == sid && ur.cf_roles != null).Select(ur => ur.cf_roles)
                .Concat(db.cf_usergroups_in_role.Where(gr => gr.bizprocess_applied == businessProcessId && gr.cf_usergroups.is_activated != 0 && groupSids.Contains(gr.cf_usergroups.sid) && gr.cf_roles != null).Select(gr => gr.cf_roles))
                .ToList();
            int bpHeld = bpRoles.Aggregate(0, (tiers, r) => tiers | BusinessProcessTier(r));
            if (participant && role != FormsBusinessProcessRole.ViewSubmissions)
            {
                return false;
            }
            return (bpHeld & (int)role) == (int)role;
        }

        /// <summary>
        /// <see cref="IsUserInRole(IEntityContext, FormsBusinessProcessRole, int, TenantScope)"/> on the business process that
        /// the process (version) <paramref name="processId"/> belongs to; false for a process that belongs to none.
        /// </summary>
        public bool IsUserInRoleByPid(IEntityContext appContext, FormsBusinessProcessRole role, int processId, TenantScope scope = TenantScope.TENANT)
        {
            int? bpId = appContext.GetPersistenceContext().cf_bp_processes.Where(p => p.process_id == processId).Select(p => p.bp_id).FirstOrDefault();
            return bpId != null && IsUserInRole(appContext, role, bpId.Value, scope);
        }

        /// <summary>
        /// Whether the signed-in user is within <paramref name="scope"/>: a participant scope needs a user of the built-in
        /// tenant; a business process (when given) must belong to the tenant of the scope (to any with TenantScope.All).
        /// </summary>
        public bool WithInScope(IEntityContext appContext, TenantScope scope, int businessProcessId)
        {
            var identity = GetObnevioIdentity();
            if (identity == null || (scope == TenantScope.ParticipantTenant && identity.TenantId != 0))
            {
                return false;
            }
            if (businessProcessId <= 0)
            {
                return true;
            }
            int tenantId = scope == TenantScope.ParticipantTenant ? 0 : identity.TenantId;
            return appContext.GetPersistenceContext().cf_business_processes.Any(b => b.bp_id == businessProcessId && (scope == TenantScope.DefaultBpId || scope == TenantScope.All || b.tenant_id == tenantId));
        }

        /// <summary>
        /// Whether the signed-in user holds the system <paramref name="role"/> through the user's (or a group's) tenant
        /// mapping: in the user's tenant, or with <see cref="TenantScope.All"/> in any tenant. A participant holds none.
        /// </summary>
        public bool IsUserInRole(IEntityContext appContext, FormsSystemRole role, TenantScope scope = TenantScope.TENANT)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return false;
            }
            var db = appContext.GetPersistenceContext();
            bool anyTenant = scope == TenantScope.All;
            int tenantId = scope == TenantScope.ParticipantTenant ? 0 : identity.TenantId;
            string sid = identity.SID;
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            var systemRoles = db.cf_tenant_user_mapping.Where(m => (anyTenant || m.tenant_id == tenantId) && m.cf_users.sid == sid && m.cf_roles != null).Select(m => m.cf_roles)
                .Concat(db.cf_tenant_group_mapping.Where(m => (anyTenant || m.tenant_id == tenantId) && m.cf_usergroups.is_activated != 0 && groupSids.Contains(m.cf_usergroups.sid) && m.cf_roles != null).Select(m => m.cf_roles))
                .ToList();
            if (systemRoles.Any(r => r.role_type == "p"))
            {
                return false;
            }
            int held = systemRoles.Aggregate(0, (tiers, r) => tiers | SystemTier(r));
            return (held & (int)role) == (int)role;
        }

        /// <summary>
        /// The ids of the (activated) groups of the signed-in user, the Everyone group (-1) among them; none for nobody signed in.
        /// </summary>
        public List<int> GetAllGroupIds(IEntityContext appContext)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return new List<int>();
            }
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            return appContext.GetPersistenceContext().cf_usergroups
                .Where(g => g.is_activated != 0 && (g.group_id == -1 || groupSids.Contains(g.sid))).Select(g => g.group_id).ToList();
        }

        /// <summary>The SIDs of the groups of the signed-in user (none for nobody signed in).</summary>
        public List<string> GetAllGroupSids(IEntityContext appContext)
        {
            var identity = GetObnevioIdentity();
            return identity == null ? new List<string>() : (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
        }

        /// <summary>
        /// Checks that the Answers server (the options' Answers server URL) knows the group a business process names for its
        /// questions (its group suggestions name it); throws when it does not. Without an Answers server there is none to check.
        /// </summary>
        public void ValidateAnswersGroupForProcess(IEntityContext appContext, string groupName)
        {
            var options = new Forms.Persistence.EntityFramework.Repositories.OptionRepository(appContext);
            string server = options.GetAnswersServerURL();
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(groupName))
            {
                return;
            }
            string url = (options.GetAnswersSSL() ? "https:" : "http:") + server + "/api/v1/embed/GroupSuggestion?query=" + System.Uri.EscapeDataString(groupName);
            using (var reader = new System.IO.StreamReader(System.Net.WebRequest.CreateHttp(new System.Uri(url)).GetResponse().GetResponseStream()))
            {
                if (reader.ReadToEnd().IndexOf(groupName, System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new System.ArgumentException("The Answers server knows no group " + groupName + ".", nameof(groupName));
                }
            }
        }

        /// <summary>
        /// The custom reports (view profiles, not deleted) the signed-in user may open: those whose security list names the user
        /// (type 0, by user id) or one of its groups (type 1, by group id). Null for a system administrator, who may open all.
        /// </summary>
        public List<cf_view_profile_by_bp> GetAvailableViewIdList(IEntityContext appContext)
        {
            if (IsUserInRole(appContext, FormsSystemRole.SystemAdmin))
            {
                return null;
            }
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return new List<cf_view_profile_by_bp>();
            }
            var db = appContext.GetPersistenceContext();
            int userId = identity.UserId;
            var groupIds = GetAllGroupIds(appContext);
            return db.cf_view_profile_by_bp.Where(v => !v.is_deleted && v.cf_view_security.Any(s =>
                (s.type != 1 && s.user_group_id == userId) || (s.type == 1 && groupIds.Contains(s.user_group_id)))).ToList();
        }

        /// <summary>
        /// Whether the signed-in user may view the instances of the saved snapshot (static report): a system administrator, or
        /// one its security list names (the user's SID, or one of its groups' SIDs).
        /// </summary>
        public bool HasSrInstanceViewAccess(IEntityContext appContext, int srId)
        {
            if (IsUserInRole(appContext, FormsSystemRole.SystemAdmin))
            {
                return true;
            }
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return false;
            }
            var sids = (identity.GroupSidList ?? Enumerable.Empty<string>()).Concat(new[] { identity.SID }).ToList();
            return appContext.GetPersistenceContext().cf_bp_static_reports.Any(r => r.sr_id == srId
                && r.static_report_security.Any(s => sids.Contains(s.user_group_sid)));
        }

        /// <summary>
        /// Whether the signed-in user may view the dashboard of the business process: a data administrator of it, or a viewer
        /// the dashboard's security list names (the user, or one of its groups).
        /// </summary>
        public bool HasDashboardViewAccess(IEntityContext appContext, int businessProcessId, DashboardType type)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return false;
            }
            if (IsUserInRole(appContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, businessProcessId))
            {
                return true;
            }
            var viewers = new Forms.Persistence.EntityFramework.Repositories.DashboardRepository(appContext).GetSecurityViewerListByBpid(businessProcessId, type).ToList();
            var userIds = viewers.Where(v => v.type != 1).Select(v => v.user_group_id).ToList();
            var groupIds = viewers.Where(v => v.type == 1).Select(v => v.user_group_id).ToList();
            var db = appContext.GetPersistenceContext();
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            return (userIds.Count > 0 && db.cf_users.Any(u => u.sid == identity.SID && userIds.Contains(u.user_id)))
                || (groupIds.Count > 0 && db.cf_usergroups.Any(g => groupSids.Contains(g.sid) && groupIds.Contains(g.group_id)));
        }

        /// <summary>
        /// The signed-in user's rights in the user's tenant: the system tiers (through the user's or a group's tenant mapping)
        /// and, per business process, the tiers held on it (all of them for a system administrator); none for nobody signed in.
        /// Within a request they are read once and kept for the rest of it (<see cref="SetDirty"/> drops them).
        /// </summary>
        public FormsRoleObject GetRoles(IEntityContext appContext)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return new FormsRoleObject();
            }
            var cache = RequestRoleCache(true);
            string cacheKey = identity.SID + System.Convert.ToString(identity.TenantId);
            FormsRoleObject roles;
            if (cache == null || !cache.TryGetValue(cacheKey, out roles))
            {
                roles = ReadRoles(appContext, identity);
                if (cache != null)
                {
                    cache[cacheKey] = roles;
                }
            }
            return roles;
        }

        private static FormsRoleObject ReadRoles(IEntityContext appContext, ObnevioIdentity identity)
        {
            var roles = new FormsRoleObject();
            var db = appContext.GetPersistenceContext();
            int tenantId = identity.TenantId;
            string sid = identity.SID;
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            var systemRoles = db.cf_tenant_user_mapping.Where(m => m.tenant_id == tenantId && m.cf_users.sid == sid && m.cf_roles != null).Select(m => m.cf_roles)
                .Concat(db.cf_tenant_group_mapping.Where(m => m.tenant_id == tenantId && m.cf_usergroups.is_activated != 0 && groupSids.Contains(m.cf_usergroups.sid) && m.cf_roles != null).Select(m => m.cf_roles))
                .ToList();
            bool participant = systemRoles.Any(r => r.role_type == "p");
            roles.SystemTiers = participant ? 0 : systemRoles.Aggregate(0, (tiers, r) => tiers | SystemTier(r));
            var bpIds = db.cf_business_processes.Where(b => b.tenant_id == tenantId).Select(b => b.bp_id).ToList();
            if ((roles.SystemTiers & SYSTEM_TIERS) == SYSTEM_TIERS)
            {
                bpIds.ForEach(id => roles.BusinessProcessRoles[id] = FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE);
                return roles;
            }
            var bpRoles = db.cf_users_in_role.Where(ur => ur.cf_users.sid == sid && ur.cf_roles != null).Select(ur => new { bp = (int?)ur.bizprocess_applied, role = ur.cf_roles })
                .Concat(db.cf_usergroups_in_role.Where(gr => gr.cf_usergroups.is_activated != 0 && groupSids.Contains(gr.cf_usergroups.sid) && gr.cf_roles != null).Select(gr => new { bp = gr.bizprocess_applied, role = gr.cf_roles }))
                .ToList();
            foreach (var held in bpRoles.Where(r => r.bp != null && bpIds.Contains(r.bp.Value)).GroupBy(r => r.bp.Value))
            {
                int tiers = held.Aggregate(0, (t, r) => t | BusinessProcessTier(r.role));
                if (participant)
                {
                    tiers &= (int)FormsBusinessProcessRole.ViewSubmissions;
                }
                if (tiers != 0)
                {
                    roles.BusinessProcessRoles[held.Key] = (FormsBusinessProcessRole)tiers;
                }
            }
            return roles;
        }

        /// <summary>
        /// Marks cached roles stale after a security change: drops the role object <see cref="GetRoles"/> keeps for the
        /// user <paramref name="userId"/> (its SID followed by its tenant id), or every one with null. The roles are kept
        /// for one request only (outside a request nothing is kept), so the next check reads the tables again.
        /// </summary>
        public void SetDirty(string userId = null)
        {
            var cache = RequestRoleCache(false);
            if (cache == null)
            {
                return;
            }
            if (userId == null)
            {
                cache.Clear();
            }
            else
            {
                cache.Remove(userId);
            }
        }

        /// <summary>
        /// Gives the user <paramref name="sid"/> the business process role <paramref name="roleName"/> (cf_roles of type "b", by
        /// lowered name) on <paramref name="businessProcessId"/>, unless the user holds it already; saved with the next commit.
        /// </summary>
        public void AddUserToRole(IEntityContext appContext, string sid, string roleName, int businessProcessId)
        {
            var db = appContext.GetPersistenceContext();
            var user = db.cf_users.FirstOrDefault(u => u.sid == sid);
            var role = db.cf_roles.FirstOrDefault(r => r.role_type == "b" && r.lowered_role_name == roleName);
            if (user == null || role == null
                || db.cf_users_in_role.Any(ur => ur.user_id == user.user_id && ur.role_id == role.role_id && ur.bizprocess_applied == businessProcessId))
            {
                return;
            }
            db.cf_users_in_role.Add(new cf_users_in_role { user_id = user.user_id, role_id = role.role_id, bizprocess_applied = businessProcessId, date_updated = System.DateTime.UtcNow });
            SetDirty();
        }

        /// <summary>The id of the role whose lowered name is <paramref name="roleName"/> (cf_roles), 0 where there is none.</summary>
        public int GetRoleIdByName(string roleName)
        {
            using (var db = new FormsEntities())
            {
                return db.cf_roles.Where(r => r.lowered_role_name == roleName).Select(r => r.role_id).FirstOrDefault();
            }
        }

        private const string ROLE_CACHE_ITEM = "LfFormsRoles.Roles";

        private static Dictionary<string, FormsRoleObject> RequestRoleCache(bool create)
        {
            var context = HttpContext.Current;
            if (context == null)
            {
                return null;
            }
            var cache = context.Items[ROLE_CACHE_ITEM] as Dictionary<string, FormsRoleObject>;
            if (cache == null && create)
            {
                cache = new Dictionary<string, FormsRoleObject>();
                context.Items[ROLE_CACHE_ITEM] = cache;
            }
            return cache;
        }

        /// <summary>
        /// The ids of the business processes of the tenant on which the signed-in user holds <paramref name="role"/>; null for
        /// a system administrator, who holds it on every one. Without <paramref name="includeParticipantsGroup"/> the submitter
        /// right that a participant account holds does not count.
        /// </summary>
        public List<int> BusinessProcessesThatHasRole(IEntityContext appContext, FormsBusinessProcessRole role, bool includeParticipantsGroup = true)
        {
            var roles = GetRoles(appContext);
            if ((roles.SystemTiers & SYSTEM_TIERS) == SYSTEM_TIERS)
            {
                return null;
            }
            if (!includeParticipantsGroup && IsParticipant(appContext))
            {
                return new List<int>();
            }
            return roles.BusinessProcessRoles.Where(r => ((int)r.Value & (int)role) == (int)role).Select(r => r.Key).ToList();
        }

        /// <summary>
        /// Whether the signed-in user administers at least one business process of the tenant (or is a system
        /// administrator); with <paramref name="allowCreator"/> a creator, who may make new processes, passes too.
        /// </summary>
        public bool IsProcessAdminForAnyProcess(IEntityContext appContext, bool allowCreator = false)
        {
            var identity = GetObnevioIdentity();
            if (identity == null)
            {
                return false;
            }
            if (IsUserInRole(appContext, FormsBusinessProcessRole.SYSTEM_ADMIN)
                || (allowCreator && IsUserInRole(appContext, FormsBusinessProcessRole.CREATOR)))
            {
                return true;
            }
            var db = appContext.GetPersistenceContext();
            string sid = identity.SID;
            var groupSids = (identity.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            var adminOf = db.cf_users_in_role.Where(ur => ur.cf_users.sid == sid && ur.cf_roles.role_type == "b" && ur.cf_roles.lowered_role_name == "admin").Select(ur => ur.bizprocess_applied)
                .Concat(db.cf_usergroups_in_role.Where(gr => gr.bizprocess_applied != null && groupSids.Contains(gr.cf_usergroups.sid) && gr.cf_roles.role_type == "b" && gr.cf_roles.lowered_role_name == "admin").Select(gr => gr.bizprocess_applied.Value))
                .Distinct().ToList();
            return adminOf.Any(bpId => IsUserInRole(appContext, FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE, bpId));
        }

        private static int SystemTier(cf_roles role)
        {
            if (role.role_type != "s" && role.role_type != "u")
            {
                return 0;
            }
            switch (role.lowered_role_name)
            {
                case "system administrator": return (int)FormsBusinessProcessRole.SYSTEM_ADMIN;
                case "creator": return 0x30;
                default: return (int)FormsBusinessProcessRole.FILL_FORMS_NECESSARY_INFO_RO;
            }
        }

        private static int BusinessProcessTier(cf_roles role)
        {
            if (role.role_type != "b")
            {
                return 0;
            }
            switch (role.lowered_role_name)
            {
                case "admin": return (int)FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE;
                case "data admin": return (int)FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE;
                case "submitter": return (int)FormsBusinessProcessRole.ViewSubmissions;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// The rights a user holds across the system (the system tiers of <see cref="FormsBusinessProcessRole"/>), named apart from
    /// the business process rights. A higher tier holds every right of the lower ones. Both names the callers use stand for one value.
    /// </summary>
    public enum FormsSystemRole
    {
        None = 0x0,                        // no access
        NoSystemRole = 0x0,                // no access: no system role
        BasicUser = 0x10,                  // "user": any named (not participant) user
        Creator = 0x30,                    // "creator": may create processes and forms
        ProcessCreator = 0x30,             // "creator"
        Designer = 0x30,                   // "creator": may design processes (and upload a process file to check it)
        PublishProcess = 0x30,             // "creator": may publish the processes it makes (an imported new one)
        SystemAdmin = 0x70,                // "system administrator": may create and change anything
        UltimateAdministrator = 0x70,      // "system administrator": may import a process file
        GlobalAdministrator = 0x70,        // "system administrator": may synchronize the users and manage the participants' roles
        FormsAdmins = 0x70,                // "system administrator"
        Administrator = 0x70,              // "system administrator"
        SystemAdministrator = 0x70,        // "system administrator"
        ADMINISTRATORS = 0x70,             // the system administrators: may read any registered database's tables and stored procedures
        Administrators = 0x70,             // the system administrators
        ApplicationAdmin = 0x70,           // the application's administrator (the users and groups page): a system administrator
        MONITOR_INSTANCES_ROLE = 0x70,     // monitor every instance: a system administrator's
        LandingFilterManagement = 0x70,    // manage the landing pages: a system administrator's
        ConfigurationTaskbarAdministrator = 0x70 // the configuration tabs (authorization, data sources, retention): a system administrator's
    }

    /// <summary>The rights a user holds: the system tiers and the tiers on each business process.</summary>
    public class FormsRoleObject
    {
        public int SystemTiers { get; set; }

        public Dictionary<int, FormsBusinessProcessRole> BusinessProcessRoles { get; } = new Dictionary<int, FormsBusinessProcessRole>();

        public bool DoesHasRole(FormsSystemRole role)
        {
            return (SystemTiers & (int)role) == (int)role;
        }
    }

    /// <summary>The role checks as the query services call them (a seam over <see cref="LfFormsRoles"/>).</summary>
    public class LfFormsRolesServices
    {
        public static LfFormsRolesServices Current { get; } = new LfFormsRolesServices();

        public virtual bool IsUserInRole(IEntityContext appContext, FormsBusinessProcessRole role, int businessProcessId = -1, TenantScope scope = TenantScope.TENANT)
        {
            return LfFormsRoles.Current.IsUserInRole(appContext, role, businessProcessId, scope);
        }

        public virtual List<int> BusinessProcessesThatHasRole(IEntityContext appContext, FormsBusinessProcessRole role, bool includeParticipantsGroup = true)
        {
            return LfFormsRoles.Current.BusinessProcessesThatHasRole(appContext, role, includeParticipantsGroup);
        }
    }
}
