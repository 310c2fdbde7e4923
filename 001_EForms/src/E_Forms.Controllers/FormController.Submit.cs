using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using E_Forms.Infrastructure;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using PaymentServices;
using WebCommonCtrls;

namespace E_Forms.Controllers
{
    /// <summary>The thank-you page's option: a draft was saved (0), or the form was submitted (1).</summary>
    public enum Thanks_MetaState
    {
        FalseNotCompleted = 0,
        TrueSubmitted = 1
    }

    /// <summary>What FormController's Submit uses around the submission: reCAPTCHA, payment, audit, the referrer and the page's memory.</summary>
    public partial class FormController
    {
        /// <summary>
        /// Whether the reCAPTCHA answer posted with the form ("g-recaptcha-response") is accepted by the reCAPTCHA service
        /// for the site's secret key (cf_settings.GetRecaptchaSecretKey), at the address the appSetting "ReCaptchaVerifyUrl"
        /// names (Google's by default). No answer, or no answer from the service, is not valid.
        /// </summary>
        private bool HasValidReCaptcha(FormCollection collection)
        {
            string response = collection["g-recaptcha-response"];
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }
            try
            {
                string url = System.Configuration.ConfigurationManager.AppSettings["ReCaptchaVerifyUrl"] ?? "https://www.google.com/recaptcha/api/siteverify";
                string secret = cf_settings.GetRecaptchaSecretKey(FormsAppContext.Current)?.setting ?? "";
                using (var client = new WebClient())
                {
                    var answer = client.UploadValues(url, new System.Collections.Specialized.NameValueCollection { { "secret", secret }, { "response", response } });
                    return (bool?)JObject.Parse(System.Text.Encoding.UTF8.GetString(answer))["success"] == true;
                }
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                return false;
            }
        }

