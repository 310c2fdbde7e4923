/*
 * The controller handles two business-process requests: restarting a worker instance at a chosen
 * step, and opening the form designer for a business process. RestartSteps resolves the logged-on
 * user and checks the worker role on the business process that owns the instance, auditing and
 * throwing when the user lacks it. It then confirms the step belongs to the instance's current
 * process and hands a routing request to the instance processing proxy. Form checks the worker
 * role, picks a form, and redirects to the modern or classic designer, choosing the classic
 * designer's tab from the referring URL.
 */
using E_Forms.Infrastructure;
using E_Forms.Models;
using E_Forms.Models.ViewModels.BusinessProcess;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.Routing;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController : _MasterController
    {
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public void RestartSteps(int instanceId, int stepId, string actionComment)
        {
            //Check that user is a worker on the given BP to which the process instance id belongs to
            var user = cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.User.Identity).UserId);

            if (user == null)
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LOGON_FAILED_MSGID);

            // The result maps each business process id to a list of worker instance ids, and only
            // this one instance id is passed in; that list is what gets audited on a failed role
            // check.
            var processWorkerInstanceIdsByBpId = _BusinessRepo.GetAllBPInstanceIdListByWorkerId(new[] { instanceId });

            foreach (int bpId in processWorkerInstanceIdsByBpId.Keys)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.BusinessProcessWorker, bpId))
                {
                    // The failure is audited before the exception is thrown so the rejected
                    // restart is still recorded; the audit does nothing when the event logger is
                    // disabled.
                    AuditInstanceRestartStepFailure(
                        processWorkerInstanceIdsByBpId[bpId],
                        instanceId,
                        stepId,
                        actionComment,
                        FormsErrorCode.E_FORMS_NO_RIGHTS_FOR_BP);

                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_FORMS_NO_RIGHTS_FOR_BP);
                }
            }

            //Check that this step is on the same BP as the process instance
            cf_bp_worker_instances workerInstance = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, instanceId);

            if (workerInstance == null)
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.MISSING_INSTANCE_ERR_MSGID);

            // The step is looked up within the instance's current process, so a step id belonging
            // to another process returns null and the request fails with STEPNOTEXIST.
            var stepEntity = cf_bp_steps.GetStepById(FormsAppContext.Current, workerInstance.current_process_id, stepId);

            if (stepEntity == null)
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.STEPNOTEXIST_MSGID);

            // All ids come from the stored worker instance rather than from the request, apart
            // from the step id, which was just checked against the instance's process.
            RoutingRequestParameters restartWorkerStepRequest = new RoutingRequestParameters()
            {
                ProcessId = workerInstance.current_process_id,
                ProcessWorkerInstanceId = workerInstance.instance_id,
                MainProcessInstanceId = workerInstance.bp_instance_id,
                FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, HttpContext.Request),
                CurrentStepId = stepId,
                ActionType = ActionType.RestartWorkerStep,
                ActionComment = actionComment,
                CurrentLogonUser = user.user_id,
                AuditEventInfo = new AuditEventInfo() { UserAgent = HttpContext.Request.UserAgent }
            };

            IInstanceProcessingProxy instanceProcessingProxy = new InstanceProcessingProxy();
            // Routing is requested in asynchronous mode, and the action returns no result to the
            // caller.
            instanceProcessingProxy.TriggerRouting(restartWorkerStepRequest, true, RoutingMode.Asynchronous, 0);
        }

        /// <summary>
        /// Builds audit step models for the failed worker instances and records them as one bulk
        /// restart-step event, marked as failed with the given error code.
        /// </summary>
        private void AuditInstanceRestartStepFailure(List<int> workerInstanceIdsFailed, int instanceId, int stepId, string actionComment, QuaraZo.CommonUtils.Exceptions.FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var allAuditSteps = GetAuditInstanceStepModel(workerInstanceIdsFailed, new int[] { instanceId }, new int[] { stepId });

            // No event is written when no audit step models were produced.
            if (allAuditSteps.Count() > 0)
            {
                var eventPayload = FormsAuditEventFactory.InstanceRestartStepBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, allAuditSteps, actionComment);
                eventPayload.RecordFailure(errorCode);
            }
        }

        [ActionName("Form")]
        public ActionResult Form(int bpId, int fId = 0, bool callback = false)
        {

            //this method will show the form designer for the first max formId formid given there is no formid given as the parameter
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.BusinessProcessWorker, bpId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ACCESS_DENIED_MSGID);
            }

            // A form id of 0 means no form was given, so one is chosen from the business process.
            int formId = fId;
            cf_forms form = null;
            if (formId == 0)
            {
                // get a list of processes that belongs to this BpId
                var processes = _BusinessRepo.GetProcessesByBusinessProcessId(bpId);

                // Processes are taken in the order the repository returns them, and the first one
                // with any forms wins. For example, if process A has no forms and process B has
                // forms updated on two dates, B's later-updated form is picked and any later
                // processes are ignored.
                foreach (var process in processes)
                {
                    if (process.cf_forms.Count > 0)
                    {
                        // sort the forms of this process by updated time descending, and pick the most recently updated form
                        form = process.cf_forms.OrderByDescending(f => f.date_updated).First();
                        formId = form.form_id;
                        break;
                    }
                }
            }
            else
            {
                form = ((IEntityRepository<cf_forms>)_FormRepo).Find(formId);
            }

            // The id is still 0 only when no process has a form, so the business-process form view
            // is shown instead of the designer.
            if (formId == 0)
            {
                BPViewModel vm = new BPViewModel(bpId);
                return View("Form", vm);
            }

            // Null is reached here when a given fId matches no stored form.
            if (form == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.MISSING_FORM_ERR_MSGID);
            }

            // Modern forms go to a separate designer, so the callback flag and referrer tab below
            // are not applied to them.
            if (form.form_type == FormType.Modern)
            {
                return RedirectToAction(actionName: "ModernDesignerContainer", controllerName: "ModernDesigner", routeValues: new
                {
                    Id = formId
                });
            }

            if (callback)
            {
                // TempData is kept for the next request, which is the redirected designer action.
                TempData["CopyFormCallback"] = true;
            }
            // A missing referrer becomes an empty string, so every Contains check below fails and
            // the tab stays "Layout".
            var referrer = Request.UrlReferrer == null? "" : Request.UrlReferrer.ToString();
            string controller = "Layout";
            // The checks are case-sensitive and the first match wins. For example, a referrer
            // containing "/theme/" selects "Theme", while one containing both "/rules/" and
            // "/theme/" selects "Rules".
            if (referrer.Contains("/rules/"))
            {
                controller = "Rules";
            }
            else if (referrer.Contains("/lookup/"))
            {
                controller = "Lookup";
            }
            else if (referrer.Contains("/theme/"))
            {
                controller = "Theme";
            }
            else if (referrer.Contains("/links/"))
            {
                controller = "Publish";
            }
            else if (referrer.Contains("/scripts/"))
            {
                controller = "Scripts";
            }
            else if (referrer.Contains("/customerror/"))
            {
                controller = "CustomError";
            }
            return RedirectToAction(actionName: "DesignerContainer", controllerName: "Designer",
                        routeValues: new
                        {
                            Id = formId,
                            Selected = controller
                        }
                    );
        }
    }
}
