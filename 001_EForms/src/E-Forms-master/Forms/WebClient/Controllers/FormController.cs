/*
 * Opens workflow tasks and form submissions for the signed-in user and picks the page that renders
 * them. Approval and ViewSingleSubmission build an Approval model and show the "Approval" view.
 * AVSubmission first asks TryGetModernForm whether the resume or submission belongs to a modern
 * form; if so it shows the modern renderer, otherwise it falls back to the legacy AVSubmission or
 * DataSubmission views. SetApprovalSettings fills ViewBag.approvalSettings before legacy views are
 * shown. AuditTaskViewDetail records task-view audit events, either as a success or with an error
 * code.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Diagnostics;
using System.Xml.XPath;
using System.Net;
using System.Net.Http;
using Forms.Persistence.EntityFramework.Repositories;
using System.Data.Entity.Validation;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils.Exceptions;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Web.Hosting;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using Obnevio.AuditTrail.Models.V1.Forms;
 using Forms.Auditing.Model;
using System.Security.Policy;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.Form;
using System.Reflection;
using System.Security.Permissions;
using E_Forms.Models.ViewModels.ModernForm;
using DevTrends.MvcDonutCaching;
using System.Security.Claims;
using System.IdentityModel.Services;
using AngleSharp.Dom;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        /// <summary>
        /// Gets the LF user's approval settings and stores it to ViewBag.approvalSettings
        /// </summary>
        private void SetApprovalSettings()
        {
            // Only authenticated requests get a value here; for anonymous requests
            // ViewBag.approvalSettings stays unset.
            if (HttpContext.User.Identity.IsAuthenticated)
            {
                // The identity is cast to ObnevioIdentity, and its SID is the key for the profile
                // lookup.
                var profileSettings = FormsAppContext.Current.UserRepository.GetUserProfileSettings((HttpContext.User.Identity as ObnevioIdentity).SID);
                if (profileSettings != null)
                {
                    // The view receives the stored approval_settings_json string as is.
                    ViewBag.approvalSettings = FormsAppContext.Current.UserRepository.GetUserProfileSettings((HttpContext.User.Identity as ObnevioIdentity).SID).approval_settings_json;
                }
                else
                {
                    // An empty JSON object is used when the user has no profile row, so the view
                    // still gets parseable settings.
                    ViewBag.approvalSettings = "{}";
                }

            }
        }

        /// <summary>
        /// Returns a redirect result to the corresponding mobile task page
        /// </summary>
        /// <param name="resumeId">Resume ID of the task</param>
        /// <param name="instanceId">Instance ID of the task</param>
        /// <param name="submissionId">Submission ID of the task</param>
        /// <returns></returns>
        private ActionResult RedirectToMobileView(string resumeId, int instanceId, int submissionId)
        {
            // The query string is built into the URL fragment: it starts with "?" and each
            // parameter is added with "&". For example, resumeId "abc" with instanceId 5 gives
            // "/list/item?&resumeId=abc&instanceId=5".
            string mobileViewUrl = "/list/item?";
            if (string.IsNullOrEmpty(resumeId) == false)
            {
                mobileViewUrl = $"{mobileViewUrl}&resumeId={resumeId}";
            }

            // Zero or negative ids are left out of the fragment.
            if (instanceId > 0)
            {
                mobileViewUrl += string.Format("&instanceId={0}", instanceId);
            }

            if (submissionId > 0)
            {
                mobileViewUrl += string.Format("&submissionId={0}", submissionId);
            }

            // Protocol and host are null, so GenerateUrl returns a relative URL to
            // Home/MobileTasks with the text above appended after "#". The mobile page reads the
            // task ids from that fragment.
            var mobileViewActionResult = new RedirectResult(UrlHelper.GenerateUrl(
                        null,                // string routeName
                        "MobileTasks",       // string actionName
                        "Home",              // string controllerName
                        null,
                        null,
                        mobileViewUrl,       // string fragment
                        null,                // RouteValueDictionary routeValues
                        RouteTable.Routes,   // RouteCollection routeCollection
                        Url.RequestContext,  // RequestContext requestContext
                        false));             // bool includeImplicitMissingKeys
            return mobileViewActionResult;
        }

        /// <summary>
        /// Loads Forms application to view to the given approval action page (Task page)
        /// </summary>
        /// <param name="routingResumeId">routing resume ID, typically present in the task URL path</param>
        /// <param name="returnView">Absolute URL to return to; ignored if it is not a valid absolute URL</param>
        /// <returns></returns>
        public ActionResult Approval(string routingResumeId, string returnView = "")
        {
            // This requires the identity to be an ObnevioIdentity; with any other identity type
            // the cast yields null and reading UserId throws.
            int userId = (HttpContext.User.Identity as ObnevioIdentity).UserId;

            Guid rrGuid = new Guid();
            // A resume id that is not a valid Guid becomes null before it reaches the model. An
            // empty string is left as it is.
            if (!string.IsNullOrEmpty(routingResumeId) && !Guid.TryParse(routingResumeId, out rrGuid))
            {
                routingResumeId = null;
            }

            Uri uriResult;
            // Only absolute URLs are kept. A relative value such as "/Home/Tasks" fails TryCreate
            // with UriKind.Absolute and is cleared.
            if (!Uri.TryCreate(returnView, UriKind.Absolute, out uriResult))
            {
                returnView = string.Empty;
            }

            SetApprovalSettings();

            try
            {
                // Building the model loads the task. Unavailable tasks surface as an
                // LFFormsException, which the catch below turns into a redirect.
                Approval model = new Approval(routingResumeId, userId, returnView, Url);
                ViewBag.Title = model.TaskName;

                // Mobile user agents go to the mobile task page unless the desktop page is forced.
                if (!ForceDesktopPage && IsMobileUserAgent)
                {
                    return RedirectToMobileView(model.resumeId, model.InstanceId, model.SubmissionId);
                }

                return View("Approval", model);
            }
            catch (Exception ex)
            {
                // Each known error code redirects to the task list with message keys in the URL
                // fragment. Any other exception, or an LFFormsException with an unmatched code,
                // falls through to the plain redirect at the end.
                if (ex is LFFormsException)
                {
                    var formsEx = ex as LFFormsException;

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskCancelled)
                    {
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=STR_NOTIFICATION_TASK_CANCEL&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskClaimByOthers)
                    {
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=STR_NOTIFICATION_TASK_CLAIM&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskIsCompleted)
                    {
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=STR_NOTIFICATION_TASK_COMPLETE&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskIsReassignedFromMe)
                    {
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=STR_NOTIFICATION_TASK_REASSIGN_FROM_ME&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskIsLockedFromMe)
                    {
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=STR_NOTIFICATION_TASK_LOCKED_FROM_ME&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_TaskIsInvalidated)
                    {
                        // An invalidated task is reported with the same message key as a task that
                        // cannot be found.
                        return new RedirectResult(UrlHelper.GenerateUrl(null, "Tasks", "Home", null, null, "?redirectMessage=ERR_NO_TASK_FOUND&redirectMessageHeader=STR_TASK_UNAVAILABLE&redirectType=notification", null, RouteTable.Routes, Url.RequestContext, false));
                    }

                    // Do not let the user view the task details if it is not meant for them
                    if (formsEx.GetErrorCode() == FormsErrorCode.ErrorCode_UnauthorizedTaskView)
                    {
                        // A denied view is recorded as a failed audit event before the user is
                        // sent to the no-authority page.
                        AuditTaskViewDetail(routingResumeId, FormsErrorCode.ErrorCode_AccessDenied);
                        return RedirectToAction("NoAuthority", "Authorization");
                    }
                }

                // This is the fallback redirect, which carries no message.
                return RedirectToAction("Tasks", "Home");
            }
        }

        // This is invoked when a user views a submission of a form.
        public ActionResult ViewSingleSubmission(int bpInstanceId, int submissionId)
        {
            // There is no try/catch here, so any failure while building the model propagates to
            // the caller.
            int userId = (HttpContext.User.Identity as ObnevioIdentity).UserId;

            SetApprovalSettings();
            // An empty return URL is passed, so this path has no return target.
            Approval model = new Approval(submissionId, bpInstanceId, userId, "", Url);
            ViewBag.Title = model.TaskName;
            return View("Approval", model);
        }


        /// <summary>        /// Loads Forms application to view to the given step's data submission.
        /// Either the routingResumeId or the submissionId (with the instanceId) is expected
        /// </summary>
        /// <param name="routingResumeId"></param>
        /// <param name="instanceId"></param>
        /// <param name="submissionId"></param>
        /// <param name="clientHandlesRedirect">Pass true if the current task page has been embedded into LFST (the wrapper) somehow, so the client may need to trigger custom actions on form submit/cancel buttons</param>
        /// <returns></returns>
        public ActionResult AVSubmission(string routingResumeId = "", int instanceId = 0, int submissionId = 0, bool clientHandlesRedirect = false, string oldResumeId = "", bool @readonly = false, bool outsideInbox = false)
        {
            int userId = (HttpContext.User.Identity as ObnevioIdentity).UserId;

            string rootTasksUrl;
            // Embedded clients are sent to the Loading page when they finish, instead of the task
            // list.
            if (clientHandlesRedirect)
            {
                // redirect to loading page so that lj and tj will wait until the task is finished and redirect to the task list page
                rootTasksUrl = Url.Action("Loading", "Home");
            }
            else
            {
                rootTasksUrl = Url.Action("Tasks", "Home");
            }

            //This method first determines if the file is from an old form (backwards compatibility mode) or a new form
            cf_forms modernForm;
            // The instance id is passed as 0, so only the resume id or the submission id is used
            // for the lookup, and the resume id wins when both are given.
            bool isModernForm = TryGetModernForm(routingResumeId, 0, submissionId, out modernForm);
            if (isModernForm)
            {
                // Retrieve modern eform info
                var modernFormRenderModel = new ModernFormRendererModel(modernForm.form_id);
                // Without a resume id, the form data comes from the submission and instance ids.
                if (string.IsNullOrEmpty(routingResumeId))
                {
                    // Input data from a submission
                    modernFormRenderModel.RetrieveFormInfoFromSubmission(submissionId, instanceId, userId, rootTasksUrl, false);
                }
                else
                {
                    // Input data from a resume
                    try
                    {
                        // The success audit is written only after the resume data has been
                        // retrieved without an exception.
                        modernFormRenderModel.RetrieveFormInfoFromResume(routingResumeId, userId, rootTasksUrl, @readonly);
                        AuditTaskViewDetail(routingResumeId);
                    }
                    catch (LFFormsException lffex)
                    {
                        // Only an unauthorized view is audited as a failure; every exception is
                        // rethrown either way.
                        if (lffex.GetErrorCode() == FormsErrorCode.ErrorCode_UnauthorizedTaskView)
                        {
                            AuditTaskViewDetail(routingResumeId, lffex.GetErrorCode());
                        }
                        throw;
                    }
                }

                // Modern eforms will initialize the data inside their views
                ViewBag.Title = modernFormRenderModel.StepName;
                // This returns before the legacy setup below, so the cache header, approval
                // settings and redirect flags are not set for modern forms.
                return View("~/Views/ModernForm/ModernFormRenderer.cshtml", modernFormRenderModel);
            }

            // Prepare view bag for legacy eform
            SetApprovalSettings();
            // This stops browsers and proxies from caching pages that contain task data.
            Response.AddHeader("Cache-Control", "private, no-store, max-age=0, no-cache, must-revalidate, post-check=0, pre-check=0");
            ViewBag.clientHandlesRedirect = clientHandlesRedirect;
            ViewBag.outsideInbox = outsideInbox;


            Approval model;
            Guid rrGuid = new Guid();

            // The Guid check runs after the modern-form lookup, so TryGetModernForm saw the raw
            // resume id string.
            if (!string.IsNullOrEmpty(routingResumeId) && !Guid.TryParse(routingResumeId, out rrGuid))
            {
                routingResumeId = null;
            }

            if (string.IsNullOrEmpty(routingResumeId))
            { //we are going to submission view, used by annotation viewer
                // With no usable resume id, the submission view is built from the submission and
                // instance ids.
                model = new Approval(submissionId, instanceId, userId, rootTasksUrl, Url, false, @readonly);
            }
            else
            {
                try
                {
                    //by getting the data
                    model = new Approval(routingResumeId, userId, rootTasksUrl, Url, @readonly, TempData);
                }
                catch (LFFormsException lffex)
                {
                    if (lffex.GetErrorCode() == FormsErrorCode.ErrorCode_UnauthorizedTaskView)
                    {
                        AuditTaskViewDetail(routingResumeId, lffex.GetErrorCode());
                    }
                    throw;
                }
            }
            ViewBag.Title = model.StepName;
            // This needs Session["UserTimeZone"] to hold a system time zone id; a missing or
            // unknown id makes the conversion throw. The value is the user's local short date
            // followed by " 00:00", meaning midnight of that day.
            string today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, (string)Session["UserTimeZone"]).ToShortDateString() + " 00:00";
            ViewBag.UserToday = today;

            // Form submissions get the AVSubmission view and an audit record. Other steps get the
            // DataSubmission view with its header hidden.
            if (model.IsFormSubmission)
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    Guid resumeIdGuid;
                    // The audit is written only when a valid resume Guid is present, so views
                    // opened by submission id are not audited here.
                    if (string.IsNullOrEmpty(routingResumeId) == false && Guid.TryParse(routingResumeId, out resumeIdGuid))
                    {
                        var auditTaskModel = new AuditTaskModel
                        {
                            ResumeId = resumeIdGuid,
                            TaskName = model.StepName,
                            BpId = model.BusinessProcessId,
                            BpName = model.BusinessName,
                            InstanceId = model.InstanceId,
                            InstanceName = model.InstanceName
                        };
                        TaskViewDetail taskViewDetailAudit = FormsAuditEventFactory.TaskViewDetail(HttpContext.Request.UserAgent, HttpContext.User.Identity, auditTaskModel);
                        // Record is used here instead of RecordSuccessOrFailure, so this event
                        // carries no error code.
                        taskViewDetailAudit.Record();
                    }
                }
                return View("AVSubmission", model);
            }
            ViewBag.HideHeader = true;
            return View("DataSubmission", model);
        }

        /// <summary>
        /// The ids are checked in a fixed order: resume id, then instance id, then submission id.
        /// The first non-empty one decides the result; if its form is missing or not modern, the
        /// method returns false without trying the remaining ids.
        /// </summary>
        private bool TryGetModernForm(string routingResumeId, int instanceId, int submissionId, out cf_forms modernForm)
        {
            if (string.IsNullOrEmpty(routingResumeId) == false)
            {
                var linkedForm = _FormRepo.GetFormFromResume(routingResumeId);
                if (linkedForm != null && linkedForm.form_type == FormType.ModernFormType)
                {
                    // GetFrame(1) logs the name of the method that called this one.
                    FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current, "Find modern form by routing resume id '" + routingResumeId + "'", new StackTrace().GetFrame(1).GetMethod().Name);
                    modernForm = linkedForm;
                    return true;
                }

                modernForm = null;
                return false;
            }

            if (instanceId != 0)
            {
                var linkedForm = _FormRepo.GetStartingFormFromInstance(instanceId);
                if (linkedForm != null && linkedForm.form_type == FormType.ModernFormType)
                {
                    FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current, $"Find modern form by instance id '{instanceId}'", new StackTrace().GetFrame(1).GetMethod().Name);
                    modernForm = linkedForm;
                    return true;
                }

                modernForm = null;
                return false;
            }

            if (submissionId != 0)
            {
                var linkedForm = _FormRepo.GetFormFromSubmission(submissionId);
                if (linkedForm != null && linkedForm.form_type == FormType.ModernFormType)
                {
                    FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current, $"Find modern form by submission id '{submissionId}'", new StackTrace().GetFrame(1).GetMethod().Name);
                    modernForm = linkedForm;
                    return true;
                }

                modernForm = null;
                return false;
            }

            // This is reached only when the resume id is empty and both numeric ids are 0.
            FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current, "Cannot find modern form because resume id, instance id, and submission id are all empty.", new StackTrace().GetFrame(1).GetMethod().Name);
            modernForm = null;
            return false;
        }

        /// <summary>
        /// A null errorCode records the view as a success; any code records it as a failure with
        /// that code.
        /// </summary>
        private void AuditTaskViewDetail(string routingResumeId, FormsErrorCode? errorCode = null)
        {
            Guid resumeIdGuid;
            // Nothing is audited when audit logging is off or the resume id is not a valid Guid.
            if (FormsAuditingService.Current.AuditEventLoggerEnabled &&
                string.IsNullOrEmpty(routingResumeId) == false &&
                Guid.TryParse(routingResumeId, out resumeIdGuid))
            {
                WorkerInstanceToResumeRepository workerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(FormsAppContext.Current);
                // If the resume Guid has no matching row, no audit event is written.
                cf_bp_worker_instnc_to_resume cf_bp_worker_instnc_to_resume = workerInstanceToResumeRepository.Find(resumeIdGuid);
                if (cf_bp_worker_instnc_to_resume != null)
                {
                    // Null-conditional access lets the audit go ahead when a related record is
                    // missing; the process and instance fields are then null, while the resume id
                    // and step name are still recorded.
                    cf_bp_main_instances instance = cf_bp_worker_instnc_to_resume.cf_bp_worker_instances?.cf_bp_main_instances;
                    var bp = instance?.cf_bp_processes?.cf_business_processes;

                    var auditTaskModel = new AuditTaskModel
                    {
                        ResumeId = resumeIdGuid,
                        TaskName = cf_bp_worker_instnc_to_resume.step_name,
                        BpId = bp?.bp_id,
                        BpName = bp?.name,
                        InstanceId = instance?.bp_instance_id,
                        InstanceName = instance?.title,
                    };

                    TaskViewDetail taskViewDetailAudit = FormsAuditEventFactory.TaskViewDetail(HttpContext.Request.UserAgent, HttpContext.User.Identity, auditTaskModel);
                    // The outcome is recorded as success or failure depending on errorCode.
                    taskViewDetailAudit.RecordSuccessOrFailure(errorCode);
                }
            }
        }
    }
}
