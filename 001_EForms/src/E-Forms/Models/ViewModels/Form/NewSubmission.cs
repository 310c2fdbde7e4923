/*
 * Builds the view model for a form submission page, either live (tied to the form's business
 * process) or as a preview. The live constructor finds the process for the form and caches the
 * form's identity and display values per process id in SubmissionCache. It reloads them from the
 * database only when no entry exists or the process was updated after the cached "lu" stamp.
 * PopulateForm then builds a FormSetting from those values, renders the HTML through
 * FormGenerator, and with friendly names also fills the locale, draft, honeypot, payment,
 * reCAPTCHA and current-user data. RetrievedFormData pairs a submission data set with a form
 * structure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Mvc;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using FormsDataObjects;
using FormsResource.Properties;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.FormulaParser;
using FormsModel.SharedContracts;
using Newtonsoft.Json;


namespace E_Forms.Models.ViewModels.Form
{
    public class NewSubmission : _BaseFormModel
    {
        /// <summary>
        /// Set to true only by the preview constructor, and read-only after construction.
        /// </summary>
        private readonly bool _isPreview;
        /// <summary>
        /// Assigned only in PopulateForm's friendly-name branch, so the user getters below need
        /// PopulateForm(true) to have run first.
        /// </summary>
        private cf_users _user;

        public bool IsPreview
        {
            get { return _isPreview; }
        }

        //submission module
        public string Locale { get; set; }
        public string DraftHtml { get; set; }
        public string Honeypot { get; set; }
        public string PaymentHtml { get; set; }
        public string RecaptchaHtml { get; set; }
        public bool IsSingleClickReCaptcha { get; set; }
        public string UniqueId { get; set; }

        public string TimeZone { get; set; }
        public string CSRFToken { get; set; }

        /// <summary>
        /// Live constructor: fills the inherited form values either from the database or from the
        /// per-process cache, then loads retained user data.
        /// </summary>
        public NewSubmission(int formId, int instanceId, UrlHelper urlHelper, string bodyRequestData, TempDataDictionary tempData) : base(urlHelper)
        {
            cf_bp_processes process = _BusinessRepo.GetProcessByFormIdMemoize(formId);
            var processId = process.process_id.ToString();
            var lastUpdateBpTime = (DateTime)_BusinessRepo.LastupdatedBPByProcessMemoize(process.process_id);
            BodyRequestData = bodyRequestData;
            
            // Reloads when the process has no cache entry or its last update is newer than the
            // stored stamp, e.g. cached 10:00 and process updated 10:05 reloads, while an update
            // at 09:55 reuses the cache.
            if (!SubmissionCache.Cached("_nsCache", processId) || lastUpdateBpTime > SubmissionCache.Get<DateTime>("_nsCache", processId, "lu"))
            {
                // The database context lives only for PopulateFormValues and is disposed before
                // the values are copied into the cache.
                using (_DB = new LFFormsEntities())
                {
                    FormId = formId;
                    InstanceId = instanceId;
                    PopulateFormValues();
                }

                // Read after the using block from the properties that PopulateFormValues just set.
                var formIdValues = GetFormIdValues(formId);
                var formValues = GetFormValues();
                // The three entries for a process are written under one lock so concurrent reloads
                // do not interleave their writes.
                lock (SubmissionCache._lock)
                {
                    FormsAppContext.RemoveContextFromBeingFreed();
                    SubmissionCache.Set("_nsCache", processId, "FormIdValues", formIdValues);
                    SubmissionCache.Set("_nsCache", processId, "FormValues", formValues);
                    // This stamp is the value compared against the process's last-update time on
                    // later requests.
                    SubmissionCache.Set("_nsCache", processId, "lu", lastUpdateBpTime);
                }
            }
            else
            {
                // Cache hit: restores identity and display values from the stored dictionaries
                // without opening a database context.
                var formIdValues = SubmissionCache.Get<Dictionary<string, object>>("_nsCache", processId, "FormIdValues");
                var formValues = SubmissionCache.Get<Dictionary<string, object>>("_nsCache", processId, "FormValues");
                SetFormId(formIdValues);
                PopulateFormValues(formValues);
            }

            // Runs on both paths, using the FormId and trigger step restored above.
            UserRetainCollection = RetrieveUserRetainedData(tempData, FormId, StepIdOfTriggerForm, "", 0);
        }

        private Dictionary<string, object> GetFormIdValues(int formId)
        {
            // These key names are the ones SetFormId receives on the cached path, so a renamed key
            // would break restoring that value.
            return new Dictionary<string, object>
            {
                { "formId", formId },
                { "stepId", StepIdOfTriggerForm },
                { "stepName", StepNameOfTriggerForm },
                { "processId", ProcessId },
                { "bpId", BusinessProcessId },
            };
        }

        private Dictionary<string, object> GetFormValues()
        {
            // Keys come from nameof, so each one matches its property name.
            return new Dictionary<string, object>
            {
                { nameof(FormUniqueId), FormUniqueId },
                { nameof(FormWidth), FormWidth },
                { nameof(FormWidthRaw), FormWidthRaw },
                { nameof(IsResponsive), IsResponsive },
                { nameof(LabelWidth), LabelWidth },
                { nameof(FormSaveMode), FormSaveMode },
                { nameof(IsTopLable), IsTopLable },
                { nameof(ValidationLevel), ValidationLevel },
                { nameof(FormScript), FormScript },
                { nameof(FormPreviewCss), FormPreviewCss },
                { nameof(FormCustomCss), FormCustomCss },
                { nameof(ThemeId), ThemeId },
                { nameof(FormCss), FormCss },
                { nameof(LookupRule), LookupRule },
            };
        }

        /// <summary>
        /// Preview constructor: reads the form directly, with no cache and no retained user data.
        /// </summary>
        public NewSubmission(int formId, string previewdata, UrlHelper urlHelper, string bodyRequestData) : base(urlHelper)
        {
            _isPreview = true;
            FormId = formId;
            PopulateFormValues();

            BodyRequestData = bodyRequestData;
        }

        public string GetEmail()
        {
            // A sid equal to this marker value is treated as anonymous and yields an empty email.
            return _user.sid != "NO_SID_002" ? _user.email : "";
        }

        public string GetUsername()
        {
            // JavaScriptStringEncode escapes the value for use inside a JavaScript string literal.
            return HttpUtility.JavaScriptStringEncode(_user.sid != "NO_SID_002" ? _user.username : FormsResource.Properties.Resources.STR_ANONYMOUS);
        }

        public string GetDisplayName()
        {
            return HttpUtility.JavaScriptStringEncode(_user.sid != "NO_SID_002" ? _user.GetDisplayName() : FormsResource.Properties.Resources.STR_ANONYMOUS);
        }

        public string GetUserSid()
        {
            return HttpUtility.JavaScriptStringEncode(_user.sid);
        }

        public string GetFormServer()
        {
            return HttpUtility.JavaScriptStringEncode(FormsAppContext.Current.OptionRepository.GetFormsServerForEmail());
        }

        public string GetBlockedFileExtension()
        {
            // Returned as-is, unlike the encoded getters above.
            return FormsAppContext.Current.OptionRepository.GetFileExtensionBlockingList();
        }

        public string GetAllowedFileExtension()
        {
            return FormsAppContext.Current.OptionRepository.GetFileExtensionAllowingList();
        }



        public MvcHtmlString PopulateForm(bool IsFriendlyName = false, HttpRequestBase request = null)
        {
            // Starts at step 1; live mode replaces it with the trigger step below.
            var formSetting = new FormSetting()
            {
                FormId = FormId,
                StepId = 1, //There will be only step 1 template for web form with BP.
                FormUniqueId = FormUniqueId,
            };

            // preview mode
            if (_isPreview)
            {
                // Preview keeps StepId 1 and sets no process or step name.
                formSetting.IsPreview = true;
                formSetting.FormMode = FormSetting.Mode.Preview;
            }
            else // live data
            {
                formSetting.ProcessId = ProcessId;
                formSetting.StepId = StepIdOfTriggerForm;
                formSetting.StepName = StepNameOfTriggerForm;
            }
            var fgenerator = new FormGenerator();
            // Passes the current request from HttpContext.Current.
            var html = fgenerator.PopulateForm(formSetting, false, IsFriendlyName, HttpContext.Current.Request, UserRetainCollection);
            if (IsFriendlyName)
            {
                //This Locale is used by frontend.
                Locale = formSetting.locale;
                DraftHtml = fgenerator.GetDraftHtml();
                Honeypot = fgenerator.GenerateHoneypotCaptcha();
                // Looks up the user by the Sid on formSetting after rendering.
                _user = FormsAppContext.Current.UserRepository.GetSingleUserBySidMemoize(formSetting.Sid);
                PaymentHtml = fgenerator.GetPaymentHtml(false);
                RecaptchaHtml = fgenerator.GetReCaptcha(true);
                IsSingleClickReCaptcha = fgenerator.IsSingleClickReCaptcha(false);
                UniqueId = fgenerator.UniqueId;
            }
            // Runs in both modes, whether or not friendly names were requested.
            TimeZone = FormsAppContext.Current.BusinessProcessRepository.GetTimeZoneByProcessIdMemoize(ProcessId);
            return MvcHtmlString.Create(html);
        }
    }

    public class RetrievedFormData
    {
        public SubmissionDataSet RetrievedData { get; set; }
        public QuaraZo.Api.DataContract.Form FormDataStructure { get; set; }
    }
}
