/*
 * Declares the data-access contract for business processes (cf_business_processes) and the records
 * reached from them: processes and sub-processes, steps, forms, submissions, instances,
 * milestones, accounts and favorites. It extends IEntityRepository<cf_business_processes>, so it
 * also has the generic Find, insert and delete calls, and it is disposable. Many lookups come in
 * pairs in which the second method has the same signature and a Memoize suffix. Records can be
 * reached by business-process id, process id, form id, submission id or instance id, and several
 * lookups accept an optional expression that narrows the match.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuaraZo.DataObjects;
using System.Linq;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IBusinessProcessRepository : IEntityRepository<cf_business_processes>, IDisposable
    {
        /// <summary>
        /// Returns one business process for a form. FindByFormIdMemoize and
        /// GetBusinessProcessByFormId take the same int form id and return the same type.
        /// </summary>
        cf_business_processes FindByFormId(int formId);
        cf_business_processes FindByFormIdMemoize(int formId);

        /// <summary>
        /// Returns an IEnumerable. GetProcessesByBusinessProcessId and
        /// GetRootProcessesByBusinessProcessId return in-memory List&lt;cf_bp_processes&gt; results
        /// for the same bpId.
        /// </summary>
        IEnumerable<cf_bp_processes> FindTopLevelProcessesByBusinessProcessId(int bpId);

        // general methods
        List<int> GetAllNoDeleteBPIdList();

        /// <summary>
        /// The landing queries come in pairs: a List of full entities and a List&lt;int&gt; of only
        /// their ids. This pairing also holds for the public and non-public variants, so callers
        /// that need only ids have a separate call.
        /// </summary>
        List<cf_business_processes> GetAllNoDeleteBPListForLanding();
        List<int> GetAllNoDeleteBPIdListForLanding();

        List<cf_business_processes> GetAllBPActiveList();
        List<cf_business_processes> GetAllBPNoActiveList();
        List<cf_business_processes> GetAllPublicBPListForLanding();
        List<int> GetAllPublicBPIdListForLanding();
        /// <summary>
        /// Takes the wanted ids as a List&lt;int&gt;. ContainsAnyInternalWithinBPIdList and
        /// DeleteStartTriggerByProcessId take ids in the same form.
        /// </summary>
        List<cf_business_processes> GetBPListByListOfId(List<int> processIds);
        List<cf_business_processes> GetBPListWithMsgStartEvt();
        /// <summary>
        /// Both ...ByBpIds queries accept any IEnumerable&lt;int&gt; and return BPWithStartEvt
        /// items. The second query widens the match from message start events to message or normal
        /// ones.
        /// </summary>
        IEnumerable<BPWithStartEvt> GetBPWithMsgStartEvtByBpIds(IEnumerable<int> bpIds);
        IEnumerable<BPWithStartEvt> GetBPWithMsgOrNormalStartEvtByBpIds(IEnumerable<int> bpIds);
        bool ContainsAnyInternalWithinBPIdList(List<int> processIds);
        List<cf_business_processes> GetAllNoPublicBPListForLanding();
        List<int> GetAllNoPublicBPIdListForLanding();

        bool DoesInternalExist();
        void DeleteStartTriggerByProcessId(List<int> processIds);
        /// <summary>
        /// Favorites are keyed by the user's SID string. UpdataFavStatus also takes the
        /// business-process id as a string, and an ActionForFavoriteStatus value selects what
        /// happens to the favorite.
        /// </summary>
        List<int> GetFavList(string SID);
        void UpdataFavStatus(string SID, string bpId, ActionForFavoriteStatus action);
        /// <summary>
        /// A single step lookup needs both the process id and the step id. GetStepsByIds fetches
        /// several steps of one business process from an int array.
        /// </summary>
        cf_bp_steps GetStepById(int processId, int stepId);
        cf_bp_steps GetStepByIdMemoize(int processId, int stepId);
        cf_bp_steps GetFirstMessageStartEventByTriggerFormId(int processId, int formId);
        cf_bp_steps GetFirstMessageStartEventByTriggerFormIdMemoize(int processId, int formId);
        IEnumerable<cf_bp_steps> GetStepsByIds(int bpid, int[] stepIds);
        /// <summary>
        /// GetSettingsConfig and GetEmailTemplate each have a Memoize twin with the same arguments.
        /// Templates are selected by an EmailTemplateType value.
        /// </summary>
        cf_settings GetSettingsConfig();
        cf_settings GetSettingsConfigMemoize();
        cf_templates GetEmailTemplate(EmailTemplateType type);
        cf_templates GetEmailTemplateMemoize(EmailTemplateType type);
        /// <summary>
        /// condition is an optional Expression over cf_business_processes, the form that LINQ
        /// providers can translate. It defaults to null here and in the related lookups.
        /// </summary>
        cf_business_processes GetBusinessProcessByBpId(int bpId, Expression<Func<cf_business_processes, bool>> condition = null);
        cf_business_processes GetBusinessProcessByBpIdMemoize(int bpId, Expression<Func<cf_business_processes, bool>> condition = null);
        /// <summary>
        /// Returns the query instead of an entity. The caller can add further LINQ operators, or
        /// pick First or Single, before enumerating it.
        /// </summary>
        IQueryable<cf_business_processes> _GetBusinessProcessByBpId(int bpId, Expression<Func<cf_business_processes, bool>> condition = null);
        cf_business_processes GetBusinessProcessByProcessId(int processId, Expression<Func<cf_business_processes, bool>> condition = null);
        cf_business_processes GetBusinessProcessByProcessIdMemoize(int processId, Expression<Func<cf_business_processes, bool>> condition = null);

        /// <summary>
        /// Two lookups with the same signature map a submission id to its business process.
        /// GetProcessBySubmissionId returns the cf_bp_processes instead.
        /// </summary>
        cf_business_processes GetBusinessProcessBySubmissionId(int submissionId);
        cf_business_processes GetBPBySubmissionId(int submissionId);
        /// <summary>
        /// Returns a plain int. GetBusinessProcessIdByFormId returns int?, so its result type
        /// allows null for a form.
        /// </summary>
        int GetBusinessProcessIdByProcessId(int processId, Expression<Func<cf_business_processes, bool>> condition = null);
        int? GetBusinessProcessIdByFormId(int formId);

        cf_business_processes GetBusinessProcessByFormId(int formId);
        cf_business_processes GetBusinessProcessByFormIdMemoize(int formId);

        /// <summary>
        /// Forms of a business process come back as IEnumerable&lt;cf_forms&gt; here and as an
        /// IQueryable&lt;cf_forms&gt; from GetFormsByBpId. GetProcessFormList returns form ids per
        /// process instead.
        /// </summary>
        IEnumerable<cf_forms> GetBusinessProcessFormList(int bpId);
        List<cf_bp_processes> GetProcessesByBusinessProcessId(int bpId);

        List<cf_bp_processes> GetRootProcessesByBusinessProcessId(int bpId);
        /// <summary>
        /// Each account list has an unpaged overload and a paged one. The paged overload takes
        /// filter, sort, offset and limit, and reports totalNum through an out parameter. The LDAP
        /// and participant overload also reports activatedNum.
        /// </summary>
        List<cf_v_user_group_in_role> GetLDAPAndParticipantAccounts();
        List<cf_v_user_group_in_role> GetLDAPAndParticipantAccounts(string filter, string sort, int offset, int limit, out int totalNum, out int activatedNum);
        List<cf_v_user_group_in_role> GetNamedAccounts();
        List<cf_v_user_group_in_role> GetNamedAccounts(string filter, string sort, int offset, int limit, out int totalNum);
        /// <summary>
        /// option defaults to 0 for both users and groups. GetSystemAuthorizedUsers is keyed by
        /// tenant instead of business process, and its tenantId also defaults to 0.
        /// </summary>
        List<cf_v_user_group_in_role> GetAuthorizedUsers(int bpid, int option = 0);
        List<cf_v_user_group_in_role> GetSystemAuthorizedUsers(int tenantId = 0);
        List<cf_v_user_group_in_role> GetAuthorizedGroups(int bpid, int option = 0);
        List<cf_v_user_group_in_role> GetAllNamedUsers(int tid);
        List<cf_business_processes> GetAllBPList();
        /// <summary>
        /// Both counts apply to one business process. The data-source count takes its ids as a
        /// HashSet&lt;int&gt;, so they contain no duplicates.
        /// </summary>
        int CountOfFormsUsingDataSource(int bpId, HashSet<int> tableSpIdListInDataSource);
        int CountOfStepsUsingGlobalProfile(int bpId, int profileId);
        /// <summary>
        /// tenantId defaults to 0. GetNextValidName and isValidNewName take a hint name or a
        /// proposed name, so a caller can prepare a name first.
        /// </summary>
        cf_business_processes Create(string Name, string Description, cf_users CreatedBy, bool IsPublic, int tenantId=0);
        string GetNextValidName(string HintName, int tenantId);
        bool isValidNewName(int ID, string NewName);
        /// <summary>
        /// Last-updated times are nullable DateTime values. They can be read by process id or by
        /// business-process id, and each lookup has a Memoize twin.
        /// </summary>
        DateTime? LastupdatedBPByProcess(int processId);
        DateTime? LastupdatedBPByProcessMemoize(int processId);
        DateTime? LastupdatedBP(int bpid);
        DateTime? LastupdatedBPMemoize(int bpid);
        /// <summary>
        /// bpId is nullable and opt defaults to UpdateOption.None. The updated entity is returned
        /// to the caller.
        /// </summary>
        cf_business_processes UpdateBpMetaData(int? bpId, int user_id, cf_business_processes.UpdateOption opt = cf_business_processes.UpdateOption.None);
        /// <summary>
        /// The date filters are two ranges, start and end, and every bound is a nullable DateTime.
        /// retryCount, isInprogress and currentUtcTime are optional, with defaults 0, 2 and null.
        /// </summary>
        IEnumerable<v_total_cycle_by_milestone> GetStepStageCycleTimes(int bpid, int step_id, DateTime? startDateFrom, DateTime? startDateTo, DateTime? endDateFrom, DateTime? endDateTo, int timezoneOffset, bool excludeWeekends, bool backgroundQuery, int retryCount = 0, int isInprogress = 2, DateTime? currentUtcTime = null);
        List<BPStepDef> GetValidStepsByBPInstanceID(int bpid);
        List<BPFormDef> GetValidFormsByBPInstanceID(int bpid);
        List<BPInstanceAttrItem> GetAllAttrByBPInstanceID(int bpid);
        /// <summary>
        /// Returns one page of instance rows, selected by pageIndex and pageSize and sorted by
        /// sortBy in the direction given by isAsce. The total item count, the instance ids and the
        /// attribute items come back through out parameters. addDBColumn defaults to true and
        /// userTimeZone defaults to the string UTC.
        /// </summary>
        List<EntityViewModel.BPInstanceView_New> GetBPInstanceDataByID(int bpId, string sortBy, bool isAsce, bool useShowList, List<string> attr2Shows, BPInstancesFilter filter,
            int pageIndex, int pageSize, out int totalItemCount, out int[] instanceIdList, out List<BPInstanceAttrItem> bpInstanceAttrItems, bool addDBColumn = true, string userTimeZone = "UTC");
        IQueryable<cf_forms> GetFormsByBpId(int bpid);
        void SetAuthenticationMode(bool ispublic, int bpid); // true means Public, false means Authenticated
        cf_forms GetFirstTriggerFormInfo(int bpId);
        int GetFirstTriggerForm(int bpId);
        int GetFirstTriggerFormMemoize(int bpId);
        void AddFormProcessRelationship(int processId, int userId, cf_forms form);
        cf_bp_processes GetMainProcessOfBp(int bpId);
 
        /// <summary>
        /// Lookups from a form id to a process come as a plain overload, a Memoize twin and an
        /// overload that takes a ProcessPreLoading mode. GetProcessById makes that mode optional,
        /// defaulting to None.
        /// </summary>
        cf_bp_processes GetProcessByFormId(int formId);
        cf_bp_processes GetProcessByFormIdMemoize(int formId);
        cf_bp_processes GetProcessByFormId(int formId, ProcessPreLoading preLoadingMode);
        cf_bp_processes GetProcessByAttributeId(int attributeId, ProcessPreLoading preLoadingMode);
        cf_bp_processes GetProcessById(int processId, ProcessPreLoading preLoadingMode = ProcessPreLoading.None);
        cf_bp_processes GetProcessByInstanceId(int instanceId);
        cf_bp_processes GetProcessBySubmissionId(int submissionId);

        IQueryable<int> GetProcessIdListById(int processId);
        IEnumerable<cf_bp_processes> GetUsefulEventSubProcess(int processId);
        IEnumerable<cf_bp_processes> GetInlineSubProcessListOfProcess(int processId);

        IEnumerable<cf_bp_step_form_mapping> GetProcessStepFormMappings(int processId);
        IEnumerable<int> GetProcessFormList(int processId);
        Dictionary<string, cf_forms> GetProcessFormInfo(int processId);

        /// <summary>
        /// Creates a process inside the given business process under ParentProcessId. Here
        /// CreatedBy is a string, whereas the other Create takes a cf_users.
        /// </summary>
        cf_bp_processes Create(cf_business_processes newBP, string Name, string CreatedBy, bool isGlobal, int ParentProcessId);
        /// <summary>
        /// Time zones are strings. They are read by process id and written through
        /// UpdateTimeZoneByProcessId or UpdateTimeZoneByBPId.
        /// </summary>
        string GetTimeZoneByProcessId(int processId);
        string GetTimeZoneByProcessIdMemoize(int processId);
        int GetRootProcessId(int parentProcessId);

        /// <summary>
        /// Returns a list, so a friendly name can match more than one business process.
        /// HasDuplicateFriendlyName takes the current bp id together with the name.
        /// </summary>
        List<cf_business_processes> GetBPIdByFriendlyName(string bpFriendlyName);
        bool HasDuplicateFriendlyName(int currentBpId, string bpFriendlyName);

        IEnumerable<int> GetAllBPIdListByWorkerId(int[] workerIdList);
        IQueryable<int> GetAllBPIdsByBPInstanceIds(int[] bpInstanceIds);

        /// <summary>The given worker instances grouped by the business process (bp_id) of their instance: bp_id to worker instance ids.</summary>
        Dictionary<int, List<int>> GetAllBPInstanceIdListByWorkerId(int[] workerInstanceIds);

        /// <summary>
        /// mode defaults to InstancePreloadingMode.None.
        /// </summary>
        cf_bp_main_instances FindInstanceByInstanceId(int instanceId, InstancePreloadingMode mode = InstancePreloadingMode.None);

        cf_submissions FindSubmissionBySubmissionId(int submissionId);
        cf_submissions FindSubmissionBySubmissionIdMemoize(int submissionId);

        bool ExistValidBusinessProcess(int bpId);
        bool ExistValidBusinessProcessByProcessId(int processId);

        IEnumerable<cf_bp_milestones> GetMileStonesByProcessId(int processId);

        cf_bp_milestones GetMileStoneByIdInProcess(int processId, int milestoneId);

        void UpdateTimeZoneByProcessId(int processId, string tz);
        void UpdateTimeZoneByBPId(int bp_id, string tz);
        void UpdateInstanceNameByBPId(int bp_id, string instanceName);

        void ClearCache(cf_business_processes bp);
        /// <summary>
        /// Both flags are optional: deleteSchedules defaults to true and shouldCommit defaults to
        /// false.
        /// </summary>
        void DeleteProcess(cf_business_processes bp, cf_users deleter, bool deleteSchedules=true, bool shouldCommit=false);
        IEnumerable<int> GetActiveStepIdsFromAllInstances(int bpId);
        cf_submissions FindFormSubmissionBySubmissionId(int submissionId);
         
        /// <summary>
        /// filter is an expression tree over cf_submissions. includeProperties is a params array,
        /// so zero or more property names can follow the filter. The result is an IQueryable that
        /// the caller can refine further.
        /// </summary>
        IQueryable<cf_submissions> FilterFormSubmissions(Expression<Func<cf_submissions, bool>> filter, params string[] includeProperties);
        /// <summary>
        /// Builds a predicate over cf_bp_main_instances but does not run it; the predicate can be
        /// used in a LINQ Where over instances. It is built from the business-process ids, the
        /// archived-instance flag and a BPInstancesFilter.
        /// </summary>
        Expression<Func<cf_bp_main_instances, bool>> GetFilterByCriteria(
            List<int> bpId, bool includeArchivedInstance, BPInstancesFilter filter);

        /// <summary>
        /// Produces the BPInstanceAttrItem type that GetAllAttrByBPInstanceID and
        /// GetBPInstanceDataByID also return.
        /// </summary>
        BPInstanceAttrItem ConvertToBPInstanceAttrItem(cf_bp_dataset d);

        /// <summary>
        /// Visibility of the action history is set per business process, separately for the
        /// initiator and for participants.
        /// </summary>
        void SetActionHistoryAccessRightForInitiator(int bpId, bool hide);

        void SetActionHistoryAccessRightForParticipant(int bpId, bool hide);
    }
}
