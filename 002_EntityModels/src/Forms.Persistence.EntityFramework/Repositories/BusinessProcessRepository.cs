/*
 * Reads and changes business processes, their processes, steps, milestones, forms, instances and
 * submissions through the database context the base repository takes from the application context.
 * Reads are LINQ queries that run when they are listed or counted, and several have a Memoize twin
 * that keeps its answer in the base repository's memo, keyed by method name and arguments, until
 * UpdateBpMetaData, DeleteProcess or ClearCache empties it. Writes only change tracked entities,
 * so they reach the database at the application context's commit; DeleteProcess with shouldCommit
 * is the one place here that saves at once. Account, favorite and starting-form lookups go to a
 * UserRepository or FormRepository built over the same application context, so they share its
 * database context.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Business processes (cf_business_processes) with their processes: the main (global) process, its
    /// sub-processes, their steps, milestones and forms; the instances and submissions of them; who may use them.
    /// A business process or process that is deleted keeps its row with is_deleted set.
    /// </summary>
    public class BusinessProcessRepository : BaseRepository<cf_business_processes>, IBusinessProcessRepository
    {
        /// <summary>
        /// The step types and sub-types that steps are compared with, as stored in
        /// cf_bp_steps.step_type and step_sub_type.
        /// </summary>
        private const string START_EVENT = "startEvent", MESSAGE = "message", NONE = "none", USER_TASK = "userTask";
        /// <summary>
        /// The process types stored in cf_bp_processes.type; the sub-process queries below select
        /// by them.
        /// </summary>
        private const string EVENT_SUB_PROCESS = "eventSubProcess", SUB_PROCESS = "subProcess";

        /// <summary>
        /// Only takes the application context; nothing is loaded or cached until a method runs.
        /// </summary>
        public BusinessProcessRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>
        /// The base All is every row, deleted ones too; the listing methods below start from this
        /// set so that rows with is_deleted set stay hidden.
        /// </summary>
        private IQueryable<cf_business_processes> NotDeleted { get { return All.Where(bp => bp.is_deleted == 0); } }

        /// <summary>Not deleted, published (active), not archived, with a form that starts it.</summary>
        private IQueryable<cf_business_processes> ForLanding
        {
            // A business process counts only when its main process (is_global 1) holds at least
            // one form flagged is_triggerform; a published one whose main process has no such form
            // is left out.
            get
            {
                return NotDeleted.Where(bp => bp.is_activated == 1 && bp.is_archived == 0
                    && bp.cf_bp_processes.Any(p => p.is_global == 1 && p.cf_forms.Any(f => f.is_triggerform == 1)));
            }
        }

        /// <summary>
        /// Hides deleted processes only; the business process they belong to may itself be deleted,
        /// so callers that care check that separately.
        /// </summary>
        private IQueryable<cf_bp_processes> Processes { get { return Context.cf_bp_processes.Where(p => p.is_deleted == 0); } }

        public cf_business_processes FindByFormId(int formId)
        {
            // Goes from the form to the processes that hold it and then to their business process;
            // the first one found wins, deleted ones included, and null comes back when the form
            // is unknown.
            return Context.cf_forms.Where(f => f.form_id == formId).SelectMany(f => f.cf_bp_processes).Select(p => p.cf_business_processes).FirstOrDefault();
        }

        /// <summary>
        /// The memo keeps null as well, so once a form is found missing the answer stays null until
        /// ClearMemo, even if the form is added later in the same run.
        /// </summary>
        public cf_business_processes FindByFormIdMemoize(int formId) { return Memoize(() => FindByFormId(formId), nameof(FindByFormId), formId); }

        public IEnumerable<cf_bp_processes> FindTopLevelProcessesByBusinessProcessId(int bpId)
        {
            // Top-level means no parent process; this returns the same rows as
            // GetRootProcessesByBusinessProcessId.
            return Processes.Where(p => p.bp_id == bpId && p.parent_process_id == null).ToList();
        }

        /// <summary>
        /// Ids only, so no entity is loaded or tracked.
        /// </summary>
        public List<int> GetAllNoDeleteBPIdList() { return NotDeleted.Select(bp => bp.bp_id).ToList(); }

        public List<cf_business_processes> GetAllNoDeleteBPListForLanding() { return ForLanding.ToList(); }

        public List<int> GetAllNoDeleteBPIdListForLanding() { return ForLanding.Select(bp => bp.bp_id).ToList(); }

        /// <summary>
        /// is_activated must be exactly 1; GetAllBPNoActiveList takes every other value, so the two
        /// lists split the not-deleted set between them.
        /// </summary>
        public List<cf_business_processes> GetAllBPActiveList() { return NotDeleted.Where(bp => bp.is_activated == 1).ToList(); }

        public List<cf_business_processes> GetAllBPNoActiveList() { return NotDeleted.Where(bp => bp.is_activated != 1).ToList(); }

        /// <summary>
        /// Public means is_triggerpublic is 1; the NoPublic lists below take any other value, so
        /// each landing business process falls in exactly one of the two.
        /// </summary>
        public List<cf_business_processes> GetAllPublicBPListForLanding() { return ForLanding.Where(bp => bp.is_triggerpublic == 1).ToList(); }

        public List<int> GetAllPublicBPIdListForLanding() { return ForLanding.Where(bp => bp.is_triggerpublic == 1).Select(bp => bp.bp_id).ToList(); }

        /// <summary>
        /// Deleted ones are included, ids with no row are simply missing, and the order is the
        /// database's, not that of the list.
        /// </summary>
        public List<cf_business_processes> GetBPListByListOfId(List<int> processIds) { return All.Where(bp => processIds.Contains(bp.bp_id)).ToList(); }

        /// <summary>The start events of main processes that a message (a form) starts, with their business processes.</summary>
        private IQueryable<BPWithStartEvt> StartEvents(IEnumerable<int> bpIds, bool orNormal)
        {
            // The ids are listed once, so the caller's sequence is enumerated a single time and EF
            // gets a list it can turn into an IN test.
            var ids = bpIds == null ? null : bpIds.ToList();
            var bps = ids == null ? NotDeleted : NotDeleted.Where(bp => ids.Contains(bp.bp_id)); // EF compares no list with null
            // One row per matching start event, not per business process: a business process with
            // two message start events in its main process gives two rows, and steps of other
            // processes never count.
            return from bp in bps
                   from p in bp.cf_bp_processes
                   where p.is_global == 1 && p.is_deleted == 0
                   from s in p.cf_bp_steps
                   where s.is_deleted == 0 && s.step_type == START_EVENT && (s.step_sub_type == MESSAGE || orNormal && s.step_sub_type == NONE)
                   select new BPWithStartEvt { bp = bp, startEvt = s };
        }

        /// <summary>
        /// Distinct folds the per-start-event rows back to one business process each.
        /// </summary>
        public List<cf_business_processes> GetBPListWithMsgStartEvt() { return StartEvents(null, false).Select(b => b.bp).Distinct().ToList(); }

        /// <summary>
        /// Keeps one row per start event, so a caller can see every message start event of each
        /// business process.
        /// </summary>
        public IEnumerable<BPWithStartEvt> GetBPWithMsgStartEvtByBpIds(IEnumerable<int> bpIds) { return StartEvents(bpIds, false).ToList(); }

        /// <summary>
        /// orNormal also lets plain (none) start events through, next to the message ones.
        /// </summary>
        public IEnumerable<BPWithStartEvt> GetBPWithMsgOrNormalStartEvtByBpIds(IEnumerable<int> bpIds) { return StartEvents(bpIds, true).ToList(); }

        /// <summary>True when one of the business processes is internal (not public).</summary>
        public bool ContainsAnyInternalWithinBPIdList(List<int> processIds) { return All.Any(bp => processIds.Contains(bp.bp_id) && bp.is_triggerpublic != 1); }

        /// <summary>
        /// The complement of the public landing list: every value of is_triggerpublic other than 1
        /// counts as internal.
        /// </summary>
        public List<cf_business_processes> GetAllNoPublicBPListForLanding() { return ForLanding.Where(bp => bp.is_triggerpublic != 1).ToList(); }

        public List<int> GetAllNoPublicBPIdListForLanding() { return ForLanding.Where(bp => bp.is_triggerpublic != 1).Select(bp => bp.bp_id).ToList(); }

        /// <summary>
        /// Any not-deleted business process with is_triggerpublic other than 1 makes this true.
        /// </summary>
        public bool DoesInternalExist() { return NotDeleted.Any(bp => bp.is_triggerpublic != 1); }

        /// <summary>Deletes the timers that would start the processes (those of no instance yet).</summary>
        public void DeleteStartTriggerByProcessId(List<int> processIds)
        {
            // Only timers with main_instance_id 0 go; timers tied to a running instance stay.
            // RemoveRange runs the query and marks the rows, which leave the database at the next
            // SaveChanges.
            Context.cf_timers.RemoveRange(Context.cf_timers.Where(t => processIds.Contains(t.process_id) && t.main_instance_id == 0));
        }

        /// <summary>The user's favorite business processes.</summary>
        public List<int> GetFavList(string SID) { return new UserRepository(AppContext).GetFavList(SID); }

        /// <summary>Adds the business process to the user's favorites or takes it off.</summary>
        public void UpdataFavStatus(string SID, string bpId, ActionForFavoriteStatus action)
        {
            // bpId arrives as text; anything that does not parse as an int leaves the favorites
            // unchanged.
            int id;
            if (!int.TryParse(bpId, out id))
            {
                return;
            }
            // Read through a UserRepository over the same application context, so it sees the same
            // database context.
            var favorites = GetFavList(SID);
            // Removing first keeps each id at most once: with favorites 3,5, adding 5 gives 3 then
            // 3,5 again, and removing 5 gives 3. Removing an id that is not there changes nothing.
            favorites.Remove(id);
            // SetStatus adds just like ADD; every other action leaves the id removed.
            if (action == ActionForFavoriteStatus.ADD || action == ActionForFavoriteStatus.SetStatus)
            {
                favorites.Add(id);
            }
            // Local holds profiles this context already tracks, including ones added and not yet
            // saved, so a second call before the commit reuses that profile instead of adding
            // another with the same sid.
            var profile = Context.cf_user_profile.Local.FirstOrDefault(p => p.sid == SID) ?? Context.cf_user_profile.FirstOrDefault(p => p.sid == SID);
            if (profile == null)
            {
                // A user with no profile row gets one here; it is inserted at the commit.
                profile = new cf_user_profile { sid = SID };
                Context.cf_user_profile.Add(profile);
            }
            // Stored as comma-separated ids; an empty list stores an empty string.
            profile.fav_list = string.Join(",", favorites);
        }

        /// <summary>
        /// No is_deleted test, so a deleted step is still returned; both the process and the step
        /// id must match.
        /// </summary>
        public cf_bp_steps GetStepById(int processId, int stepId) { return Context.cf_bp_steps.FirstOrDefault(s => s.process_id == processId && s.step_id == stepId); }

        /// <summary>
        /// The key holds both ids, such as GetStepById(4,9) for process 4 and step 9, so another
        /// step or process is looked up on its own.
        /// </summary>
        public cf_bp_steps GetStepByIdMemoize(int processId, int stepId) { return Memoize(() => GetStepById(processId, stepId), nameof(GetStepById), processId, stepId); }

        /// <summary>The first message start event of the process that the form starts.</summary>
        public cf_bp_steps GetFirstMessageStartEventByTriggerFormId(int processId, int formId)
        {
            // A step qualifies only when it is in the process, not deleted, a message start event
            // and mapped to the form; the lowest step_id wins, so with matches 7 and 3 step 3
            // comes back.
            return Context.cf_bp_steps.Where(s => s.process_id == processId && s.is_deleted == 0 && s.step_type == START_EVENT && s.step_sub_type == MESSAGE
                && s.cf_bp_step_form_mapping.form_id == formId).OrderBy(s => s.step_id).FirstOrDefault();
        }

        public cf_bp_steps GetFirstMessageStartEventByTriggerFormIdMemoize(int processId, int formId)
        {
            // Keyed on both process and form id, like the lookup it wraps.
            return Memoize(() => GetFirstMessageStartEventByTriggerFormId(processId, formId), nameof(GetFirstMessageStartEventByTriggerFormId), processId, formId);
        }

        public IEnumerable<cf_bp_steps> GetStepsByIds(int bpid, int[] stepIds)
        {
            // Steps of any process of the business process, deleted ones included; ids with no
            // step are missing and the order is not fixed.
            return Context.cf_bp_steps.Where(s => s.cf_bp_processes.bp_id == bpid && stepIds.Contains(s.step_id)).ToList();
        }

        /// <summary>
        /// No order is given, so with more than one settings row the one the database returns first
        /// is used.
        /// </summary>
        public cf_settings GetSettingsConfig() { return Context.cf_settings.FirstOrDefault(); }

        public cf_settings GetSettingsConfigMemoize() { return Memoize(GetSettingsConfig, nameof(GetSettingsConfig)); }

        /// <summary>
        /// The enum is compared by its number with templates_type.
        /// </summary>
        public cf_templates GetEmailTemplate(EmailTemplateType type) { return Context.cf_templates.FirstOrDefault(t => t.templates_type == (int)type); }

        /// <summary>
        /// string.Join writes the enum by its name, so each template type gets a key of its own.
        /// </summary>
        public cf_templates GetEmailTemplateMemoize(EmailTemplateType type) { return Memoize(() => GetEmailTemplate(type), nameof(GetEmailTemplate), type); }

        public cf_business_processes GetBusinessProcessByBpId(int bpId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            // Deleted business processes are found too, unless the condition excludes them.
            return _GetBusinessProcessByBpId(bpId, condition).FirstOrDefault();
        }

        public cf_business_processes GetBusinessProcessByBpIdMemoize(int bpId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            // The condition is part of the key through its text; with bpId 5 and no condition the
            // key is GetBusinessProcessByBpId(5,), since string.Join writes null as nothing, so
            // calls with and without a condition are kept apart.
            return Memoize(() => GetBusinessProcessByBpId(bpId, condition), nameof(GetBusinessProcessByBpId), bpId, condition);
        }

        /// <summary>
        /// Returns the query itself, so a caller can add more filters or includes before it runs;
        /// the condition is ANDed after the id test.
        /// </summary>
        public IQueryable<cf_business_processes> _GetBusinessProcessByBpId(int bpId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            var query = All.Where(bp => bp.bp_id == bpId);
            return condition == null ? query : query.Where(condition);
        }

        public cf_business_processes GetBusinessProcessByProcessId(int processId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            // The condition applies to the business process reached from the process, not to the
            // process.
            var query = Context.cf_bp_processes.Where(p => p.process_id == processId).Select(p => p.cf_business_processes);
            return (condition == null ? query : query.Where(condition)).FirstOrDefault();
        }

        public cf_business_processes GetBusinessProcessByProcessIdMemoize(int processId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            return Memoize(() => GetBusinessProcessByProcessId(processId, condition), nameof(GetBusinessProcessByProcessId), processId, condition);
        }

        /// <summary>The business process whose instance the submission belongs to.</summary>
        public cf_business_processes GetBusinessProcessBySubmissionId(int submissionId)
        {
            // Follows submission, main instance, process and business process; null when the
            // submission is not found.
            return Context.cf_submissions.Where(s => s.submission_id == submissionId).Select(s => s.cf_bp_main_instances.cf_bp_processes.cf_business_processes).FirstOrDefault();
        }

        /// <summary>
        /// The same lookup under a shorter name.
        /// </summary>
        public cf_business_processes GetBPBySubmissionId(int submissionId) { return GetBusinessProcessBySubmissionId(submissionId); }

        public int GetBusinessProcessIdByProcessId(int processId, Expression<Func<cf_business_processes, bool>> condition = null)
        {
            var bp = GetBusinessProcessByProcessId(processId, condition);
            // 0 stands for no business process or one the condition rejected.
            return bp == null ? 0 : bp.bp_id;
        }

        public int? GetBusinessProcessIdByFormId(int formId)
        {
            // Returns the bp_id of the first process that holds the form; null when the form is
            // unknown or in no process.
            return Context.cf_forms.Where(f => f.form_id == formId).SelectMany(f => f.cf_bp_processes).Select(p => p.bp_id).FirstOrDefault();
        }

        /// <summary>
        /// Same as FindByFormId; the Memoize twin below shares its memo entry, because both use the
        /// FindByFormId key.
        /// </summary>
        public cf_business_processes GetBusinessProcessByFormId(int formId) { return FindByFormId(formId); }

        public cf_business_processes GetBusinessProcessByFormIdMemoize(int formId) { return FindByFormIdMemoize(formId); }

        /// <summary>
        /// Distinct forms of the business process's not-deleted processes, listed at once.
        /// </summary>
        public IEnumerable<cf_forms> GetBusinessProcessFormList(int bpId) { return GetFormsByBpId(bpId).ToList(); }

        /// <summary>
        /// Every not-deleted process of the business process, sub-processes included.
        /// </summary>
        public List<cf_bp_processes> GetProcessesByBusinessProcessId(int bpId) { return Processes.Where(p => p.bp_id == bpId).ToList(); }

        /// <summary>
        /// Same rows as FindTopLevelProcessesByBusinessProcessId.
        /// </summary>
        public List<cf_bp_processes> GetRootProcessesByBusinessProcessId(int bpId) { return Processes.Where(p => p.bp_id == bpId && p.parent_process_id == null).ToList(); }

        /// <summary>
        /// Each use builds a new UserRepository, so its memo starts empty, while the database
        /// context stays the shared one.
        /// </summary>
        private UserRepository Users { get { return new UserRepository(AppContext); } }

        /// <summary>
        /// Pages in memory. The filter is a case-insensitive part of Name or RDN, with a null one
        /// read as empty. totalNum counts the matches before paging. A sort ending in _des runs
        /// descending, and each account is sorted by RDN, or by Name when RDN is empty.
        /// </summary>
        private static List<cf_v_user_group_in_role> Page(IEnumerable<cf_v_user_group_in_role> accounts, string filter, string sort, int offset, int limit, out int totalNum)
        {
            var list = accounts.Where(a => string.IsNullOrEmpty(filter)
                || (a.Name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || (a.RDN ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            totalNum = list.Count;
            bool descending = sort != null && sort.EndsWith("_des", StringComparison.OrdinalIgnoreCase);
            var ordered = descending ? list.OrderByDescending(a => string.IsNullOrEmpty(a.RDN) ? a.Name : a.RDN) : list.OrderBy(a => string.IsNullOrEmpty(a.RDN) ? a.Name : a.RDN);
            // A negative offset is read as 0; a limit of 0 or less returns everything after the
            // offset. With 25 matches, offset 20 and limit 10, five accounts come back and
            // totalNum is 25.
            var page = ordered.Skip(Math.Max(0, offset));
            return (limit > 0 ? page.Take(limit) : page).ToList();
        }

        /// <summary>The participants and LDAP accounts, as the account lists show them.</summary>
        public List<cf_v_user_group_in_role> GetLDAPAndParticipantAccounts()
        {
            int total, activated;
            // No filter, no sort, offset 0 and limit 0, so the whole list comes back in ascending
            // order.
            return GetLDAPAndParticipantAccounts(null, null, 0, 0, out total, out activated);
        }

        public List<cf_v_user_group_in_role> GetLDAPAndParticipantAccounts(string filter, string sort, int offset, int limit, out int totalNum, out int activatedNum)
        {
            var accounts = Users.GetLDAPAndParticipantAccounts();
            // activatedNum counts every account before the filter, while totalNum counts only the
            // ones the filter keeps.
            activatedNum = accounts.Count(a => a.IsActivated);
            return Page(accounts, filter, sort, offset, limit, out totalNum);
        }

        public List<cf_v_user_group_in_role> GetNamedAccounts() { return Users.GetNamedAccounts(); }

        public List<cf_v_user_group_in_role> GetNamedAccounts(string filter, string sort, int offset, int limit, out int totalNum)
        {
            return Page(Users.GetNamedAccounts(), filter, sort, offset, limit, out totalNum);
        }

        /// <summary>The users who hold a role on the business process (in its tenant).</summary>
        public List<cf_v_user_group_in_role> GetAuthorizedUsers(int bpid, int option = 0)
        {
            // A business process that is missing or has no tenant is treated as tenant 0.
            var tenantId = All.Where(bp => bp.bp_id == bpid).Select(bp => bp.tenant_id).FirstOrDefault() ?? 0;
            return Users.GetAuthorizedUsers(bpid, tenantId, option);
        }

        public List<cf_v_user_group_in_role> GetSystemAuthorizedUsers(int tenantId = 0) { return Users.GetSystemAuthorizedUsers(tenantId); }

        public List<cf_v_user_group_in_role> GetAuthorizedGroups(int bpid, int option = 0) { return Users.GetAuthorizedGroups(bpid, option); }

        public List<cf_v_user_group_in_role> GetAllNamedUsers(int tid) { return Users.GetAllNamedUsers(tid); }

        public List<cf_business_processes> GetAllBPList() { return NotDeleted.ToList(); }

        /// <summary>How many forms of the business process look up data in the given data sources.</summary>
        public int CountOfFormsUsingDataSource(int bpId, HashSet<int> tableSpIdListInDataSource)
        {
            // Listed so EF can translate the Contains into an IN test.
            var sources = tableSpIdListInDataSource.ToList();
            // A form counts once if any of its lookup tokens, or any column mapping of its fields,
            // uses a rule whose external data source is in the set; GetFormsByBpId is distinct, so
            // a form shared by two processes is not counted twice.
            return GetFormsByBpId(bpId).Count(f => f.cf_lookup_tokens.Any(t => sources.Contains(t.cf_lookup_rules.cf_external_datasources.datasource_id))
                || f.cf_fields.Any(fd => fd.cf_field_column_mapping.Any(m => sources.Contains(m.cf_lookup_rules.cf_external_datasources.datasource_id))));
        }

        /// <summary>How many (not deleted) steps of the business process sign in with the global repository profile.</summary>
        public int CountOfStepsUsingGlobalProfile(int bpId, int profileId)
        {
            // Only the step's own is_deleted is checked; steps of a deleted process of the
            // business process still count.
            return Context.cf_bp_steps.Count(s => s.global_profile_id == profileId && s.is_deleted == 0 && s.cf_bp_processes.bp_id == bpId);
        }

        /// <summary>A new business process (not published yet) of the tenant, made by the user.</summary>
        public cf_business_processes Create(string Name, string Description, cf_users CreatedBy, bool IsPublic, int tenantId = 0)
        {
            // One timestamp for all three dates, so created, updated and pm-updated start out
            // equal.
            var now = DateTime.UtcNow;
            // The creator's latest snapshot is read twice, once for creator and once for updater;
            // tenant 0 is used when none is given.
            var bp = new cf_business_processes
            {
                name = Name,
                description = Description,
                created_by = CreatedBy.username,
                creator_snapshot = GetLatestSnapshot(CreatedBy),
                updated_by = CreatedBy.username,
                updater_snapshot = GetLatestSnapshot(CreatedBy),
                date_created = now,
                date_updated = now,
                pm_date_updated = now,
                is_triggerpublic = IsPublic ? 1 : 0,
                tenant_id = tenantId
            };
            // Only added to the context; it gets its id and reaches the database at the commit.
            Set.Add(bp);
            return bp;
        }

        /// <summary>The hint, or the hint numbered as "hint (2)", that no business process of the tenant has.</summary>
        public string GetNextValidName(string HintName, int tenantId)
        {
            // Reads only names that start with the hint, then compares them ignoring case. With
            // Report and Report (2) taken the loop goes on to Report (3); with Report and Report
            // (3) taken it stops at Report (2).
            var names = new HashSet<string>(NotDeleted.Where(bp => bp.tenant_id == tenantId && bp.name.StartsWith(HintName)).Select(bp => bp.name).ToList(), StringComparer.OrdinalIgnoreCase);
            var name = HintName;
            for (int i = 2; names.Contains(name); i++)
            {
                name = string.Format("{0} ({1})", HintName, i);
            }
            return name;
        }

        /// <summary>True when no other business process of the same tenant has the name.</summary>
        public bool isValidNewName(int ID, string NewName)
        {
            // The tenant of the business process being renamed; the query leaves that business
            // process out, so keeping its current name is allowed.
            var tenantId = All.Where(bp => bp.bp_id == ID).Select(bp => bp.tenant_id).FirstOrDefault();
            return !NotDeleted.Any(bp => bp.bp_id != ID && bp.tenant_id == tenantId && bp.name == NewName);
        }

        public DateTime? LastupdatedBPByProcess(int processId)
        {
            // null when no process has the id.
            return Context.cf_bp_processes.Where(p => p.process_id == processId).Select(p => p.cf_business_processes.date_updated).FirstOrDefault();
        }

        /// <summary>
        /// Memoized values keep the date they first read; UpdateBpMetaData clears the memo so that
        /// a later call reads the new date.
        /// </summary>
        public DateTime? LastupdatedBPByProcessMemoize(int processId) { return Memoize(() => LastupdatedBPByProcess(processId), nameof(LastupdatedBPByProcess), processId); }

        public DateTime? LastupdatedBP(int bpid) { return All.Where(bp => bp.bp_id == bpid).Select(bp => bp.date_updated).FirstOrDefault(); }

        public DateTime? LastupdatedBPMemoize(int bpid) { return Memoize(() => LastupdatedBP(bpid), nameof(LastupdatedBP), bpid); }

        /// <summary>Records that the user changed the business process now, and what changed.</summary>
        public cf_business_processes UpdateBpMetaData(int? bpId, int user_id, cf_business_processes.UpdateOption opt = cf_business_processes.UpdateOption.None)
        {
            // A null id or an unknown business process returns null and nothing changes.
            var bp = bpId == null ? null : Find(bpId.Value);
            if (bp == null)
            {
                return null;
            }
            // An unknown user still updates the date, but updated_by and the updater snapshot stay
            // as they were.
            var user = Context.cf_users.Find(user_id);
            bp.date_updated = DateTime.UtcNow;
            if (user != null)
            {
                bp.updated_by = user.username;
                bp.updater_snapshot = GetLatestSnapshot(user);
            }
            // Stored as a short; the None default records that no particular option applies.
            bp.update_option = (short)opt;
            // Memoized answers, such as the last-updated dates, would be stale after this change,
            // so all of them are dropped.
            ClearMemo();
            return bp;
        }

        /// <summary>
        /// How long the instances of the business process that went through the step stayed in each milestone:
        /// for each milestone, the instances counted and the average minutes one spent in its steps (weekends left
        /// out when asked; a step not finished yet counts until now). Only instances started and ended within the
        /// ranges (given in the user's time zone, <paramref name="timezoneOffset"/> minutes from UTC) count, in
        /// progress or ended as <paramref name="isInprogress"/> says (1 in progress, 0 ended, 2 either). A query
        /// that fails is tried again up to <paramref name="retryCount"/> times.
        /// </summary>
        public IEnumerable<v_total_cycle_by_milestone> GetStepStageCycleTimes(int bpid, int step_id, DateTime? startDateFrom, DateTime? startDateTo, DateTime? endDateFrom, DateTime? endDateTo, int timezoneOffset, bool excludeWeekends, bool backgroundQuery, int retryCount = 0, int isInprogress = 2, DateTime? currentUtcTime = null)
        {
            // A caller can pass a fixed time, so unfinished steps are measured up to that time
            // rather than the real clock.
            var now = currentUtcTime ?? DateTime.UtcNow;
            // The ranges come in the user's time and are moved to UTC by taking off the offset:
            // with offset 120, 10:00 local becomes 08:00 UTC.
            Func<DateTime?, DateTime?> utc = d => d.HasValue ? d.Value.AddMinutes(-timezoneOffset) : (DateTime?)null;
            DateTime? startFrom = utc(startDateFrom), startTo = utc(startDateTo), endFrom = utc(endDateFrom), endTo = utc(endDateTo);
            // An instance counts when any of its worker instances has history at the step. A given
            // end range needs an end date, so instances still running drop out of it. isInprogress
            // 1 wants no end date, 0 wants one, and 2 takes both.
            var instances = Context.cf_bp_main_instances.Where(i => i.cf_bp_processes.bp_id == bpid
                    && i.cf_bp_worker_instances.Any(w => w.cf_bp_worker_instance_history.Any(h => h.step_id == step_id))
                    && (startFrom == null || i.start_date >= startFrom) && (startTo == null || i.start_date <= startTo)
                    && (endFrom == null || i.end_date >= endFrom) && (endTo == null || i.end_date <= endTo)
                    && (isInprogress == 2 || (isInprogress == 1 ? i.end_date == null : i.end_date != null)))
                .Select(i => i.bp_instance_id);
            // All milestone history of the chosen instances counts, not only rows at the step. The
            // instance query is not listed, so it runs inside this one as a subquery. Rows with no
            // start date or with a step outside any milestone are left out.
            var query = Context.cf_bp_worker_instance_history
                .Where(h => instances.Contains(h.cf_bp_worker_instances.bp_instance_id) && h.cf_bp_steps.cf_bp_milestones != null && h.start_date != null)
                .Select(h => new
                {
                    instance = h.cf_bp_worker_instances.bp_instance_id,
                    milestone = h.cf_bp_steps.cf_bp_milestones.milestone_id,
                    name = h.cf_bp_steps.cf_bp_milestones.name,
                    start = h.start_date.Value,
                    finish = h.finish_date
                });
            // retryCount 0 gives one attempt; retryCount 2 gives up to three.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The query runs at ToList inside the try, so only its execution is retried;
                    // grouping and sums run in memory.
                    return query.ToList()
                        .GroupBy(h => new { h.milestone, h.name })
                        .Select(g =>
                        {
                            // Each group has at least one row, so the count is at least 1 and the
                            // division below never sees 0.
                            int count = g.Select(h => h.instance).Distinct().Count();
                            // Minutes are summed over every history row of the milestone and
                            // divided by the distinct instances: instance A with 30 and 10 minutes
                            // and B with 20 give 60 / 2 = 30.
                            double minutes = g.Sum(h => excludeWeekends
                                ? DateTimeHelper.DateDiffExcludingWeekends(h.start, h.finish ?? now)
                                : ((h.finish ?? now) - h.start).TotalMinutes);
                            return new v_total_cycle_by_milestone { id = g.Key.milestone, milestone = g.Key.milestone, milestone_name = g.Key.name, main_instance_count = count, total_cycle_time = minutes / count };
                        })
                        .ToList();
                }
                catch (System.Data.Entity.Core.EntityCommandExecutionException)
                {
                    // Once the retries are used up, the original exception goes to the caller
                    // unchanged.
                    if (attempt >= retryCount)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>The user tasks (not deleted or inactive) of the business process's processes.</summary>
        public List<BPStepDef> GetValidStepsByBPInstanceID(int bpid)
        {
            // Only step_id and name are read from the database; steps of deleted processes of the
            // business process are not excluded.
            return Context.cf_bp_steps.Where(s => s.cf_bp_processes.bp_id == bpid && s.is_deleted == 0 && s.is_inactive == 0 && s.step_type == USER_TASK)
                .Select(s => new { s.step_id, s.name }).ToList().Select(s => new BPStepDef { id = s.step_id, name = s.name }).ToList();
        }

        /// <summary>The forms of the business process's processes.</summary>
        public List<BPFormDef> GetValidFormsByBPInstanceID(int bpid)
        {
            // Only form_id and name are read; GetFormsByBpId already keeps out deleted processes
            // and duplicate forms.
            return GetFormsByBpId(bpid).Select(f => new { f.form_id, f.name }).ToList()
                .Select(f => new BPFormDef { id = f.form_id, name = f.name }).ToList();
        }

        /// <summary>The variables (not deleted) of the business process's processes, as instance list columns, each with the group it is in.</summary>
        public List<BPInstanceAttrItem> GetAllAttrByBPInstanceID(int bpid)
        {
            // The includes load each dataset's member and its grouping keys in the same query;
            // datasets count when any process with the business process's id owns them, deleted
            // processes included.
            var datasets = Context.cf_bp_dataset.Include("member").Include("attributes_grouping_map.attributes_grouping_key")
                .Where(d => d.is_deleted != 1 && Context.cf_bp_processes.Any(p => p.process_id == d.process_id && p.bp_id == bpid)).ToList();
            var items = new List<BPInstanceAttrItem>();
            foreach (var d in datasets)
            {
                // Deleted datasets are already filtered out, so the conversion gives an item each
                // time here.
                var item = ConvertToBPInstanceAttrItem(d);
                // Only the first grouping map that has a key is used; an attribute in no group
                // keeps empty group fields.
                var key = d.attributes_grouping_map.Select(m => m.attributes_grouping_key).FirstOrDefault(k => k != null);
                if (key != null)
                {
                    item.attribute_grouping_id = key.attributes_grouping_key_guid;
                    item.attribute_grouping_name = key.attributes_grouping_name;
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// A page (from 1) of the business process's instances that the filter keeps (its states, and its conditions on the
        /// instance name ("title"), the initiator or the instance id, each matched as a part of the text), sorted by
        /// <paramref name="sortBy"/> (start_date, end_date, last_updated, title, status, initiator or the instance id, or a report's regular column of these), with the
        /// values of the shown variables (<paramref name="attr2Shows"/>: variable names or their groups' ids) when
        /// <paramref name="useShowList"/>; dates in <paramref name="userTimeZone"/>. Also the ids of all the instances kept, in order,
        /// and the shown variables.
        /// </summary>
        public List<QuaraZo.EntityModels.EntityViewModel.BPInstanceView_New> GetBPInstanceDataByID(int bpId, string sortBy, bool isAsce, bool useShowList, List<string> attr2Shows, BPInstancesFilter filter,
            int pageIndex, int pageSize, out int totalItemCount, out int[] instanceIdList, out List<BPInstanceAttrItem> bpInstanceAttrItems, bool addDBColumn = true, string userTimeZone = "UTC")
        {
            // A null filter behaves like an empty one: no status or condition limits.
            filter = filter ?? new BPInstancesFilter();
            // The user's zone wins; when it is empty the filter's zone is used, then UTC.
            var timeZone = string.IsNullOrEmpty(userTimeZone) ? filter.TimeZone ?? "UTC" : userTimeZone;
            IQueryable<cf_bp_main_instances> query = Context.cf_bp_main_instances.Where(i => i.cf_bp_processes.bp_id == bpId);
            if (filter.Status != null)
            {
                // A null Status list keeps every state, while an empty list keeps none, because
                // Contains over no states is false.
                var states = filter.Status.Select(s => (int)s).ToList();
                query = query.Where(i => states.Contains(i.status));
            }
            // Conditions with an empty value are skipped; keys are matched ignoring case, and a
            // key not named below is ignored.
            foreach (var condition in filter.Conditions.Where(c => !string.IsNullOrEmpty(c.Value)))
            {
                var value = condition.Value;
                switch (condition.Key.ToLowerInvariant())
                {
                    case "title": case "instancename": query = query.Where(i => i.title.Contains(value)); break;
                    case "initiator": query = query.Where(i => i.cf_user_snapshot.displayname.Contains(value)); break;
                    // The id is compared as whole text, so 12 finds instance 12 but not 112.
                    case "bp_instance_id": case "instanceid": query = query.Where(i => i.bp_instance_id.ToString() == value); break;
                }
            }
            // A null, empty or unknown sortBy falls back to the start date.
            switch ((sortBy ?? "").ToLowerInvariant())
            {
                case "end_date": case "enddate": query = isAsce ? query.OrderBy(i => i.end_date) : query.OrderByDescending(i => i.end_date); break;
                case "last_updated": case "lastacted_date": case "lastupdated": query = isAsce ? query.OrderBy(i => i.lastacted_date) : query.OrderByDescending(i => i.lastacted_date); break;
                case "title": case "instancename": query = isAsce ? query.OrderBy(i => i.title) : query.OrderByDescending(i => i.title); break;
                case "status": case "main_status": case "runningstatus": query = isAsce ? query.OrderBy(i => i.status) : query.OrderByDescending(i => i.status); break;
                case "initiator": query = isAsce ? query.OrderBy(i => i.cf_user_snapshot.displayname) : query.OrderByDescending(i => i.cf_user_snapshot.displayname); break;
                case "bp_instance_id": case "instanceid": query = isAsce ? query.OrderBy(i => i.bp_instance_id) : query.OrderByDescending(i => i.bp_instance_id); break;
                default: query = isAsce ? query.OrderBy(i => i.start_date) : query.OrderByDescending(i => i.start_date); break;
            }
            // Every branch above ordered the query, so the cast holds. The instance id breaks
            // ties, which keeps the order, and so the pages, the same from call to call.
            query = ((IOrderedQueryable<cf_bp_main_instances>)query).ThenBy(i => i.bp_instance_id);
            // All matching ids are read in one query, in page order, and their count gives the
            // total.
            instanceIdList = query.Select(i => i.bp_instance_id).ToArray();
            totalItemCount = instanceIdList.Length;

            // A null list of shown names matches nothing, so no variables are shown.
            var shown = attr2Shows ?? new List<string>();
            // A variable is shown when its name, or its group's id as text, is in the list; with
            // useShowList off the list is empty.
            bpInstanceAttrItems = !useShowList ? new List<BPInstanceAttrItem>() : GetAllAttrByBPInstanceID(bpId)
                .Where(a => shown.Contains(a.attribute_name) || shown.Contains(a.attribute_grouping_id.ToString())).ToList();
            // Only data of these attribute ids is copied into each instance below.
            var shownIds = bpInstanceAttrItems.Select(a => a.attribute_id).ToList();
            // pageIndex counts from 1, and anything below 1 is read as 1: page 3 with size 20
            // skips 40. A pageSize of 0 or less returns every instance. The includes bring
            // processes and submission data in the same query.
            var page = (pageSize > 0 ? query.Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize) : query)
                .Include("cf_bp_processes").Include("cf_submissions.cf_bp_data").ToList();
            // Stored dates are read as UTC and shown in the chosen zone with milliseconds; a null
            // date stays null. A zone id the system does not know makes the conversion throw.
            Func<DateTime?, string> local = d => d.HasValue ? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(d.Value, DateTimeKind.Utc), "UTC", timeZone).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff") : null;
            // Built in memory from the loaded page; cycle time is in minutes and set only when
            // both start and end dates exist.
            return page.Select(i => new QuaraZo.EntityModels.EntityViewModel.BPInstanceView_New
            {
                bp_instance_id = i.bp_instance_id,
                bp_id = bpId,
                process_id = i.process_id,
                process_name = i.bp_name,
                title = i.title,
                main_status = i.status,
                is_archived = i.submission_data_removed,
                start_date = local(i.start_date),
                end_date = local(i.end_date),
                last_updated = local(i.lastacted_date),
                cycle_time = i.start_date.HasValue && i.end_date.HasValue ? (i.end_date.Value - i.start_date.Value).TotalMinutes : (double?)null,
                variable_data = i.cf_submissions.SelectMany(s => s.cf_bp_data).Where(d => shownIds.Contains(d.attribute_id)).ToList()
            }).ToList();
        }

        /// <summary>
        /// Distinct keeps a form that several processes share to one row; the query is returned
        /// unrun, so callers can count or project it.
        /// </summary>
        public IQueryable<cf_forms> GetFormsByBpId(int bpid) { return Processes.Where(p => p.bp_id == bpid).SelectMany(p => p.cf_forms).Distinct(); }

        /// <summary>
        /// The business process must exist, since Find gives null for an unknown id.
        /// </summary>
        public void SetAuthenticationMode(bool ispublic, int bpid) { Find(bpid).is_triggerpublic = ispublic ? 1 : 0; }

        /// <summary>
        /// Delegated to a FormRepository over the same application context.
        /// </summary>
        public cf_forms GetFirstTriggerFormInfo(int bpId) { return new FormRepository(AppContext).GetStartingForm(bpId); }

        /// <summary>
        /// 0 means the business process has no starting form.
        /// </summary>
        public int GetFirstTriggerForm(int bpId) { var form = GetFirstTriggerFormInfo(bpId); return form == null ? 0 : form.form_id; }

        /// <summary>
        /// Memoizes the id, with 0 kept for no form, until the memo is cleared.
        /// </summary>
        public int GetFirstTriggerFormMemoize(int bpId) { return Memoize(() => GetFirstTriggerForm(bpId), nameof(GetFirstTriggerForm), bpId); }

        /// <summary>Puts the form into the process, recording that the user changed the business process.</summary>
        public void AddFormProcessRelationship(int processId, int userId, cf_forms form)
        {
            // The process must exist. Adding the form to its collection links the two at the
            // commit, and the business process is then stamped as changed by the user.
            var process = Context.cf_bp_processes.Find(processId);
            process.cf_forms.Add(form);
            UpdateBpMetaData(process.bp_id, userId);
        }

        /// <summary>
        /// Deleted main processes are skipped; if several remain, the first the database returns is
        /// used.
        /// </summary>
        public cf_bp_processes GetMainProcessOfBp(int bpId) { return Processes.FirstOrDefault(p => p.bp_id == bpId && p.is_global == 1); }

        /// <summary>
        /// No navigations are loaded along.
        /// </summary>
        public cf_bp_processes GetProcessByFormId(int formId) { return GetProcessByFormId(formId, ProcessPreLoading.None); }

        public cf_bp_processes GetProcessByFormIdMemoize(int formId) { return Memoize(() => GetProcessByFormId(formId), nameof(GetProcessByFormId), formId); }

        /// <summary>The processes with what the preloading mode asks to load along.</summary>
        private IQueryable<cf_bp_processes> Preloaded(ProcessPreLoading preLoadingMode)
        {
            // The flags combine: each set flag adds its includes, and None adds nothing.
            IQueryable<cf_bp_processes> query = Context.cf_bp_processes;
            if (preLoadingMode.HasFlag(ProcessPreLoading.SelfAndPermission))
            {
                query = query.Include(p => p.cf_business_processes);
            }
            if (preLoadingMode.HasFlag(ProcessPreLoading.FormsAndFieldRulesAndTokens))
            {
                // Loads each form's fields, rules and lookup tokens with the processes, in one
                // query.
                query = query.Include(p => p.cf_forms.Select(f => f.cf_fields)).Include(p => p.cf_forms.Select(f => f.cf_rules)).Include(p => p.cf_forms.Select(f => f.cf_lookup_tokens));
            }
            return query;
        }

        public cf_bp_processes GetProcessByFormId(int formId, ProcessPreLoading preLoadingMode)
        {
            // Deleted processes are included; the first process holding the form wins.
            return Preloaded(preLoadingMode).FirstOrDefault(p => p.cf_forms.Any(f => f.form_id == formId));
        }

        public cf_bp_processes GetProcessByAttributeId(int attributeId, ProcessPreLoading preLoadingMode)
        {
            // The cast to int? lets a missing attribute give null instead of process 0, and then
            // no process is looked up.
            var processId = Context.cf_bp_dataset.Where(d => d.attribute_id == attributeId).Select(d => (int?)d.process_id).FirstOrDefault();
            return processId == null ? null : GetProcessById(processId.Value, preLoadingMode);
        }

        public cf_bp_processes GetProcessById(int processId, ProcessPreLoading preLoadingMode = ProcessPreLoading.None)
        {
            // Deleted processes are found too.
            return Preloaded(preLoadingMode).FirstOrDefault(p => p.process_id == processId);
        }

        public cf_bp_processes GetProcessByInstanceId(int instanceId)
        {
            // null when the instance is unknown.
            return Context.cf_bp_main_instances.Where(i => i.bp_instance_id == instanceId).Select(i => i.cf_bp_processes).FirstOrDefault();
        }

        public cf_bp_processes GetProcessBySubmissionId(int submissionId)
        {
            // Follows submission, main instance and process; null when the submission is unknown.
            return Context.cf_submissions.Where(s => s.submission_id == submissionId).Select(s => s.cf_bp_main_instances.cf_bp_processes).FirstOrDefault();
        }

        /// <summary>The process and the processes under it.</summary>
        public IQueryable<int> GetProcessIdListById(int processId)
        {
            // The process itself plus every not-deleted process whose root it is; the query is
            // returned unrun.
            return Processes.Where(p => p.process_id == processId || p.root_process_id == processId).Select(p => p.process_id);
        }

        /// <summary>The event sub-processes (active, not deleted) of the process.</summary>
        public IEnumerable<cf_bp_processes> GetUsefulEventSubProcess(int processId)
        {
            // Only direct children of the process that are event sub-processes and have
            // is_activated 1.
            return Processes.Where(p => p.parent_process_id == processId && p.type == EVENT_SUB_PROCESS && p.is_activated == 1).ToList();
        }

        public IEnumerable<cf_bp_processes> GetInlineSubProcessListOfProcess(int processId)
        {
            // Direct children of type subProcess, active or not.
            return Processes.Where(p => p.parent_process_id == processId && p.type == SUB_PROCESS).ToList();
        }

        public IEnumerable<cf_bp_step_form_mapping> GetProcessStepFormMappings(int processId)
        {
            // Mappings of every step of the process, deleted steps included.
            return Context.cf_bp_step_form_mapping.Where(m => m.cf_bp_steps.process_id == processId).ToList();
        }

        public IEnumerable<int> GetProcessFormList(int processId)
        {
            // Form ids only, in the database's order.
            return Context.cf_bp_processes.Where(p => p.process_id == processId).SelectMany(p => p.cf_forms).Select(f => f.form_id).ToList();
        }

        /// <summary>The forms of the process by name.</summary>
        public Dictionary<string, cf_forms> GetProcessFormInfo(int processId)
        {
            // Forms that share a name keep only the first one, so ToDictionary never meets a
            // duplicate key.
            return Context.cf_bp_processes.Where(p => p.process_id == processId).SelectMany(p => p.cf_forms).ToList()
                .GroupBy(f => f.name).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>A new process of the business process (its main one when global), under the parent process when given.</summary>
        public cf_bp_processes Create(cf_business_processes newBP, string Name, string CreatedBy, bool isGlobal, int ParentProcessId)
        {
            // A parent id of 0 or less makes a top-level process with no parent and no root;
            // otherwise the root is found by walking up from the parent.
            var process = new cf_bp_processes
            {
                cf_business_processes = newBP,
                process_name = Name,
                full_name = Name,
                is_global = isGlobal ? 1 : 0,
                is_activated = 1,
                parent_process_id = ParentProcessId > 0 ? ParentProcessId : (int?)null,
                root_process_id = ParentProcessId > 0 ? GetRootProcessId(ParentProcessId) : (int?)null
            };
            // Added to the context only; saved at the commit.
            Context.cf_bp_processes.Add(process);
            return process;
        }

        public string GetTimeZoneByProcessId(int processId) { return Context.cf_bp_processes.Where(p => p.process_id == processId).Select(p => p.tz_setting).FirstOrDefault(); }

        /// <summary>
        /// The memo keeps the zone until UpdateTimeZoneByProcessId or UpdateTimeZoneByBPId runs,
        /// and neither of them clears it.
        /// </summary>
        public string GetTimeZoneByProcessIdMemoize(int processId) { return Memoize(() => GetTimeZoneByProcessId(processId), nameof(GetTimeZoneByProcessId), processId); }

        /// <summary>The top of the process tree the process is in.</summary>
        public int GetRootProcessId(int parentProcessId)
        {
            // Find looks in the context before the database, so a chain of processes already
            // loaded costs no queries.
            var process = Context.cf_bp_processes.Find(parentProcessId);
            // Climbs parent links: 30 with parent 20, whose parent is 10 with none, returns 10.
            while (process != null && process.parent_process_id != null)
            {
                process = Context.cf_bp_processes.Find(process.parent_process_id.Value);
            }
            // If a process in the chain cannot be found, the argument itself comes back.
            return process == null ? parentProcessId : process.process_id;
        }

        /// <summary>
        /// Every not-deleted business process with that friendly name; an empty list when none has
        /// it.
        /// </summary>
        public List<cf_business_processes> GetBPIdByFriendlyName(string bpFriendlyName) { return NotDeleted.Where(bp => bp.friendly_name == bpFriendlyName).ToList(); }

        public bool HasDuplicateFriendlyName(int currentBpId, string bpFriendlyName)
        {
            // The current business process is left out, so keeping its own friendly name is not a
            // duplicate.
            return NotDeleted.Any(bp => bp.bp_id != currentBpId && bp.friendly_name == bpFriendlyName);
        }

        public IEnumerable<int> GetAllBPIdListByWorkerId(int[] workerIdList)
        {
            // Worker instances whose process has no business process id are dropped; each business
            // process id appears once.
            return Context.cf_bp_worker_instances.Where(w => workerIdList.Contains(w.instance_id))
                .Select(w => w.cf_bp_main_instances.cf_bp_processes.bp_id).Where(id => id != null).Select(id => id.Value).Distinct().ToList();
        }

        public IQueryable<int> GetAllBPIdsByBPInstanceIds(int[] bpInstanceIds)
        {
            // Returned unrun, so the caller can compose it further.
            return Context.cf_bp_main_instances.Where(i => bpInstanceIds.Contains(i.bp_instance_id))
                .Select(i => i.cf_bp_processes.bp_id).Where(id => id != null).Select(id => id.Value).Distinct();
        }

        public Dictionary<int, List<int>> GetAllBPInstanceIdListByWorkerId(int[] workerInstanceIds)
        {
            // Grouped in memory: each business process id maps to the worker instance ids found
            // under it.
            return Context.cf_bp_worker_instances.Where(w => workerInstanceIds.Contains(w.instance_id))
                .Select(w => new { w.instance_id, bp_id = w.cf_bp_main_instances.cf_bp_processes.bp_id })
                .Where(w => w.bp_id != null).ToList()
                .GroupBy(w => w.bp_id.Value).ToDictionary(g => g.Key, g => g.Select(w => w.instance_id).ToList());
        }

        public cf_bp_main_instances FindInstanceByInstanceId(int instanceId, InstancePreloadingMode mode = InstancePreloadingMode.None)
        {
            // Any mode other than None loads the process and the worker instances along.
            IQueryable<cf_bp_main_instances> query = Context.cf_bp_main_instances;
            if (mode != InstancePreloadingMode.None)
            {
                query = query.Include(i => i.cf_bp_processes).Include(i => i.cf_bp_worker_instances);
            }
            return query.FirstOrDefault(i => i.bp_instance_id == instanceId);
        }

        public cf_submissions FindSubmissionBySubmissionId(int submissionId) { return Context.cf_submissions.Find(submissionId); }

        /// <summary>
        /// Keyed by submission id; the tracked entity is kept, so later changes to it show through
        /// the memo.
        /// </summary>
        public cf_submissions FindSubmissionBySubmissionIdMemoize(int submissionId) { return Memoize(() => FindSubmissionBySubmissionId(submissionId), nameof(FindSubmissionBySubmissionId), submissionId); }

        public bool ExistValidBusinessProcess(int bpId) { return NotDeleted.Any(bp => bp.bp_id == bpId); }

        /// <summary>
        /// True only when both the process and its business process are not deleted.
        /// </summary>
        public bool ExistValidBusinessProcessByProcessId(int processId)
        {
            return Processes.Any(p => p.process_id == processId && p.cf_business_processes.is_deleted == 0);
        }

        public IEnumerable<cf_bp_milestones> GetMileStonesByProcessId(int processId)
        {
            // Not-deleted milestones in m_order order.
            return Context.cf_bp_milestones.Where(m => m.process_id == processId && m.is_deleted == 0).OrderBy(m => m.m_order).ToList();
        }

        public cf_bp_milestones GetMileStoneByIdInProcess(int processId, int milestoneId)
        {
            // Deleted milestones are found too.
            return Context.cf_bp_milestones.FirstOrDefault(m => m.process_id == processId && m.milestone_id == milestoneId);
        }

        /// <summary>
        /// The process must exist; the zone is saved at the commit.
        /// </summary>
        public void UpdateTimeZoneByProcessId(int processId, string tz) { Context.cf_bp_processes.Find(processId).tz_setting = tz; }

        public void UpdateTimeZoneByBPId(int bp_id, string tz)
        {
            // Every process of the business process, deleted ones too, gets the zone.
            foreach (var process in Context.cf_bp_processes.Where(p => p.bp_id == bp_id).ToList())
            {
                process.tz_setting = tz;
            }
        }

        /// <summary>Names the instances of the business process (the title of its main process).</summary>
        public void UpdateInstanceNameByBPId(int bp_id, string instanceName)
        {
            // Without a not-deleted main process nothing is changed.
            var main = GetMainProcessOfBp(bp_id);
            if (main != null)
            {
                main.customized_title = instanceName;
            }
        }

        /// <summary>Forgets what was found of the business process, so that it is read again.</summary>
        public void ClearCache(cf_business_processes bp) { ClearMemo(); }

        /// <summary>
        /// Marks the business process and its processes deleted, recording who deleted it and when; deletes the
        /// timers that would start it unless told not to; saved at once with <paramref name="shouldCommit"/>, else with the next commit.
        /// </summary>
        public void DeleteProcess(cf_business_processes bp, cf_users deleter, bool deleteSchedules = true, bool shouldCommit = false)
        {
            // Only flags are set; rows stay, and the status fields record who deleted it and when.
            bp.is_deleted = 1;
            bp.status_date_updated = DateTime.UtcNow;
            bp.status_updated_by = deleter.username;
            bp.status_updater_snapshot = GetLatestSnapshot(deleter);
            var processIds = new List<int>();
            // Every process of the business process, including those already deleted, is flagged
            // and its id collected for the timer cleanup.
            foreach (var process in Context.cf_bp_processes.Where(p => p.bp_id == bp.bp_id).ToList())
            {
                process.is_deleted = 1;
                processIds.Add(process.process_id);
            }
            if (deleteSchedules)
            {
                // Removes the not-yet-started timers of all those processes.
                DeleteStartTriggerByProcessId(processIds);
            }
            if (shouldCommit)
            {
                // Saves every pending change in the shared context, not only this deletion.
                Context.SaveChanges();
            }
            // Memoized answers may still show the business process as present, so all of them are
            // dropped.
            ClearMemo();
        }

        /// <summary>The steps where running instances of the business process now are.</summary>
        public IEnumerable<int> GetActiveStepIdsFromAllInstances(int bpId)
        {
            // Only instances with status 1 count; each current step id appears once.
            return Context.cf_bp_worker_instances.Where(w => w.cf_bp_main_instances.cf_bp_processes.bp_id == bpId && w.cf_bp_main_instances.status == 1)
                .Select(w => w.current_step_id).Distinct().ToList();
        }

        /// <summary>
        /// The same lookup as FindSubmissionBySubmissionId.
        /// </summary>
        public cf_submissions FindFormSubmissionBySubmissionId(int submissionId) { return FindSubmissionBySubmissionId(submissionId); }

        /// <summary>
        /// Includes are given as path strings and applied before the filter; the query is returned
        /// unrun.
        /// </summary>
        public IQueryable<cf_submissions> FilterFormSubmissions(Expression<Func<cf_submissions, bool>> filter, params string[] includeProperties)
        {
            IQueryable<cf_submissions> query = Context.cf_submissions;
            foreach (var include in includeProperties)
            {
                query = query.Include(include);
            }
            return query.Where(filter);
        }

        /// <summary>
        /// The instances of the business processes (with their archived ones, whose submission data is gone, when asked),
        /// narrowed by the filter's expression.
        /// </summary>
        public Expression<Func<cf_bp_main_instances, bool>> GetFilterByCriteria(List<int> bpId, bool includeArchivedInstance, BPInstancesFilter filter)
        {
            // The instance's process must have a business process id in the list; archived
            // instances, whose submission data is removed, are kept only when
            // includeArchivedInstance is set.
            Expression<Func<cf_bp_main_instances, bool>> criteria = i => i.cf_bp_processes.bp_id != null && bpId.Contains(i.cf_bp_processes.bp_id.Value)
                && (includeArchivedInstance || !i.submission_data_removed);
            // With no filter expression the base criteria stand alone; otherwise the filter's
            // expression is ANDed onto them.
            return filter == null || filter.postProcessingExpression == null ? criteria : criteria.And(filter.postProcessingExpression);
        }

        /// <summary>The attribute as an instance list column, with its type and the collection it repeats in (none for a deleted attribute).</summary>
        public BPInstanceAttrItem ConvertToBPInstanceAttrItem(cf_bp_dataset d)
        {
            // null stands for both a missing and a deleted attribute.
            if (d == null || d.is_deleted == 1)
            {
                return null;
            }
            // The collection is the member's parent entity, and only when that parent is a group.
            var collection = d.member?.parent_entity != null && d.member.parent_entity.type == entity_type.group ? d.member.parent_entity : null;
            return new BPInstanceAttrItem
            {
                attribute_id = d.attribute_id,
                attribute_name = d.attribute_name,
                attribute_type = d.attribute_type,
                primitive_type = d.member?.GetPrimitiveType().ToString(),
                collection_name = collection?.name,
                parent_id = collection?.id
            };
        }

        /// <summary>
        /// The business process must exist, as Find gives null for an unknown id.
        /// </summary>
        public void SetActionHistoryAccessRightForInitiator(int bpId, bool hide) { Find(bpId).hide_history_from_initiator = hide; }

        /// <summary>
        /// Saved at the commit, like the initiator setting above.
        /// </summary>
        public void SetActionHistoryAccessRightForParticipant(int bpId, bool hide) { Find(bpId).hide_history_from_participant = hide; }
    }
}
