/*
 * Serves the page shown after a form is submitted and a printable action-history page for a
 * process instance, plus private helpers for process lookup, the connected user, an answers panel
 * and print authorization. ShowFormSubmission needs a "SubAuthKey" cookie and passes it with the
 * URL key to VerifySubmitAuth, giving it a wait budget taken from the routing-engine option, then
 * renders either the modern form renderer or the SubmissionSummary view. PrintActionHistory runs
 * CheckPrintAuth first, then serializes the instance history into ViewBag. SetAnswersModel fills
 * ViewBag answers entries from stored options and the process's own settings.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using System.Web.Mvc;
using System.Web.SessionState;
using DevTrends.MvcDonutCaching;
using Forms.Persistence.EntityFramework.Repositories;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.Form;
using E_Forms.Models.ViewModels.ModernForm;
using FormController = E_Forms.Controllers.FormController;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        public ViewResult ShowFormSubmission(string authKey)
        {
            // check if the auth key in url match the auth key in cookie.
            HttpCookie subAuthKeyCookie = Request.Cookies["SubAuthKey"];
            // A missing cookie throws before any other work; an empty cookie value still passes
            // here and is left to VerifySubmitAuth to judge.
            if (subAuthKeyCookie == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E504000).AddDataToError(Resources.WRN_NO_SUBMISSION_AUTH_KEY, nameof(FormController.ShowFormSubmission));
            }

            var subAuthKey = subAuthKeyCookie.Value;
            SetApprovalSettings();

            FormDataSet formData;

            var currentUser = ObnevioIdentity.CreateCommonIdentity(HttpContext.User);

            var maxWaitForRoutingEngineTimeoutString = FormsAppContext.Current.OptionRepository.GetMaxSecondsWaitForRoutingEngineToProcessForm();
            int maxWaitForRoutingEngineTimeout = 50;
            // The option arrives as a string, and a failed TryParse sets the out value to 0, so
            // the default of 50 has to be assigned again below.
            if (!int.TryParse(maxWaitForRoutingEngineTimeoutString, out maxWaitForRoutingEngineTimeout))
            {
                maxWaitForRoutingEngineTimeout = 50;
            }

            // The wait passed is twice the configured seconds: an option of "30" gives 60, and the
            // default gives 100. VerifySubmitAuth returns the submission whose ids drive both
            // views below.
            var submission = VerifySubmitAuth(authKey, subAuthKey, currentUser, out formData, maxWaitForRoutingEngineTimeout * 2);

            ObnevioIdentity lfidenity = HttpContext.User.Identity as ObnevioIdentity;
            // Falls back to the built-in anonymous user when the identity is not an
            // ObnevioIdentity.
            var userId = lfidenity != null ? lfidenity.UserId : BuiltInUsers.ANONYMOUS;
            ViewBag.Title = Resources.STR_SUBMISSION_COMPLETED_TITLE;

            cf_forms modernForm;
            // Whether a modern form is found for this submission id decides the view: modern forms
            // use the shared renderer with no timeout, others get an Approval model in
            // SubmissionSummary.
            if (TryGetModernForm(null, 0, submission.submission_id, out modernForm))
            {
                var renderer = new ModernFormRendererModel(modernForm.form_id);
                renderer.RetrieveFormInfoFromSubmission(submission.submission_id, submission.cf_bp_main_instances.bp_instance_id, userId, string.Empty, true);
                ViewBag.authKey = authKey;
                ViewBag.Timeout = null;
                return View("~/Views/ModernForm/ModernFormRenderer.cshtml", renderer);
            }
            else
            {
                var model = new Approval(submission.submission_id, submission.cf_bp_main_instances.bp_instance_id, userId, "", Url, true, false);
                ViewBag.includeCommonAppCss = true;
                ViewBag.showPowerBy = true;

                ViewBag.authKey = authKey;

                return View("SubmissionSummary", model);
            }
        }

        [ValidateInput(false)]
        public ActionResult PrintActionHistory(int bpInstanceId, string authkey, string timezone, string dateTimeFormat, int? actionHistoryLimit, string actionHistoryTitle)
        {
            // Issue 1211181: Adding authkey here to prevent Server-side authorization bypassing
            // Because we only know the case where we access to print action history function is facility owner and staff,
            // adding submission check is meaningless for now.
            string uKey = Guid.NewGuid().ToString();
            // CheckPrintAuth throws when the key does not grant access, so nothing below runs. The
            // fresh uKey is only used if the token has no session yet.
            CheckPrintAuth(authkey, bpInstanceId, uKey);

            var context = new QuaraZo.SharedServices.QueryServices.WebApiContext(FormsAppContext.Current) { CurrentLogonUserStub = new LfFormsUser(FormsAppContext.Current) };
            context.UrlHelper = new System.Web.Http.Routing.UrlHelper();
            // The Web API URL helper takes its request from the "MS_HttpRequestMessage" item of
            // the current HttpContext.
            context.UrlHelper.Request = (System.Net.Http.HttpRequestMessage)System.Web.HttpContext.Current.Items["MS_HttpRequestMessage"];

            // An empty or null timezone falls back to the server's stored time zone; an id unknown
            // to FindSystemTimeZoneById makes it throw.
            if (String.IsNullOrEmpty(timezone))
            {
                timezone = cf_options.RetrieveServerTimeZone(context.AppContext);
            }
            context.CurrentLogonUserStub.SetTimeZone(TimeZoneInfo.FindSystemTimeZoneById(timezone));

            string fetched = JsonConvert.SerializeObject(
                new InstanceServices(context, "all", "all", "hide")
                    .Get(bpInstanceId, int.MaxValue, 0));

            // Issue #1184103 OWASP: Validated Query around String
            ViewBag.InstanceQueryInjection = fetched.Replace("<", "&lt;").Replace(">", "&gt;");
            ViewBag.InstanceId = bpInstanceId;
            ViewBag.Timezone = timezone;
            ViewBag.DateTimeFormat = dateTimeFormat;
            ViewBag.Title = Resources.STR_ACTION_HISTORY;
            ViewBag.ActionHistoryLimit = actionHistoryLimit;

            // Stored as the string "True" when no title was passed and "False" otherwise, as
            // bool.ToString produces.
            ViewBag.UseLegacyActionHistoryTitle = (actionHistoryTitle == null).ToString();
            ViewBag.ActionHistoryTitle = actionHistoryTitle;
            return PartialView("_PrintActionHistory");
        }

        [NonAction]
        private cf_bp_steps GetFirstMessageStartFromForm(cf_forms f)
        {
            // find relative bp
            if (f == null)
            {
                // A null form and a form with no linked process fail with different error codes.
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E533100);
            }

            var bp = this._BusinessRepo.GetProcessByFormId(f.form_id);
            if (bp == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E533103);
            }

            // then get the message start
            return bp.GetFirstMessageStartEventByTriggerForm(f);
        }

        //added to excapte context current user in IIS
        [NonAction]
        private cf_users GetConnectedUser()
        {
            // Users without an ObnevioIdentity are looked up as the built-in anonymous user.
            if (HttpContext.User.Identity is ObnevioIdentity)
            {
                return this._UserRepo.GetSingleUserByIdMemoize(((ObnevioIdentity)HttpContext.User.Identity).UserId);
            }
            else
            {
                return this._UserRepo.GetSingleUserByIdMemoize(BuiltInUsers.ANONYMOUS);
            }
        }
        [NonAction]
        private void SetAnswersModel(cf_business_processes bp, string mode)
        {
            var info = new AnswersModelInfo()
            {
                Visible = false
            };
            // "1p" is a comma-separated list; any entry equal to "na" ignoring case (e.g. "x,NA")
            // skips the lookup, leaving the panel hidden with no base URL.
            string fulliframe = Request["1p"];
            if (string.IsNullOrEmpty(fulliframe) || fulliframe.Split(',').Where(i => i.ToLower() == "na").FirstOrDefault() == null)
            {
                try
                {
                    IOptionRepository optionRepo = new Forms.Persistence.EntityFramework.Repositories.OptionRepository(FormsAppContext.Current);
                    var answersSrvURL = optionRepo.GetAnswersServerURL();
                    string protocol = optionRepo.GetAnswersSSL() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                    var answersGrpId = bp.faq_group_id;
                    var answersGrpName = bp.faq_group_name;
                    var answersOpt = bp.faq_options;
                    if (!string.IsNullOrEmpty(answersSrvURL))
                    {
                        if (answersSrvURL.StartsWith("//", StringComparison.OrdinalIgnoreCase)) // "//xyz"
                        {
                            answersSrvURL = protocol + ":" + answersSrvURL;
                        }

                        // The panel is visible only when the process's faq option is not None and
                        // the mode is not "preview".
                        info = new AnswersModelInfo()
                        {
                            BaseUri = answersSrvURL,
                            GroupId = answersGrpId,
                            GroupName = answersGrpName,
                            Visible = answersOpt != faq_options.None && mode != "preview" //(cf_business_processes.faq_options.None/ 0) indicates faq Not Visible, while true to enable AnswersCount on Start event
                        };
                    }
                    else
                    {
                        // With no server URL configured, visibility stays false and the base URL
                        // is set to empty.
                        info.BaseUri = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed, so the page still renders with the
                    // defaults set above.
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                }
            }

            ViewBag.AnswersVisible = info.Visible;
            ViewBag.AnswersURL = info.BaseUri;
            // The group name is encoded as a JavaScript string literal for use inside script.
            ViewBag.AnswersGroupName = System.Web.HttpUtility.JavaScriptStringEncode(info.GroupName);
            ViewBag.AnswersGroupId = info.GroupId;
        }

        [NonAction]
        // super admin, admin, facility owner and staff can view history & approval print page.
        private void CheckPrintAuth(string authkey, int bpInstanceId, string uKey)
        {
            Guid tid;
            cf_stl_access_tokens stl = null;

            // A key that does not parse as a GUID leaves the token null, which is rejected below.
            if (Guid.TryParse(authkey, out tid))
            {
                stl = new STLTokenRepository(FormsAppContext.Current).Find(tid);
            }

            // The token's value must equal the instance id as text (value "42" for instance 42),
            // and if a session is already attached its auth code must match the key ignoring case.
            if (stl == null || stl.value != bpInstanceId.ToString() || (stl.cf_sessions != null && stl.cf_sessions.auth_code.ToString().ToUpper() != authkey.ToUpper()))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }

            // On first use the token gets the session GetByAuthCode returns for uKey, and the
            // change is committed. A failure here is logged, not rethrown, so access is still
            // granted.
            if (stl.cf_sessions == null)
            {
                try
                {
                    stl.cf_sessions = cf_sessions.GetByAuthCode(FormsAppContext.Current, uKey);

                    FormsAppContext.Current.Commit();
                }
                catch (Exception ex)
                {
                    // Issue #1211302
                    // Somehow there are some cases manager lost the control of the session,
                    // we need to have something to allow them to access the page without breaking the StateServer limitation.

                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                }
            }
        }
    }
}
