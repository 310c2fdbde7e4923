/*
 * Serves the current user's worker resume records, either one record by id or a filtered, sorted
 * page, and checks the status of a set of tasks. The list action first passes its filters to
 * CheckSecurity. It then fills in the user's display name if it is missing, counts the matching
 * records with WorkerResumeServices, clamps the limit to that count, and fetches the rows in
 * batches of at most 5000. Each batch runs on fresh entity contexts built from the request's user
 * stub, URL helper and auth key. When the inbox expensive-search option is set, the initiator,
 * available-to and task-owner-name filters are replaced with empty strings for both the count and
 * the fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using System.ServiceModel;
using System.ServiceModel.Activation;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.SharedServices.QueryServices;
using E_Forms.Infrastructure;
using E_Forms.Models;
using WebCommonCtrls;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Persistence.EntityFramework.Repositories;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class WorkerResumeController : MainController
    {
        /// <summary>
        /// Created on first use from the request's app context, then reused for the life of this
        /// controller instance.
        /// </summary>
        private IUserRepository _userRepository = null;
        private IUserRepository _UserRepository
        {
            get
            {
                if (_userRepository == null)
                {
                    _userRepository = new UserRepository(_WebApiContext.AppContext);
                }

                return _userRepository;
            }
        }

        // GET: api/WorkerResume/5
        [HttpGet] // GET
        [ActionName("DefaultWebApiAction")]
        public WorkerResumeDC Get(string id,
            string workerResumeMode = "all",
            string workerResume_fields = "resumeId,workerInstanceId",
            string workerMode = "none",
            string worker_fields = "status,instanceId, updateDate",
            string instanceMode = "none",
            string instance_fields = "id,refId,processId,initiator,userId,startDate,endDate,status,title,lastUpdateTime,bpId")
        {
            // A single-record lookup ignores the list filters: assigned users, instance status,
            // status and task owner are left empty.
            WorkerResumeServices wrs = new WorkerResumeServices(_WebApiContext,
                workerResumeMode, workerResume_fields,
                string.Empty, // filterByAssignedUsers
                workerMode, worker_fields,
                instanceMode, instance_fields,
                string.Empty, // instanceStatus
                string.Empty,  // status
                string.Empty, // filterByTaskOwner
                "all"); // we shouldn't be setting an offline, we should get all available record
            return wrs.Get(_WebApiContext, id);
        }

        // GET: api/workerResume?<parameters>
        // url should like api/workerResume?limit=20&offset=100
        [ActionName("DefaultWebApiAction")]
        public WorkerResumeDCListResponse Get(
            string workerResumeMode = "all",
            string workerResume_fields = "resumeId,workerInstanceId",
            string workerStatus = "Ready",
            string workerMode = "none",
            string worker_fields = "status,instanceId, updateDate",
            string instanceMode = "none",
            string instance_fields = "id,refId,processId,initiator,userId,startDate,endDate,status,title,lastUpdateTime,bpId", 
            string instanceStatus = "Running",
            int limit = 20,
            int offset = 0,
            string sort = "date_des",
            string sortThenBy = "",
            string filterByTaskOwner = "self",
            string filterByAssignedUsers = "self",
            string filterByStepName = "",
            string filterByBPName = "",
            string filterByInstanceName = "",
            string filterByInitiatorName = "",
            string filterByAvailableTo = "",
            string filterByTaskOwnerName = "",
            string filterByTeamName = "",
            bool FilterOr = true,
            string lastQueryTime = "",
            string teamIds = "",
            string offline = "all")
        {
            // A null field list is given the default again because CheckSecurity splits it on
            // commas.
            if (workerResume_fields == null)
            {
                workerResume_fields = "resumeId,workerInstanceId";
            }
            // Runs before any data access, so a filter combination that is not allowed throws
            // before counting starts.
            CheckSecurity(filterByAssignedUsers, teamIds, filterByTaskOwner, workerResume_fields);
            WorkerResumeDCListResponse wrdcl = new WorkerResumeDCListResponse();
            wrdcl.WorkerResumeDCList = new WorkerResumeDCList();
            // The display name is loaded by SID only when the stub lacks one, and it is written
            // onto the same stub that every batch context reuses.
            if (_WebApiContext.CurrentLogonUserStub.DisplayName == null)
            {
                _WebApiContext.CurrentLogonUserStub.DisplayName = (_UserRepository.GetUserBySID(_WebApiContext.CurrentLogonUserStub.SID)).displayname;
            }
            var disableInboxExpensiveSearch = _OptionRepository.GetDisableInboxExpensiveSearch();

            WorkerResumeServices wrs = new WorkerResumeServices(_WebApiContext,
                workerResumeMode, workerResume_fields,
                filterByAssignedUsers,
                workerMode, worker_fields,
                instanceMode, instance_fields,
                instanceStatus,
                workerStatus,
                filterByTaskOwner,
                offline);

            var numRecords = 0;

            if (disableInboxExpensiveSearch)
            {
                // The count and the batch fetch pass matching filter sets in both branches, so
                // TotalCount describes the same query whose rows are returned.
                numRecords = wrs.GetCount(_WebApiContext, limit, offset, sort, sortThenBy, filterByStepName, filterByBPName, filterByInstanceName, string.Empty, string.Empty, string.Empty, filterByTeamName, lastQueryTime, FilterOr, teamIds);
            }
            else
            {
                numRecords = wrs.GetCount(_WebApiContext, limit, offset, sort, sortThenBy, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, filterByAvailableTo, filterByTaskOwnerName, filterByTeamName, lastQueryTime, FilterOr, teamIds);
            }

            // A limit of -1 means all matching records, and any larger limit is cut to the count;
            // for example, a limit of 50 with 12 matches becomes 12.
            if (limit == -1 || limit > numRecords)
            {
                limit = numRecords;
            }

            // set total count
            wrdcl.TotalCount = numRecords;

            // The batch size equals the limit, capped at 5000. A limit of 0 gives a batch size of
            // 0, and the loop below then makes no passes.
            int workingOffset = 5000;
            if (limit <= 5000)
            {
                workingOffset = limit;
            }
            else
            {
                workingOffset = 5000;
            }

            // Worked example: a limit of 12000 gives batches of 5000, and the loop runs for i = 0,
            // 1 and 2 because 0, 5000 and 10000 are all below 12000. Those passes skip offset,
            // offset+5000 and offset+10000 rows, and each asks for 5000 rows.
            for (var i = 0; i * workingOffset < limit; i++)
            {
                //create a new entity context because the old one is out of sync after incremental update
                using (var ctx = new LFFormsEntities())
                {
                    using (var entCtx = new GeneralEntityContext(ctx))
                    {
                        // The batch context copies the user stub, URL helper and auth key from the
                        // request context, so each batch runs for the same user.
                        var context = new WebApiContext(entCtx)
                        {
                            CurrentLogonUserStub = _WebApiContext.CurrentLogonUserStub,
                            UrlHelper = this.Url,
                            Authkey = _WebApiContext.Authkey,
                        };

                        WorkerResumeServices tmpWrs = new WorkerResumeServices(context,
                            workerResumeMode, workerResume_fields,
                            filterByAssignedUsers,
                            workerMode, worker_fields,
                            instanceMode, instance_fields,
                            instanceStatus,
                            workerStatus,
                            filterByTaskOwner,
                            offline);

                        WorkerResumeDCListResponse wrdclGet = null;

                        if (disableInboxExpensiveSearch)
                        {
                            wrdclGet = tmpWrs.Get(context, workingOffset, i * workingOffset + offset, sort, sortThenBy, filterByStepName, filterByBPName, filterByInstanceName, string.Empty, string.Empty, string.Empty, filterByTeamName, lastQueryTime, FilterOr, teamIds, false);
                        }
                        else
                        {
                            wrdclGet = tmpWrs.Get(context, workingOffset, i * workingOffset + offset, sort, sortThenBy, filterByStepName, filterByBPName, filterByInstanceName, filterByInitiatorName, filterByAvailableTo, filterByTaskOwnerName, filterByTeamName, lastQueryTime, FilterOr, teamIds, false);
                        }

                        // Rows from every batch are appended to one list, and that list is
                        // returned with the TotalCount from the count step.
                        wrdcl.WorkerResumeDCList.AddRange(wrdclGet.WorkerResumeDCList);
                    }
                }
            }
            

            // before we return, do a GC (not ideal, but might solve the SQL timeout issue)
            GC.Collect();

            return wrdcl;
        }

        [HttpPost]
        [ActionName("CheckTaskStatus")]
        [Route("webapi/v{version}/workerresume/checktaskstatus/")]
        public BulkActionResultDCList CheckTaskStatus([FromBody] CheckTaskStatusParams p)
        {
            var userStub = _UserRepository.GetUserBySID(_WebApiContext.CurrentLogonUserStub.SID);
            var taskServices = new TaskServices(_WebApiContext);
            var bulkResult = new BulkActionResultDCList();
            // The service writes its per-task results into bulkResult, which is returned as it is;
            // checkTeamMember is passed through from the body.
            taskServices.CheckTaskStatus(p.ids, bulkResult, p.checkTeamMember);
            return bulkResult;
        }

        /// <summary>
        /// Allows the request in three cases and otherwise throws NoPermissionToViewForms. The
        /// first case is a user who holds CanAdministerDesignProcess. The second is a request with
        /// no prediction fields that targets only the user or gives non-blank teamIds. The third is
        /// a request with prediction fields and teamIds where the user is a manager or above in
        /// every listed team.
        /// </summary>
        private void CheckSecurity(string filterByAssignedUsers, string teamIds = null, string filterByTaskOwner = null, string workerResume_fields = null)
        {
            LfFormsUser currentLogonUser = _WebApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }
            string[] assignedUsers = filterByAssignedUsers.Split(',');
            StringUtility.ReplaceInArray(assignedUsers, "self", currentLogonUser.SID);
            string[] fields = workerResume_fields.Split(',');
            // Asking for overduePrediction or predictionReasons removes the plain self-or-team
            // allowance, so the request then needs the admin role or team management.
            bool shouldCheckTeamMember = fields.Contains("overduePrediction") || fields.Contains("predictionReasons");
            bool allowOverduePredictionCheck = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CanAdministerDesignProcess);
            // && binds tighter than ||, so the request counts as self either when the
            // assigned-user list is exactly the user's SID or whenever filterByTaskOwner is
            // "self", whatever the assigned-user list holds.
            bool isOnlySelf = assignedUsers.Length == 1 && String.Compare(assignedUsers[0], currentLogonUser.SID) == 0 || filterByTaskOwner == "self";
            // Read as: admin || ((self || teamIds given) && no prediction fields).
            if (allowOverduePredictionCheck || (isOnlySelf || !String.IsNullOrWhiteSpace(teamIds)) && !shouldCheckTeamMember)
            {
                return;
            }
            else if (shouldCheckTeamMember && !String.IsNullOrWhiteSpace(teamIds))
            {
                // Team ids are parsed with int.Parse, so a non-numeric entry throws
                // FormatException. For example, teamIds "3,7" for a user who manages only team 3
                // leave 7 after Except, and the request falls through to the throw.
                List<int> currentTeamIds = teamIds.Split(',').Select(int.Parse).ToList();
                cf_users matchingUser = _WebApiContext.UserRepository.GetUserBySID(currentLogonUser.SID);
                var teamsUserIsManagerOrAbove = new TeamUserService(_WebApiContext.AppContext).GetAllTeamIdsWhereUserIsManagerOrAbove(matchingUser);
                if (!currentTeamIds.Except(teamsUserIsManagerOrAbove).Any())
                {
                    return;
                }
            }
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoPermissionToViewForms);
        }

        /// <summary>
        /// Request body for CheckTaskStatus; the action reads ids and checkTeamMember.
        /// </summary>
        public class CheckTaskStatusParams
        {
            public string[] ids;
            public string workerResume_fields;
            public bool checkTeamMember;
        }
    }
}
