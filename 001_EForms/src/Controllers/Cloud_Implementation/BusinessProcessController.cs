using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using E_Forms.Infrastructure;
using IInstanceProcessingProxy = FormsModel.SharedContracts.IInstanceProcessingProxy;
using InstanceProcessingProxy = FormsModel.SharedContracts.InstanceProcessingProxy;
using FormsModel.DomainServices;
using Forms.Auditing.Service;
using Forms.Auditing.Model;
using Forms.Auditing.Event;
using System.Web;
using E_Forms.Models;

namespace E_Forms.Controllers
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public partial class BusinessProcessController : _MasterController
    {
        public ViewResultBase BPList(int bpid, int formID = -1, bool showInstance = true, string sortby = "", bool isAsce = false, int page = 1, int pageSize = 20, string step = "", string form = "", string status = "", string start_date = "", string end_date = "")
        {
            // Always returns the 404 error view, whatever the parameters are.
            return Error("404");
        }

        [LogActionFilter(CacheProfile = "StaticPage", VaryByParam = "*")]
        public ViewResultBase _BPList()
        {
            // The cast requires the request identity to be an ObnevioIdentity. Any other identity
            // type throws InvalidCastException.
            int userId = ((ObnevioIdentity)HttpContext.User.Identity).UserId;
            ViewBag.UserEmail = _UserRepo.GetEmailByUID(userId);
            return PartialView("_BPList");
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken()]
        public void CancelProcessInstance(int[] bpInstanceIds, string userComment)
        {
            // Comments longer than 500 characters are rejected before any work is done. A null
            // comment passes, because the null-conditional length compares as false.
            if (userComment?.Length > 500)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidCommentLength);
            }

            // Permission is checked per business process, not per instance. All processes must
            // pass before any instance is cancelled.
            var bpIds = _BusinessRepo.GetAllBPIdsByBPInstanceIds(bpInstanceIds);
            foreach (var bpId in bpIds.ToList())
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CancelView, bpId, TenantScope.PerOrg))
                {
                    // Only instances of the denied process are audited, and then the whole request
                    // fails.
                    AuditInstanceStopFailure(bpId, bpInstanceIds, userComment, FormsErrorCode.InstanceProcessPermissionError);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InstanceProcessPermissionError);
                }
            }

            // An empty id array skips the proxy call entirely. The permission loop above also has
            // nothing to check in that case.
            if (bpInstanceIds.Length != 0)
            {
                IInstanceProcessingProxy client = new InstanceProcessingProxy();
                client.CancelProcessInstance((ObnevioIdentity)this.HttpContext.User.Identity, bpInstanceIds, userComment, this.HttpContext.Request.UserAgent);
            }
            return;
        }

        /// <summary>
        /// Records a failed bulk stop, but only for instances that load and belong to bpId. It does
        /// nothing when audit logging is off.
        /// </summary>
        private void AuditInstanceStopFailure(int bpId, int[] bpInstanceIds, string userComment, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<AuditInstanceModel> instanceList = new List<AuditInstanceModel>();
            // Duplicate ids are audited once.
            foreach (int instanceId in bpInstanceIds.Distinct())
            {
                var mainInstance = cf_bp_main_instances.GetMainProcessInstanceByProcessMainInstanceId(FormsAppContext.Current, instanceId, MainInstancePreLoading.cf_bp_processes);
                // Instances from other business processes in the same request are excluded. They
                // were not the cause of this failure.
                if (mainInstance != null && mainInstance.cf_bp_processes?.bp_id == bpId)
                {
                    instanceList.Add(new AuditInstanceModel(instanceId, mainInstance.title, bpId, mainInstance.cf_bp_processes?.cf_business_processes?.name));
                }
            }
            // Nothing is recorded when no instance matched.
            if (instanceList.Count() > 0)
            {
                FormsAuditEventFactory.InstanceStopBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, instanceList, userComment)
                    .RecordFailure(errorCode);
            }
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken()]
        public void ManualTriggerSignalOrErrorOrGatewayOrSubProcess(int[] workerInstanceIds)
        {
            // No step ids are passed, so every worker instance is routed with step 0 and no
            // comment.
            TriggerRoutingForRetry(workerInstanceIds, null, null, true);
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken()]
        public void RetrySteps(int[] instanceIdList, int[] stepIdList, string actionComment)
        {
            // Comments longer than 500 characters are rejected before any work is done. A null
            // comment passes, because the null-conditional length compares as false.
            if (actionComment?.Length > 500)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidCommentLength);
            }
            TriggerRoutingForRetry(instanceIdList, stepIdList, actionComment);
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken()]
        public void SkipSteps(int[] instanceIdList, int[] stepIdList, string actionComment)
        {
            if (actionComment?.Length > 500)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidCommentLength);
            }
            TriggerRoutingForSkip(instanceIdList, stepIdList, actionComment);
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken()]
        public void InterruptSteps(int[] instanceIdList, int[] stepIdList, string actionComment)
        {
            if (actionComment?.Length > 500)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidCommentLength);
            }
            TriggerRoutingForInterrupt(instanceIdList, stepIdList, actionComment);
        }

        /// <summary>
        /// Shared by ManualTrigger and RetrySteps. Order: resolve the user, check permission for
        /// all instances, then route each worker instance independently.
        /// </summary>
        private void TriggerRoutingForRetry(int[] workerInstanceIds, int[] stepIdList, string actionComment, bool isManualTrigger = false)
        {
            // The user must resolve to a record, because its user_id is passed to every routing
            // call below.
            cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)this.HttpContext.User.Identity).UserId);
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidUserCredentials);
            }

            var instanceIdWihtWorkerId = _BusinessRepo.GetAllBPInstanceIdListByWorkerId(workerInstanceIds);
            // Every instance is checked before anything is routed. One denied instance audits its
            // own worker ids and throws, so no worker instance in the batch is retried.
            foreach (int bpInstanceId in instanceIdWihtWorkerId.Keys)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CancelView, bpInstanceId, TenantScope.PerOrg))
                {
                    AuditInstanceRetryStepFailure(instanceIdWihtWorkerId[bpInstanceId], workerInstanceIds, stepIdList, actionComment, FormsErrorCode.InstanceProcessPermissionError);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InstanceProcessPermissionError);
                }
            }

            // One action id is shared by every worker instance in this request, so the resulting
            // audit events can be tied together.
            Guid actionId = Guid.NewGuid();

            for (int i = 0; i < workerInstanceIds.Count(); i++)
            {
                cf_bp_worker_instances wi = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, workerInstanceIds[i]);
                // Step ids pair with worker ids by position. If stepIdList is null or its length
                // differs, every entry gets step 0. For example, 3 worker ids with 2 step ids
                // gives 0, 0, 0.
                int stepId = stepIdList == null || stepIdList.Length != workerInstanceIds.Length ? 0 : stepIdList[i];

                try
                {
                    // Service tasks go through TaskRecoverService. All other step types go through
                    // routing.
                    if (wi.cf_bp_steps.step_type == "serviceTask")
                    {
                        TaskRecoverService breakForwardService = new TaskRecoverService(user.user_id, GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request));
                        breakForwardService._AppContext = FormsAppContext.Current;
                        breakForwardService.CheckAndPerform(workerInstanceIds[i], stepId, ActionType.Retry, actionComment,
                            new AuditEventInfo()
                            {
                                UserAgent = this.HttpContext.Request.UserAgent,
                                ActionId = actionId,
                            });
                    }
                    else if (wi.cf_bp_steps.step_type == "gateway" || wi.cf_bp_steps.step_type == "subprocess")
                    {
                        // Gateway and subprocess steps are always routed asynchronously with
                        // ActionType.Retry, even when this was reached through a manual trigger.
                        RetryForNonServiceTask(wi, stepId, actionComment, user, sync: false, isManualTrigger: false, actionId: actionId);
                    }
                    else
                    {
                        // Other steps run synchronously, as ActionType.ManualTrigger, only when
                        // manually triggered. A plain retry is queued asynchronously.
                        RetryForNonServiceTask(wi, stepId, actionComment, user, sync: isManualTrigger, isManualTrigger: isManualTrigger, actionId: actionId);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                }
            }
        }

        /// <summary>
        /// Builds audit rows for the worker ids in the failed list, following request order. Step
        /// ids are paired by the same position rule used when routing.
        /// </summary>
        private List<AuditInstanceStepModel> GetAuditInstanceStepModel(List<int> workerInstanceIdsFailed, int[] workerInstanceIds, int[] stepIdList)
        {
            List<AuditInstanceStepModel> instanceList = new List<AuditInstanceStepModel>();
            for (int i = 0; i < workerInstanceIds.Count(); i++)
            {
                if (workerInstanceIdsFailed.Contains(workerInstanceIds[i]))
                {
                    cf_bp_worker_instances wi = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, workerInstanceIds[i]);
                    int stepId = stepIdList == null || stepIdList.Length != workerInstanceIds.Length ? 0 : stepIdList[i];
                    // Entries with step 0 are left out. So when stepIdList is missing or
                    // mismatched, the audit list stays empty and no failure event is recorded.
                    if (wi != null && stepId != 0)
                    {
                        // The step is looked up within the worker instance's current process, not
                        // the main process.
                        var step = cf_bp_steps.GetStepById(FormsAppContext.Current, wi.current_process_id, stepId);
                        AuditInstanceStepModel instanceStep = new AuditInstanceStepModel()
                        {
                            InstanceId = wi.bp_instance_id,
                            InstanceName = wi.cf_bp_main_instances.title,
                            StepId = stepId,
                            StepName = step.name,
                        };
                        instanceList.Add(instanceStep);
                    }
                }
            }
            return instanceList;
        }

        /// <summary>
        /// Does nothing when audit logging is off, or when no failed worker has a nonzero step to
        /// report.
        /// </summary>
        private void AuditInstanceRetryStepFailure(List<int> workerInstanceIdsFailed, int[] workerInstanceIds, int[] stepIdList, string actionComment, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<AuditInstanceStepModel> instanceList = GetAuditInstanceStepModel(workerInstanceIdsFailed, workerInstanceIds, stepIdList);
            if (instanceList.Count() > 0)
            {
                FormsAuditEventFactory.InstanceRetryStepBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, instanceList, actionComment)
                    .RecordFailure(errorCode);
            }
        }

        /// <summary>
        /// A direct call without arguments routes synchronously as a Retry. Callers pass sync and
        /// isManualTrigger to change that.
        /// </summary>
        private void RetryForNonServiceTask(cf_bp_worker_instances wi, int stepId, string actionComment, cf_users user, bool sync = true, bool isManualTrigger = false, Guid? actionId = null)
        {
            RoutingRequestParameters args = new RoutingRequestParameters()
            {
                ProcessId = wi.current_process_id,
                ProcessWorkerInstanceId = wi.instance_id,
                MainProcessInstanceId = wi.bp_instance_id,
                FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request),
                CurrentStepId = stepId,
                ActionType = isManualTrigger ? ActionType.ManualTrigger : ActionType.Retry,
                ActionComment = actionComment,
                CurrentLogonUser = user.user_id,
                LastSubmissionId = wi.GetLastSubmimissionId(),
                AuditEventInfo = new AuditEventInfo()
                {
                    UserAgent = this.HttpContext.Request.UserAgent,
                    ActionId = actionId
                }
            };

            IInstanceProcessingProxy client = new InstanceProcessingProxy();
            client.TriggerRouting(args, sync, RoutingMode.Instance, 0L);
        }

        private void SkipForNonServiceTask(cf_bp_worker_instances wi, int stepId, string actionComment, cf_users user, Guid? actionId = null)
        {
            RoutingRequestParameters args = new RoutingRequestParameters()
            {
                ProcessId = wi.current_process_id,
                ProcessWorkerInstanceId = wi.instance_id,
                MainProcessInstanceId = wi.bp_instance_id,
                FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request),
                CurrentStepId = stepId,
                ActionType = ActionType.Skip,
                ActionComment = actionComment,
                CurrentLogonUser = user.user_id,
                LastSubmissionId = wi.GetLastSubmimissionId(),
                AuditEventInfo = new AuditEventInfo()
                {
                    UserAgent = this.HttpContext.Request.UserAgent,
                    ActionId = actionId,
                }
            };

            IInstanceProcessingProxy client = new InstanceProcessingProxy();
            // Skips are always routed synchronously.
            client.TriggerRouting(args, true, RoutingMode.Instance, 0);
        }

        private void InterruptForNonServiceTask(cf_bp_worker_instances wi, int stepId, string actionComment, cf_users user, Guid? actionId = null)
        {
            RoutingRequestParameters args = new RoutingRequestParameters()
            {
                ProcessId = wi.current_process_id,
                ProcessWorkerInstanceId = wi.instance_id,
                MainProcessInstanceId = wi.bp_instance_id,
                FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request),
                CurrentStepId = stepId,
                ActionType = ActionType.Interrupt,
                ActionComment = actionComment,
                CurrentLogonUser = user.user_id,
                LastSubmissionId = wi.GetLastSubmimissionId(),
                AuditEventInfo = new AuditEventInfo()
                {
                    UserAgent = this.HttpContext.Request.UserAgent,
                    ActionId = actionId,
                }
            };

            IInstanceProcessingProxy client = new InstanceProcessingProxy();
            // Interrupts are always routed synchronously.
            client.TriggerRouting(args, true, RoutingMode.Instance, 0);
        }

        /// <summary>
        /// Same sequence as TriggerRoutingForRetry, but with ActionType.Skip. Non-service steps are
        /// always routed synchronously.
        /// </summary>
        private void TriggerRoutingForSkip(int[] workerInstanceIds, int[] stepIdList, string actionComment)
        {
            cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.User.Identity).UserId);
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidUserCredentials);
            }

            // The keys are business process instance ids. Each value holds the worker ids that
            // belong to that instance, and these are passed as the failed list when auditing.
            var instanceIdWihtWorkerId = _BusinessRepo.GetAllBPInstanceIdListByWorkerId(workerInstanceIds);
            foreach (int bpInstanceId in instanceIdWihtWorkerId.Keys)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CancelView, bpInstanceId, TenantScope.PerOrg))
                {
                    AuditInstanceSkipStepFailure(instanceIdWihtWorkerId[bpInstanceId], workerInstanceIds, stepIdList, actionComment, FormsErrorCode.InstanceProcessPermissionError);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InstanceProcessPermissionError);
                }
            }

            Guid actionId = Guid.NewGuid();

            for (int i = 0; i < workerInstanceIds.Count(); i++)
            {
                cf_bp_worker_instances wi = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, workerInstanceIds[i]);
                int stepId = stepIdList == null || stepIdList.Length != workerInstanceIds.Length ? 0 : stepIdList[i];

                try
                {
                    if (wi.cf_bp_steps.step_type == "serviceTask")
                    {
                        TaskRecoverService breakForwardService = new TaskRecoverService(user.user_id, GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request));
                        breakForwardService._AppContext = FormsAppContext.Current;
                        breakForwardService.CheckAndPerform(workerInstanceIds[i], stepId, ActionType.Skip, actionComment,
                            new AuditEventInfo()
                            {
                                UserAgent = this.HttpContext.Request.UserAgent,
                                ActionId = actionId,
                            });

                    }
                    else
                    {
                        SkipForNonServiceTask(wi, stepId, actionComment, user, actionId);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                }
            }
        }

        /// <summary>
        /// Does nothing when audit logging is off, or when no failed worker has a nonzero step to
        /// report.
        /// </summary>
        private void AuditInstanceSkipStepFailure(List<int> workerInstanceIdsFailed, int[] workerInstanceIds, int[] stepIdList, string actionComment, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<AuditInstanceStepModel> instanceList = GetAuditInstanceStepModel(workerInstanceIdsFailed, workerInstanceIds, stepIdList);
            if (instanceList.Count() > 0)
            {
                FormsAuditEventFactory.InstanceSkipStepBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, instanceList, actionComment)
                    .RecordFailure(errorCode);
            }
        }

        /// <summary>
        /// Same sequence as TriggerRoutingForRetry, but with ActionType.Interrupt. Non-service
        /// steps are always routed synchronously.
        /// </summary>
        private void TriggerRoutingForInterrupt(int[] workerInstanceIds, int[] stepIdList, string actionComment)
        {
            cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.User.Identity).UserId);
            if (user == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidUserCredentials);
            }

            // The keys are business process instance ids. Each value holds the worker ids that
            // belong to that instance, and these are passed as the failed list when auditing.
            var instanceIdWihtWorkerId = _BusinessRepo.GetAllBPInstanceIdListByWorkerId(workerInstanceIds);
            foreach (int bpInstanceId in instanceIdWihtWorkerId.Keys)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CancelView, bpInstanceId, TenantScope.PerOrg))
                {
                    AuditInstanceInterruptStepFailure(instanceIdWihtWorkerId[bpInstanceId], workerInstanceIds, stepIdList, actionComment, FormsErrorCode.InstanceProcessPermissionError);
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InstanceProcessPermissionError);
                }
            }

            Guid actionId = Guid.NewGuid();

            for (int i = 0; i < workerInstanceIds.Count(); i++)
            {
                cf_bp_worker_instances wi = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, workerInstanceIds[i]);
                int stepId = stepIdList == null || stepIdList.Length != workerInstanceIds.Length ? 0 : stepIdList[i];

                try
                {
                    if (wi.cf_bp_steps.step_type == "serviceTask")
                    {
                        TaskRecoverService breakForwardService = new TaskRecoverService(user.user_id, GetHostHelper.GetHost(FormsAppContext.Current, this.HttpContext.Request));
                        breakForwardService._AppContext = FormsAppContext.Current;
                        breakForwardService.CheckAndPerform(workerInstanceIds[i], stepId, ActionType.Interrupt, actionComment,
                                new AuditEventInfo()
                                {
                                    UserAgent = this.HttpContext.Request.UserAgent,
                                    ActionId = actionId,
                                });
                    }
                    else
                    {
                        InterruptForNonServiceTask(wi, stepId, actionComment, user, actionId);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                }
            }
        }

        /// <summary>
        /// Does nothing when audit logging is off, or when no failed worker has a nonzero step to
        /// report.
        /// </summary>
        private void AuditInstanceInterruptStepFailure(List<int> workerInstanceIdsFailed, int[] workerInstanceIds, int[] stepIdList, string actionComment, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            List<AuditInstanceStepModel> instanceList = GetAuditInstanceStepModel(workerInstanceIdsFailed, workerInstanceIds, stepIdList);
            if (instanceList.Count() > 0)
            {
                FormsAuditEventFactory.InstanceInterruptStepBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, instanceList, actionComment)
                    .RecordFailure(errorCode);
            }
        }
    }
}