        /// <summary>
        /// The payment the form's gateway takes for the submission: the amount of the form's amount variable (else the
        /// amount the form was shown with), in the gateway's currency, charged with the payment method the page posted
        /// ("payment_method_nonce"); its status and transaction are what the gateway answered.
        /// </summary>
        private PaymentParams SetPaymentRequestParams(FormCollection collection, FormDataSet formData, SubmissionAttributeData[] attributes)
        {
            payment_gateway config = _OptionRepo.GetPaymentGateway(int.Parse(formData.selectedPaymentGateway));
            string amountText = attributes.Where(a => formData.paymentAmountVariable.HasValue && a.AttributeId == formData.paymentAmountVariable.Value)
                .Select(a => a.Value).FirstOrDefault() ?? formData._paymentAmount;
            decimal amount;
            decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
            PaymentService gateway;
            if (config.gateway_type == PaymentGateway.AuthorizeDotNet)
            {
                AuthorizeNetGateWay.SetAuthorizeNetMerchantAuthentication(config.is_sandbox, config.merchant_id, config.api_login_key, config.transaction_key);
                gateway = AuthorizeNetGateWay.Current;
            }
            else
            {
                PayPalBraintreeGateway.SetPayPalBraintreeGateway(config.is_sandbox, config.merchant_id, config.public_key, config.private_key);
                gateway = PayPalBraintreeGateway.Current;
            }
            PaymentResult result = gateway.Charge(amount, config.currency, collection["payment_method_nonce"]);
            if (!result.IsPaid)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Custom, result.Message);
            }
            return new PaymentParams { Amount = amount, Currency = config.currency, Gateway = config.gateway_type.ToString(), Status = result.Message, TransactionId = result.TransactionId };
        }

        /// <summary>Audits a submission of the start form (or its draft) refused to a user who may not start the process.</summary>
        private void AuditNewSubmissionNoAuthority(cf_business_processes businessProcess, cf_bp_steps step, bool isSaveDraft, FormsErrorCode errorCode)
        {
            AuditTask(null, step?.step_id, step?.name, isSaveDraft ? NoTranslateAction.SaveDraft : NoTranslateAction.Submit, businessProcess?.bp_id, businessProcess?.name, null, errorCode);
        }

        /// <summary>Audits an action on a task (or its draft) refused to a user the task is not meant for.</summary>
        private void AuditUserTaskNoAuthority(bool isSaveDraft, string resumeId, string action, string comments, FormsErrorCode errorCode)
        {
            Guid resume;
            cf_bp_worker_instnc_to_resume task = Guid.TryParse(resumeId, out resume)
                ? new Forms.Persistence.EntityFramework.Repositories.WorkerInstanceToResumeRepository(FormsAppContext.Current).Find(resume) : null;
            var instance = task?.cf_bp_worker_instances?.cf_bp_main_instances;
            var bp = instance?.cf_bp_processes?.cf_business_processes;
            AuditTask(task == null ? (Guid?)null : resume, null, task?.step_name, isSaveDraft ? NoTranslateAction.SaveDraft : action, bp?.bp_id, bp?.name, instance, errorCode);
        }

        /// <summary>Audits the draft <paramref name="modelSubmit"/> saved of the step <paramref name="routingStep"/>.</summary>
        private void AuditDraftSave(RoutingStep routingStep, Models.ViewModels.Form.Submit modelSubmit, int businessProcessId)
        {
            var bp = _BusinessRepo.GetBusinessProcessByBpIdMemoize(businessProcessId);
            Guid resume;
            AuditTask(Guid.TryParse(modelSubmit.RoutingResumeId, out resume) ? resume : (Guid?)null, routingStep?.FlowObject?.StepId, routingStep?.FlowObject?.Name,
                NoTranslateAction.SaveDraft, businessProcessId, bp?.name, null, null);
        }

        private void AuditTask(Guid? resumeId, int? stepId, string stepName, string action, int? bpId, string bpName, cf_bp_main_instances instance, FormsErrorCode? errorCode)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var task = new AuditTaskCompleteModel
            {
                ResumeId = resumeId, TaskName = stepName, StepId = stepId, StepName = stepName, Action = action,
                BpId = bpId, BpName = bpName, InstanceId = instance?.bp_instance_id, InstanceName = instance?.title
            };
            FormsAuditEventFactory.TaskComplete(HttpContext.Request.UserAgent, HttpContext.User.Identity, task).RecordSuccessOrFailure(errorCode);
        }

        private static class NoTranslateAction
        {
            public const string Submit = "Submit";
            public const string SaveDraft = "SaveDraft";
        }

        /// <summary>The controller (<paramref name="key"/>) and action of the page the form was posted from (the referrer's path).</summary>
        private void GetUrlReferrer(out string key, out string action)
        {
            string[] segments = (Request.UrlReferrer?.AbsolutePath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            action = segments.Length > 0 ? segments[segments.Length - 1] : string.Empty;
            key = segments.Length > 1 ? segments[segments.Length - 2] : string.Empty;
        }

        /// <summary>Keeps <paramref name="message"/> for the next page the user is sent to (TempData "DisplayInformation").</summary>
        private void DisplayInformation(string message)
        {
            TempData["DisplayInformation"] = message;
        }

        /// <summary>Forgets what the lookups gave the page <paramref name="uqid"/>, which is submitted.</summary>
        private void ClearMemory(string uqid)
        {
            if (!string.IsNullOrEmpty(uqid) && System.Web.HttpContext.Current != null)
            {
                SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User)).LookupValues.Remove(uqid);
            }
        }

        /// <summary>
        /// Opens the draft <paramref name="submissionId"/> of form <paramref name="formId"/> again for its owner to go on with
        /// (the link of the draft's thank-you page and mail): the signed-in user's own draft of that form only.
        /// </summary>
        public ActionResult Resume(int formId, int submissionId)
        {
            var draft = FormsAppContext.Current.GetPersistenceContext().cf_submissions.OfType<cf_form_submissions>().FirstOrDefault(s => s.submission_id == submissionId);
            if (draft == null || draft.status != (int)QuaraZo.SharedServices.DataContracts.SubmissionStatus.DRAFT || draft.cf_bp_step_form_mapping?.form_id != formId)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DraftNotExists);
            }
            var identity = HttpContext.User.Identity as ObnevioIdentity;
            if (identity == null || draft.cf_user_snapshot?.user_id != identity.UserId)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DraftOfAnotherUser);
            }
            return PartialView("ResumeSubmission", new Models.ViewModels.Form.ResumeSubmission(formId, submissionId, Url.Action("Inbox", "Home"), Url, TempData));
        }

        /// <summary>Writes to the forms log (debug) that a form was posted: its unique id, action and the names of the values posted.</summary>
        private void LogSubmittedForm(FormCollection collection)
        {
            FormsLoggingService.Current.LogDebugInfo(FormsAppContext.Current,
                string.Format("Form {0} posted ({1}): {2}", collection["uqid"], collection["action"], string.Join(",", collection.AllKeys)), "Submit");
        }
    }
}
