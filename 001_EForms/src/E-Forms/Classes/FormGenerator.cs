/*
 * Holds the per-request state for rendering a form and fills it from a FormSetting and the current
 * HTTP request. Initialize first copies request data into the setting, because the user lookup
 * depends on the SID it sets. It then loads any submission or resumed worker instance, which can
 * replace the process and routing ids and set the routing button texts, lock mode and comment
 * visibility. _FormEntity loads the form entity with its fields lazily through a shared cache
 * keyed by form id. FindField, FindFieldByAttributeId and GetPaginationOptions all read through
 * that property, so _formId must be set before any of them runs.
 */
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using FormsModel.SharedContracts;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.XPath;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        /// <summary>
        /// Built in Initialize from the preview JSON when one is supplied, otherwise from the form
        /// id alone.
        /// </summary>
        protected QuaraZo.Api.DataContract.Form _form;
        protected int _formId;
        protected string _formUniqueId;
        protected int _processId { get; set; }
        private string _processName { get; set; }
        protected int _routingInstanceId { get; set; }
        private int _workerInstanceId { get; set; }
        private string _routingResumeId { get; set; }
        protected string _routingStepName { get; set; }

        protected string _submitBtnText { get; set; }
        protected bool _submitBtnSelected { get; set; }
        private string _saveBtnText { get; set; }
        protected string _approveBtnText { get; set; }
        protected bool _approveBtnSelected { get; set; }
        protected string _rejectBtnText { get; set; }
        protected bool _rejectBtnSelected { get; set; }
        protected bool _showRoutingButtons { get; set; }
        protected List<QuaraZo.Api.DataContract.ActionButton> _actionButtons { get; set; }
        protected QuaraZo.Api.DataContract.Field _token;
        /// <summary>
        /// Stays 0 when the form has no pagination options, and style 0 still allows pagination
        /// buttons.
        /// </summary>
        private int _paginationStyle;
        private bool _noPageBreak;

        protected cf_submissions _submission;
        protected bool _isEditingMode;

        /// <summary>
        /// True in performance dashboard mode without a resume id, in unpublished process mode, or
        /// when the resumed step is locked.
        /// </summary>
        protected bool _isLockMode;

        protected bool _AllSectionsReadOnly;

        private bool _appendFormData;

        /// <summary>
        /// Looked up by the SID from the request settings; anonymous requests resolve the
        /// placeholder SID "NO_SID_002".
        /// </summary>
        private cf_users LogonUser;

        protected bool _isUserAuthenticated;
        protected bool _isPublicUserDownloadEnabled;
        protected bool _allowSaveDraftBtnForTaskReview { get; set; }

        protected string _timezone { get; set; }

        private string _redirectUrl { get; set; }

        protected bool _hideDownloadUrl;

        private int _maxId;

        protected FormSetting.Mode _formMode;

        /// <summary>
        /// Set only when a worker instance is resumed: Show when routing buttons are shown,
        /// otherwise Hide.
        /// </summary>
        internal HideShowDisabled _commentSection;
        private List<int> _autoPopulatedCurrentUser;
        private Dictionary<string, FieldValue> _fieldsReadonly;
        protected XmlDocument _previousXml;

        protected bool _IsCurrentFieldInReadOnlySection { get; set; }
        private XmlDocument _draftRootSubmissionXml;
        private string _jsonDataAfterForm;
        private string _ApplicationPath;
        private bool _isThemePreview;
        private string _rootUrl;
        private string _locale;
        internal bool _isSecureConnection;
        protected QuaraZo.CommonUtils.CommonIdentity _Identity;
        private bool _isRequestValidated;
        private bool _useRetainSubmissionData;
        private NameValueCollection _retainCollection;
        private string formsServerUrl;
        protected string _blockedFileExtension;
        protected string _allowedFileExtension;
        protected int _globalMaxFileSize;
        protected bool _isModernForm;

        /// <summary>
        /// The instance keeps the first entity it reads, so later form updates are not seen by this
        /// generator.
        /// </summary>
        internal cf_forms _FormEntity
        {
            get
            {
                if (_formEntity == null)
                {

                    // The update date is fetched each time the local copy is empty and is compared
                    // with the "lu" entry. For example, if the cache holds 10:00 and the form was
                    // updated at 10:05, the entity is reloaded.
                    var formUpdateDate = FormsAppContext.Current.FormRepository.GetDateUpdatedByFormIdMemoize(_formId).Value;
                    if (!SubmissionCache.Cached("_feCache", _formId.ToString()) || formUpdateDate > SubmissionCache.Get<DateTime>("_feCache", _formId.ToString(), "lu"))
                    {
                        // The entity is loaded outside the lock, so two requests may both load it
                        // and the later write wins.
                        var formEntity = FormsAppContext.Current.FormRepository.FindIncludingOptimized(_formId, f => f.cf_fields);
                        // Both entries are written under the shared lock so that "fe" and "lu" are
                        // stored together for this form id.
                        lock (SubmissionCache._lock)
                        {
                            FormsAppContext.RemoveContextFromBeingFreed();

                            SubmissionCache.Set("_feCache", _formId.ToString(), "fe", formEntity);
                            SubmissionCache.Set("_feCache", _formId.ToString(), "lu", formUpdateDate);
                        }
                    }
                    // Reads the entity back from the cache rather than using the local load, so a
                    // newer copy written by another thread is the one used.
                    _formEntity = SubmissionCache.Get<cf_forms>("_feCache", _formId.ToString(), "fe");
                }
                return _formEntity;
            }
        }

        private cf_forms _formEntity;
        private Dictionary<int, cf_fields> _fieldCache;

        /// <summary>
        /// Seeds a dictionary from the entity's fields by field_id; ToDictionary throws if two
        /// fields share an id. A miss falls back to the entity's own FindField, and that result,
        /// even null, is cached and returned.
        /// </summary>
        protected cf_fields FindField(int field_id)
        {
            if (_fieldCache == null)
            {
                _fieldCache = _FormEntity.cf_fields.ToDictionary(f => f.field_id);
            }

            if (_fieldCache.Keys.Contains(field_id))
            {
                return _fieldCache[field_id];
            }

            var field = _FormEntity.FindField(field_id);
            _fieldCache.Add(field_id, field);
            return _fieldCache[field_id];
        }

        /// <summary>
        /// Scans the cached fields in order and returns the first one with the attribute id, or
        /// null. Unlike FindField it does not fall back to a lookup on the entity.
        /// </summary>
        private cf_fields FindFieldByAttributeId(int attr_id)
        {
            if (_fieldCache == null)
            {
                _fieldCache = _FormEntity.cf_fields.ToDictionary(f => f.field_id);
            }
            return _fieldCache.FirstOrDefault(i => i.Value.attribute_id == attr_id).Value;
        }

        private System.Data.DataSet _resultSet;

        protected Dictionary<string, object> _defaultFormSettings;
        protected XmlDocument _routingXml
        {
            get { return _routingXmlInternal; }
            // A non-null document also rebuilds the navigator. Assigning null clears the document
            // but leaves the last navigator in place.
            set
            {
                _routingXmlInternal = value;
                if (value != null)
                {
                    _routingXmlNavigator = value.CreateNavigator();
                }
            }
        }
        private XmlDocument _routingXmlInternal;
        private XPathNavigator _routingXmlNavigator;
        private XmlDocument _routingXmlWithoutRetainData;

        /// <summary>
        /// Maps only the exact values 25, 50, 75 and 100 to CSS classes. Any other value, such as
        /// 60, returns null, as does a missing value.
        /// </summary>
        private string LookupSizeClass(int? size)
        {
            if (!size.HasValue)
            {
                return null;
            }

            switch (size)
            {
                case 25:
                    return "cf-small";
                case 50:
                    return "cf-medium";
                case 75:
                    return "cf-large";
                case 100:
                    return "cf-xlarge";
            }

            return null;
        }

        /// <summary>
        /// Authenticated users get their SID from the identity, which is cast to ObnevioIdentity.
        /// Anonymous users get the placeholder SID, except in performance dashboard mode when a SID
        /// is already set. The locale comes from the session's "Culture" entry when a session
        /// exists, otherwise from the thread's culture.
        /// </summary>
        private void PopulateRequestFormSettings(FormSetting setting, HttpContext context)
        {
            if (context.User.Identity.IsAuthenticated) // user authenticated
            {
                setting.Sid = ((QuaraZo.CommonUtils.ObnevioIdentity)context.User.Identity).SID;
            }
            else if ((setting.FormMode != FormSetting.Mode.PerformanceDashboard) || string.IsNullOrEmpty(setting.Sid))
            {
                setting.Sid = "NO_SID_002";
            }

            setting.identity = ObnevioIdentity.CreateCommonIdentity(context.User);

            setting.rootUrl = System.Web.VirtualPathUtility.ToAbsolute("~");
            setting.ApplicationPath = QuaraZo.CommonUtils.GetHostHelper.GetHost(FormsAppContext.Current, context.Request);
            setting.isSecureConnection = context.Request.IsSecureConnection;
            setting.locale = (HttpContext.Current.Session != null) ? ((CultureInfo)HttpContext.Current.Session["Culture"]).Name : Thread.CurrentThread.CurrentCulture.Name;
        }

        /// <summary>
        /// The order matters: the request settings give the SID for LogonUser, and _formId must be
        /// set before GetPaginationOptions reads _FormEntity. When prevXml is true, _previousXml is
        /// filled as well.
        /// </summary>
        protected void Initialize(FormSetting formSetting, bool prevXml, NameValueCollection retainCollection)
        {
            PopulateRequestFormSettings(formSetting, System.Web.HttpContext.Current);

            UniqueId = formSetting.uniqueId ?? System.Guid.NewGuid().ToString();
            LogonUser = FormsAppContext.Current.UserRepository.GetSingleUserBySidMemoize(formSetting.Sid);
            _formId = formSetting.FormId;
            // A missing unique id falls back to the empty GUID string.
            _formUniqueId = (formSetting.FormUniqueId) ?? System.Guid.Empty.ToString();
            if (!string.IsNullOrEmpty(formSetting.previewForm))
            {
                _form = QuaraZo.Api.DataContract.Form.CreateFromJsonString(formSetting.previewForm);
            }
            else
            {
                _form = new QuaraZo.Api.DataContract.Form(_formId);
            }

            GetPaginationOptions();

            _formMode = formSetting.FormMode;
            _wfStepNum = formSetting.StepId;
            _routingStepName = formSetting.StepName;
            _routingInstanceId = formSetting.RoutingInstanceId;
            _processId = formSetting.ProcessId;
            _useRetainSubmissionData = (retainCollection != null);
            _retainCollection = retainCollection;
            formsServerUrl = FormsAppContext.Current.OptionRepository.GetFormsServerForEmail();
            _blockedFileExtension = HttpUtility.HtmlEncode(FormsAppContext.Current.OptionRepository.GetFileExtensionBlockingList());
            _allowedFileExtension = HttpUtility.HtmlEncode(FormsAppContext.Current.OptionRepository.GetFileExtensionAllowingList());
            _globalMaxFileSize = FormsAppContext.Current.OptionRepository.GetFileMaxSize();
            cf_bp_worker_instnc_to_resume workerInstanceToResume = null;

            // A positive submission id must load, otherwise SUBMISSION_NOT_LOADED is thrown. Its
            // main instance, if any, supplies the process and routing ids, and its first resume
            // record becomes the worker instance.
            if (formSetting.SubmissionId != 0 && formSetting.SubmissionId > 0)
            {
                _submission = FormsAppContext.Current.BusinessProcessRepository.FindSubmissionBySubmissionId(formSetting.SubmissionId);
                if (_submission == null)
                {
                    throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.SUBMISSION_NOT_LOADED);
                }
                if (_submission.cf_bp_main_instances != null)
                {
                    _processId = _submission.cf_bp_main_instances.process_id;
                    _routingInstanceId = _submission.cf_bp_main_instances.bp_instance_id;
                }
                workerInstanceToResume = _submission.cf_bp_worker_instnc_to_resume.FirstOrDefault();
            }
            // A resume id replaces any worker instance taken from the submission. Only an
            // access-denied error outside performance dashboard mode is rethrown, and only when
            // the user also lacks dashboard view access to the process; other errors are not
            // thrown here.
            if (formSetting.RoutingResumeId != null)
            {
                QuaraZo.CommonUtils.Exceptions.LFFormsException exceptionFromFetching;
                workerInstanceToResume = FormsAppContext.Current.WorkerInstanceToResumeRepository.GetandVerifyWorkerInstanceToResume(formSetting.RoutingResumeId, this.LogonUser.user_id, out exceptionFromFetching);
                if (exceptionFromFetching != null)
                {
                    if (exceptionFromFetching.GetErrorCode() == FormsErrorCode.ACCESS_DENIED &&
                        formSetting.FormMode != FormSetting.Mode.PerformanceDashboard)
                    {
                        if (!LfFormsRoles.Current.HasDashboardViewAccess(FormsAppContext.Current,
                                    workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value,
                                    QuaraZo.EntityModels.DashboardType.PerformanceDashboard))
                        {
                            throw exceptionFromFetching;
                        }
                    }
                }
            }
            // For an inactive process (is_activated not 1), a user who is not an activity history
            // viewer gets the UnpublishedProcess flag added and the Lock flag removed.
            if (formSetting.FormMode != FormSetting.Mode.PerformanceDashboard && workerInstanceToResume != null && workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.cf_business_processes.is_activated != 1)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ActivityHistoryViewer,
                            workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value,
                            TenantScope.Process))
                {
                    formSetting.FormMode = formSetting.FormMode | FormSetting.Mode.UnpublishedProcess;
                    formSetting.FormMode = formSetting.FormMode & ~FormSetting.Mode.Lock;
                }
            }

            bool disableCompletionButton = false;
            if (workerInstanceToResume != null)
            {
                cf_bp_worker_instances workerInstance = workerInstanceToResume.cf_bp_worker_instances;
                _workerInstanceId = workerInstance.instance_id;
                _routingInstanceId = workerInstance.bp_instance_id;
                _processId = workerInstance.current_process_id;

                var flowObj = (UserTask)RoutingStep.GetObjectFromDb(workerInstance.cf_bp_steps).FlowObject;
                _actionButtons = flowObj.GetEnabledValidButtons();
                // Submit, approve and reject texts are HTML-encoded unless _isModernForm is set.
                // The save text and step name are always encoded.
                _submitBtnText = _isModernForm ? flowObj.SubmitButtonText : HttpUtility.HtmlEncode(flowObj.SubmitButtonText);
                _submitBtnSelected = flowObj.SubmitButtonSelected;
                _saveBtnText = HttpUtility.HtmlEncode(flowObj.SaveButtonText);
                _approveBtnText = _isModernForm ? flowObj.ApproveButtonText : HttpUtility.HtmlEncode(flowObj.ApproveButtonText);
                _approveBtnSelected = flowObj.ApproveButtonSelected;
                _rejectBtnText = _isModernForm ? flowObj.RejectButtonText : HttpUtility.HtmlEncode(flowObj.RejectButtonText);
                _rejectBtnSelected = flowObj.RejectButtonSelected;
                _allowSaveDraftBtnForTaskReview = flowObj.AllowSaveDraftBtnForTaskReview;
                _routingResumeId = workerInstanceToResume.resume_id;
                _routingStepName = HttpUtility.HtmlEncode(flowObj.Name);
                disableCompletionButton = flowObj.IsLocked;
                _wfStepNum = flowObj.StepId;
                // Uses equality, so the buttons are hidden only when the mode is exactly
                // PerformanceDashboard or UnpublishedProcess. A task owner snapshot is also
                // required.
                _showRoutingButtons = !((formSetting.FormMode == FormSetting.Mode.PerformanceDashboard) || (formSetting.FormMode == FormSetting.Mode.UnpublishedProcess)) && workerInstanceToResume.task_owner_snapshot != null;
                _commentSection = _showRoutingButtons ? HideShowDisabled.Show : HideShowDisabled.Hide;
            }

            // For example, PerformanceDashboard mode with no resume id locks the form, but the
            // same mode with a resumed task stays unlocked unless the step is locked.
            _isLockMode = ((formSetting.FormMode == FormSetting.Mode.PerformanceDashboard
              && string.IsNullOrEmpty(_routingResumeId)) || formSetting.FormMode == FormSetting.Mode.UnpublishedProcess) || disableCompletionButton;

            // With no process id from the setting, the submission or the worker instance, the
            // process is found from the form.
            if (_processId == 0)
            {
                var proc = FormsAppContext.Current.BusinessProcessRepository.GetProcessByFormIdMemoize(_formId);
                _processId = proc.process_id;
            }
            _processName = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByProcessIdMemoize(_processId).name;
            // Formulas run for a new, unlocked submission or for a draft. An existing submission
            // outside draft mode keeps its stored values.
            _form.CalculateFormulas = (_submission == null && !_isLockMode) || _formMode == FormSetting.Mode.DraftForm;
            _form.IsDraft = _formMode == FormSetting.Mode.DraftForm || _useRetainSubmissionData;
            // Form data is appended in every mode except ProcessForm.
            _appendFormData = _formMode != FormSetting.Mode.ProcessForm;
            _isEditingMode = _formMode == FormSetting.Mode.EditForm;

            _autoPopulatedCurrentUser = new List<int>();
            _fieldsReadonly = new Dictionary<string, FieldValue>();
            _timezone = FormsAppContext.Current.BusinessProcessRepository.GetTimeZoneByProcessIdMemoize(_processId);
            _redirectUrl = formSetting.RedirectUrl;
            _IsCurrentFieldInReadOnlySection = false;

            if (prevXml)
            {
                // Without supplied previous XML, an empty variable XML is generated for the form.
                _previousXml = formSetting.previousXml ??
                    (new VariableXMLGenerator(FormsAppContext.Current).GenerateEmptyXml(_formId)).ToXmlDocument();
            }
            _jsonDataAfterForm = formSetting._jsonDataAfterForm;
            // Any user whose SID is not the anonymous placeholder counts as authenticated.
            _isUserAuthenticated = this.LogonUser.sid != "NO_SID_002";
            _isPublicUserDownloadEnabled = FormsAppContext.Current.OptionRepository.GetPublicUserDownloadEnabled();
            _hideDownloadUrl = formSetting.HideDownloadUrl;
            _ApplicationPath = formSetting.ApplicationPath;
            _isThemePreview = formSetting.isThemePreview;
            _rootUrl = formSetting.rootUrl;
            _locale = formSetting.locale;
            _isSecureConnection = formSetting.isSecureConnection;
            _Identity = formSetting.identity;
        }

        /// <summary>
        /// The options JSON must contain "style" when present, because it is cast to int;
        /// "noPageBreak" is optional. Styles 0, 2, 4 and 5 allow pagination buttons, so style 3
        /// gives false. The page count is the number of pagebreak fields, so a form with two of
        /// them gives 2.
        /// </summary>
        private void GetPaginationOptions()
        {
            if (_FormEntity.pagination_options != null)
            {
                JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                json_serializer.MaxJsonLength = int.MaxValue;
                json_serializer.RegisterConverters(new[] { new DynamicJsonConverter() });
                dynamic options = json_serializer.Deserialize(_FormEntity.pagination_options, typeof(object));

                _paginationStyle = (int)options.style;

                if (options.noPageBreak != null)
                {
                    _noPageBreak = (bool)options.noPageBreak;
                }
            }

            var paginationStyleToButtonMapping = new List<int>() { 0, 2, 4, 5 };
            _allowPaginationButtons = paginationStyleToButtonMapping.Contains(_paginationStyle);

            _pageCount = _FormEntity.cf_fields.Count(f => f.type == "pagebreak");
        }
    }
}
