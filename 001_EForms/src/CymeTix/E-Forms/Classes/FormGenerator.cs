/*
 * Renders a form as one HTML string by walking a token stream. `GetToken` advances the shared
 * `_token`, and each Gen method consumes tokens until it meets a section, a page break or the end,
 * leaving the stop token current for its caller. `PopulateForm` is the entry point. It initializes
 * state and may return a first page straight from the memory cache. Otherwise it loads the form
 * and settings, fills `formData`, builds `_routingXml` through `ConstructRoutingXml`, converts
 * tokens and then emits the header, the questions, the buttons and the hidden fields. Placeholder
 * tokens in the built HTML are filled at the end by `ReplaceCachedTokens`, so the same unfilled
 * HTML can be cached and reused.
 */
using AngleSharp.Common;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Web;
using WebCommonCtrls.XML_Extensions;
using E_Forms.Controllers;
using LF.Encryption;
using Newtonsoft.Json;
using static QuaraZo.CommonUtils.LicenseFeatures;
using E_Forms.Infrastructure;
using QuaraZo.DataObjects;
using QuaraZo.Api.DataContract;
using System.Xml;
using Newtonsoft.Json.Linq;
using FormsResource.Properties;
using System.Web.Security;
using System.Net.Http.Formatting;
using FormsModel.SharedContracts;
using System.Collections.Specialized;
using System.Security;
using System.Web.Http;
using System.Web.UI.WebControls;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        #region FormGenerator
        /// <summary>
        /// Expects `_token` to be a section token. Emits the section wrapper (id "q" plus the field
        /// id) and a header unless `HideSectionLabel` is set. It then consumes the section token
        /// and renders its questions up to the next section or page break.
        /// `_IsCurrentFieldInReadOnlySection` holds this section's read-only state only while those
        /// questions are generated.
        /// </summary>
        private string GenSectionWrap()
        {
            StringBuilder sb = new StringBuilder();
            _IsCurrentFieldInReadOnlySection = _token.IsReadOnly || _AllSectionsReadOnly;
            // In editing mode the class "form-q" replaces the token's own class names; otherwise
            // any class names are appended padded with spaces. The `readonlySection` attribute
            // value is written unquoted as true or false.
            sb.Append("<div id=\"q" + _token.FieldId.ToString() + "\" class=\"cf-section-block" + (_isEditingMode ? " form-q" : (String.IsNullOrWhiteSpace(_token.ClassNames) ? String.Empty : " " + _token.ClassNames + " ")) + "\" readonlySection=" + (_IsCurrentFieldInReadOnlySection ? "true" : "false") + ">");
            #region Add header and sub-label
            if (!_token.HideSectionLabel)
            {
                // `IsAllowOther` makes the header collapsible (tabindex 0 plus "collapsible"), and
                // `OtherChoice` parsed as a bool marks it as starting collapsed. `bool.Parse` runs
                // before the `IsAllowOther` test, so every visible section header needs an
                // `OtherChoice` of "true" or "false", or a FormatException is thrown.
                sb.Append("<div " + (_token.IsAllowOther ? " tabindex ='0'" : "") + "class='form-q cf-section-header" + (_token.IsAllowOther ? " collapsible" : "") + (bool.Parse(_token.OtherChoice) && _token.IsAllowOther ? " collapsed" : "") + "'>");
                // The tooltip names the action a click performs: Expand while collapsed, Collapse
                // while expanded. An empty label produces no heading and no legend.
                sb.Append(_token.Label.Length > 0 ? "<h2" + (_token.IsAllowOther ? " title=\"" + (bool.Parse(_token.OtherChoice) ? Resources.STR_EXPAND : Resources.STR_COLLAPSE) + "\"" : "") + ">" + _token.Label + "</h2>" : "");
                // The screen-reader legend reports the current state, the opposite word to the
                // tooltip; a non-collapsible section gets just "section ".
                sb.Append(_token.Label.Length > 0 ? "<p class='screen-reader-legend'>section " + (_token.IsAllowOther ? (bool.Parse(_token.OtherChoice) ? Resources.STR_COLLAPSED : Resources.STR_EXPANDED) : "") + "</p>" : "");
                if (!string.IsNullOrEmpty(_token.SubLabel))
                {
                    sb.Append("<label class='cf-helptext un-help'>" + _token.SubLabel + "</label>");
                }
                sb.Append("</div>");
            }
            #endregion
            // Consumes the section token itself; otherwise the following loop would stop at once,
            // because the current token type is still "section".
            GetToken();
            sb.Append("<ul>");
            sb.Append(GenQuestionItemListUntilSectionOrPageBreak());
            // Resets to the form-wide value so that questions after this section are not marked
            // read-only by this section's setting.
            _IsCurrentFieldInReadOnlySection = _AllSectionsReadOnly;
            sb.Append("</ul>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders every remaining token as one flat run, with no wrapping by section or page, as
        /// used in editing mode. The loop ends only because each `GenQuestionItem` call moves
        /// `_token` forward.
        /// </summary>
        private string GenQuestionItemList()
        {
            StringBuilder sb = new StringBuilder();
            while (_token != null)
            {
                sb.Append(GenQuestionItem(0, null, 0));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops with the section or page-break token still current, so the caller decides how to
        /// wrap what follows.
        /// </summary>
        private string GenQuestionItemListUntilSectionOrPageBreak()
        {
            StringBuilder sb = new StringBuilder();
            while (_token != null && _token.Type != "section" && _token.Type != "pagebreak")
            {
                sb.Append(GenQuestionItem(0, null, 0));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expects `_token` to be a page-break token. In lock mode or task-status view every page
        /// is emitted readonly-styled, or as the single active page when `_noPageBreak` is set, and
        /// the page label appears as a heading only when there is more than one page. Other modes
        /// emit a plain "cf-page". The page then holds sections and loose question groups up to the
        /// next page break.
        /// </summary>
        private string GenPage()
        {
            StringBuilder sb = new StringBuilder();
            #region Add title to first page(notice title not needed in editing mode)
            if (_isLockMode || _formMode == FormsModel.SharedContracts.FormSetting.Mode.ViewTaskStatus)
            {
                if (!_noPageBreak)//if there's a page break
                {
                    sb.Append("<div class=\"cf-page-readonly\" id=\"q" + _token.FieldId.ToString() + "\">");
                }
                else
                {
                    sb.Append("<div class=\"cf-page active\" id=\"q" + _token.FieldId.ToString() + "\">");
                }
                if (_pageCount > 1)
                {
                    sb.Append(string.Format("<h2>{0}</h2>", _token.Label));
                }
            }
            else
            {
                sb.Append("<div class=\"cf-page\" id=\"q" + _token.FieldId.ToString() + "\">");
            }
            #endregion

            // Read before `GetToken`, because the labels come from the page-break token itself;
            // below, `labels[0]` is the previous-button text and `labels[1]` the next-button text.
            List<String> labels = GetPaginationLabel(_token);
            GetToken();
            while (_token != null && _token.Type != "pagebreak")
            {
                if (_token.Type == "section")
                {
                    sb.Append(GenSectionWrap());
                }
                else
                {
                    // Questions not under a section get an anonymous section block carrying the
                    // current read-only flag.
                    sb.Append("<div class=\"cf-section-block\" readonlySection= " + (_IsCurrentFieldInReadOnlySection ? "true" : "false") + ">");
                    sb.Append("<ul>");
                    sb.Append(GenQuestionItemListUntilSectionOrPageBreak());
                    sb.Append("</ul>");
                    sb.Append("</div>");
                }
            }

            // Navigation buttons appear only in interactive modes, when pagination buttons are
            // allowed and the form has more than one page; `labels` must then hold at least two
            // entries.
            if (!_isLockMode && _formMode != FormsModel.SharedContracts.FormSetting.Mode.ViewTaskStatus && _allowPaginationButtons && _pageCount > 1)
            {
                sb.Append("<div class=\"cf-pagination-btn\">");
                sb.Append(String.Format("<input type=\"button\" class=\"cf-prev-btn\" value=\"{0}\"/>", labels[0]));
                sb.Append("<div class=\"cf-pagination-btn-spacer\"></div>");
                sb.Append(String.Format("<input type=\"button\" class=\"cf-next-btn\" value=\"{0}\"/>", labels[1]));
                sb.Append("</div>");
            }
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Outside editing mode, tokens before the first page break go into one plain wrapping div,
        /// and each page break then opens a page through `GenPage`. An empty token stream yields
        /// "". Editing mode renders everything as a single "form-fields" list.
        /// </summary>
        private string GenQuestionList()
        {
            StringBuilder sb = new StringBuilder();
            if (!_isEditingMode)
            {
                if (_token == null) return "";
                if (_token.Type != "pagebreak")
                {
                    sb.Append("<div>");
                    while (_token != null && _token.Type != "pagebreak")
                    {
                        if (_token.Type == "section")
                        {
                            sb.Append(GenSectionWrap());
                        }
                        else
                        {
                            sb.Append("<div class=\"cf-section-block\" readonlySection= " + (_IsCurrentFieldInReadOnlySection ? "true" : "false") + ">");
                            sb.Append("<ul>");
                            sb.Append(GenQuestionItemListUntilSectionOrPageBreak());
                            sb.Append("</ul>");
                            sb.Append("</div>");
                        }
                    }
                    sb.Append("</div>");
                }

                // At each pass the current token is a page break or null, because both the loop
                // above and `GenPage` stop only at a page break or the end.
                while (_token != null)
                {
                    if (_token.Type == "pagebreak")
                    {
                        sb.Append(GenPage());
                    }
                }
            }
            else
            {
                sb.Append("<ul id=\"form-fields\">");
                sb.Append(GenQuestionItemList());
                sb.Append("</ul>");
            }

            return sb.ToString();
        }
        #endregion

        #region constructRoutingXmlAndSaveToSession
        /// <summary>
        /// Builds the routing XML used to populate the form
        /// </summary>
        protected void ConstructRoutingXml(FormsModel.SharedContracts.FormSetting formSetting, NameValueCollection retainCollection)
        {
            // Runs once per generator: later calls keep the XML already built.
            if (_routingXml == null)
            {
                VariableXMLGenerator xmlGenerator = new VariableXMLGenerator(FormsAppContext.Current, XMLListingMode.Default);
                cf_bp_worker_instnc_to_resume bpWorkerItrInstnctoResume = null;
                // Resuming a routed task: verifies the resume id for the logged-on user. A
                // manage-tasks permission error is tolerated outside task-status view only if the
                // user has performance-dashboard view access for the task's process; otherwise
                // that error is thrown.
                if (!string.IsNullOrEmpty(_routingResumeId))
                {
                    formData.userConnectedSid = LogonUser.sid;
                    LFFormsException wrongTokenException;
                    bpWorkerItrInstnctoResume = FormsAppContext.Current.WorkerInstanceToResumeRepository.GetandVerifyWorkerInstanceToResume(_routingResumeId, LogonUser.user_id, out wrongTokenException);
                    if (wrongTokenException != null && wrongTokenException.GetErrorCode() == FormsErrorCode.USER_AUTHORIZATION_MANAGE_TASKS_PERMISSION && formSetting.FormMode != FormsModel.SharedContracts.FormSetting.Mode.ViewTaskStatus)
                    {
                        if (!LfFormsRoles.Current.HasDashboardViewAccess(FormsAppContext.Current, bpWorkerItrInstnctoResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value, DashboardType.PerformanceDashboard))
                        {
                            throw wrongTokenException;
                        }
                    }
                    // When the task owner snapshot is missing or belongs to another user, the form
                    // becomes view-only: a shown comment box becomes disabled, routing buttons are
                    // hidden, all sections are read-only and retained posted data is ignored.
                    if (bpWorkerItrInstnctoResume.task_owner_snapshot == null || bpWorkerItrInstnctoResume.task_owner_snapshot.sid != LogonUser.sid)
                    {
                        if (HideShowDisabled.Show == _commentSection)
                        {
                            _commentSection = HideShowDisabled.Disabled;
                        }
                        _showRoutingButtons = false;
                        _IsCurrentFieldInReadOnlySection = _AllSectionsReadOnly = true;
                        _useRetainSubmissionData = false;
                    }
                    // Add added and skip to perform a resume task
                    if (bpWorkerItrInstnctoResume.cf_submissions != null && new TaskAssignmentService(FormsAppContext.Current).IsTaskVisibleAndUserCanPerformTask(bpWorkerItrInstnctoResume, LogonUser.user_id))
                    {
                        // The resumed task's submission is passed to the generator as an added
                        // submission when the user can see and perform the task.
                        xmlGenerator.AddedSubmissions = new List<cf_submissions> { bpWorkerItrInstnctoResume.cf_submissions };
                    }
                }


                // Picks the data source. A new submission gets empty XML. An existing submission
                // gets its latest data, with routing instance 0 passed as -1. Otherwise the
                // routing instance's latest process data is used, replaced by empty XML in
                // Preview.
                if (IsFirstSubmissionPage())
                {
                    _routingXml = xmlGenerator.GenerateEmptyXml(_formId).ToXmlDocument();
                }
                else if (_submission != null)
                {
                    _routingXml = xmlGenerator.GetLatestDataBySubmission(_routingInstanceId != 0 ? _routingInstanceId : -1, _formId, _submission.submission_id).ToXmlDocument();
                    if (formSetting.FormMode == FormsModel.SharedContracts.FormSetting.Mode.TaskReview)
                    {
                        // Task review also needs the draft's root data: the previous submission's
                        // data, or empty XML when there is none. Added submissions are cleared
                        // first so the resumed submission is not mixed into it.
                        if (_submission.prev_submission_id != null)
                        {
                            xmlGenerator.AddedSubmissions = null;
                            _draftRootSubmissionXml = xmlGenerator.GetLatestDataBySubmission(_routingInstanceId != 0 ? _routingInstanceId : -1, _formId, _submission.prev_submission_id).ToXmlDocument();
                        }
                        else
                        {
                            _draftRootSubmissionXml = xmlGenerator.GenerateEmptyXml(_formId).ToXmlDocument();
                        }
                    }
                }
                else
                {
                    _routingXml = xmlGenerator.GetLatestProcessData(_routingInstanceId).ToXmlDocument();
                    if (formSetting.FormMode == FormsModel.SharedContracts.FormSetting.Mode.Preview)
                    {
                        _routingXml = (xmlGenerator.GenerateEmptyXml(formSetting.FormId)).ToXmlDocument();
                    }
                }


                // Retain mode: the unmerged XML is kept, and the draft root defaults to it. Posted
                // values in `retainCollection` are turned into a submission data set, then into
                // XML, and merged into `latestData`, which becomes the new routing XML. Without a
                // submission, `latestData` is built from `_routingXml`.
                if (_useRetainSubmissionData)
                {
                    _routingXmlWithoutRetainData = _routingXml;
                    _draftRootSubmissionXml = _draftRootSubmissionXml ?? _routingXmlWithoutRetainData;
                    var latestData = _submission == null ? _routingXml.ToXDocument() : xmlGenerator.GetLatestProcessData(_routingInstanceId);
                    SubmissionDataSet newData = FormDataProcessor.GenerateSubmissionDataSetFromRetainCollection(formSetting, retainCollection, _timezone, _routingXml.ToXDocument(), latestData);
                    var sdXDoc = new SubmissionXMLGenerator(FormsAppContext.Current).GenerateXmlFromSubmissionData(newData, true);
                    FormDataProcessor.MergeSubmissionXmlForRetain(newData.AttributeDataSet, latestData, sdXDoc);
                    _routingXml = latestData.ToXmlDocument();
                }
            }
        }
        #endregion

        /// <summary>
        /// With `IsFriendlyName` the site key is returned as is, with no markup. Otherwise emits
        /// the reCAPTCHA v2 container, an error message and inline script that renders the widget
        /// explicitly from the onload callback. The response callback stores the token in
        /// `LF.CymeTix.validateReCaptcha` and hides the error. Doubled braces are literal braces
        /// for `string.Format`.
        /// </summary>
        private string GenerateSingleClickReCaptcha(string siteKey, bool IsFriendlyName = false)
        {
            if (IsFriendlyName)
            {
                return siteKey;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("<div class=\"recaptcha_widget_v2_container\"><div id=\"recaptcha_widget_v2\" class=\"g-recaptcha\" data-sitekey=\"{0}\"></div><div id=\"recaptcha_error_message\">{1}</div></div>", siteKey, Resources.STR_RECAPTCHA_INVALID));
            sb.Append(string.Format("<script type=\"text/javascript\">var recaptchaCallBack = function (res) {{ LF.CymeTix.validateReCaptcha = res; $(\"#recaptcha_error_message\").css(\"display\", \"none\"); }}; var onloadCallback = function () {{ grecaptcha.render(\"recaptcha_widget_v2\", {{\"sitekey\": \"{0}\", \"callback\": recaptchaCallBack}}); }};</script>", siteKey));
            sb.Append("<script src=\"https://www.google.com/recaptcha/api.js?onload=onloadCallback&render=explicit\" async defer></script>");
            return sb.ToString();
        }

        #region RetainSubmission
        /// <summary>
        /// Builds the hidden `PropRow_Field` input for one repetition of a field. In retain mode
        /// the value is entry number `repeator` of the posted comma-separated list, HTML-encoded;
        /// for example "4,7" with repeator 1 gives "7". Otherwise the value is repeator+1 while
        /// `repeator` is below `storedBackendCount`; a count of 3 gives 1, 2 and 3 for repeators 0
        /// to 2, and "" for repeator 3.
        /// </summary>
        private string GenPropRow(int fieldId, int storedBackendCount, int repeator)
        {
            string backUpPropRow = "";
            if (_useRetainSubmissionData)
            {
                if (_retainCollection["PropRow_Field" + fieldId.ToString()] != null)
                {
                    var retainPropRows = _retainCollection["PropRow_Field" + fieldId.ToString()].ToString().Split(',');
                    if (retainPropRows.Count() > repeator)
                    {
                        backUpPropRow = "<input type=\"hidden\" name=\"PropRow_Field" + fieldId.ToString()
                                        + "\" value=\"" + HttpUtility.HtmlEncode(retainPropRows[repeator]) + "\">";
                    }
                }
            }
            else if (storedBackendCount > repeator)
            {
                backUpPropRow = "<input type=\"hidden\" name=\"PropRow_Field" + fieldId.ToString()
                                + "\" value=\"" + (repeator + 1).ToString() + "\">";
            }

            return backUpPropRow;
        }
        #endregion

        /// <summary>
        /// True only for a fresh submission: not editing, not task review or preview, no submission
        /// loaded and no routing instance.
        /// </summary>
        protected bool IsFirstSubmissionPage()
        {
            return (!_isEditingMode && _formMode != FormsModel.SharedContracts.FormSetting.Mode.TaskReview && _submission == null && _formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview && _routingInstanceId == 0);
        }

        public string PopulateForm(FormsModel.SharedContracts.FormSetting formSetting, bool prevXml = true, bool IsFriendlyName = false, HttpRequest request = null, NameValueCollection retainCollection = null)
        {
            Initialize(formSetting, prevXml, retainCollection);
            StringBuilder sb = new StringBuilder();

            List<byte[]> cachedSessionValue = new List<byte[]>();
            List<byte[]> cachedPage = new List<byte[]>();
            // The cache key separates process, authentication, culture and secure connection; for
            // example process 12, signed in, en-US over a secure connection gives
            // "PId12-1-en-us-1", and the page HTML key adds "-form".
            string cachedKeySessionVariableCachedPage = string.Format("PId{0}-{1}-{2}-{3}", _processId, _isUserAuthenticated ? 1 : 0, Thread.CurrentThread.CurrentCulture.Name.ToLower(), _isSecureConnection ? 1 : 0);
            string cachedKeyPage = cachedKeySessionVariableCachedPage + "-form";
            string paymentHtml = "";

            //load cached form from memory
            if (IsFirstSubmissionPage() && _formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview && !_useRetainSubmissionData)
            {
                DateTime? lastModified = FormsAppContext.Current.BusinessProcessRepository.LastupdatedBPByProcessMemoize(_processId);
                // Both the session-variable entry and the page entry must be present. The cached
                // session values are then copied into `formData` before their `LastModified` is
                // compared with the process's last update time, compared as strings.
                if ((CacheStorage.Memory.Get(cachedKeySessionVariableCachedPage, out Dictionary<string, object> cachedSessionVariables, out cachedSessionValue)
                    && CacheStorage.Memory.Get(cachedKeyPage, out formDataCachedPage, out cachedPage)))
                {
                    formData.GetValuesFromObj(cachedSessionVariables);
                    formData.readonlyFields = formData.cachedReadonlyFields.ToDictionary(k => k.Key, v => new FieldValue(v.Value));//any future changes to formDataValueObj will not change cache
                    if (formData.LastModified.ToString() == lastModified.ToString())
                    {
                        if (!formData.enablePayment.Value) //if payment, not caching, since formulas are too compliated to identify which cached content needs to be replaced based on the token given
                        {
                            formData.Timezone = _timezone;
                            formData.UniqId = UniqueId;
                            // Registers the restored form data in the session under `UniqueId`;
                            // the flag is true only in Edit or TaskReview mode.
                            SessionVariables.Get(UniqueId, _Identity).FormDataValues.AddFormDataValues(UniqueId, formData, _formMode == FormsModel.SharedContracts.FormSetting.Mode.Edit || _formMode == FormsModel.SharedContracts.FormSetting.Mode.TaskReview);
                            // For a friendly-name request the cached page goes to the cache file
                            // and no HTML is returned.
                            if (IsFriendlyName)
                            {
                                WriteToCacheFile(formDataCachedPage["CachedPage"].ToString(), false);
                                return null;
                            }
                            // The cached HTML still holds placeholder tokens, which are filled
                            // here for this request; the payment HTML is empty because payment
                            // forms never take this path.
                            return AttributeToken.Current.ReplaceCachedTokens(GetDraftHtml(), GenerateHoneypotCaptcha(),
                                                                              LogonUser, paymentHtml, GetReCaptcha(), UniqueId, formDataCachedPage["CachedPage"].ToString(), formsServerUrl, _blockedFileExtension, _allowedFileExtension);
                        }
                    }
                }
                // Stamps the current process update time so the cache entry written at the end
                // carries it.
                formData.LastModified = lastModified.ToString();
            }

            _isRequestValidated = FormGenereatorHelper.IsIllegalCharacterValidationEnabled;

            _form.GetDataFromDb(true, true, true);
            // Doubles every backslash in each formula's parsed expression, so "a\b" becomes
            // "a\\b".
            _form.Formulas.ForEach(f => { f.ParsedExpression = f.ParsedExpression.Replace("\\", "\\\\"); });
            _defaultFormSettings = FormGenereatorHelper.GetFormSettingsAsDict(FormsAppContext.Current, _formId, _routingInstanceId, _wfStepNum, _processId, IsSingleClickReCaptcha(true));
            // Payment needs the license feature and an "enablePayment" setting that is present and
            // true.
            bool enablePayment = _MasterController.GlobalLicenseFeatures.HasFeature(LicenseFeatures.FeatureList.PaymentIntegration)
                                && _defaultFormSettings.ContainsKey("enablePayment")
                                && (bool)_defaultFormSettings["enablePayment"];

            // `PreConstructFormData` stores `enablePayment` before `CorrectPaymentConfig` may
            // change it by reference. `ConstructRoutingXml` must run before the buttons, because a
            // dataset-based payment amount is read from `_routingXml`.
            PreConstructFormData(enablePayment);
            IsVersionGreaterThanIE9(enablePayment);
            CorrectPaymentConfig(ref enablePayment);
            ConstructRoutingXml(formSetting, retainCollection);
            ConvertTokensInternal();

            // Editing mode emits only the title, the help note and the flat field list; no
            // buttons, no hidden fields and no session save.
            if (_isEditingMode)
            {
                sb.Append(string.Format("<div id='cf-formtitle'><h1>{0}</h1><label style='display:block;'>{1}</label><div class=\"cf-pagination\">{2}</div></div>",
                                         _defaultFormSettings["title"], _defaultFormSettings["desc"], GenPagination()));
                sb.Append(string.Format("<div class='col-sm-12'><div id='WelcomeNote' class='alert alert-info' onclick='return false;'><h2><span class='directional-icon fa fa-arrow-left'></span>{0}</h2><p>{1}</p></div></div>",
                                         Resources.STR_POPULATE_FORM_HEADER, Resources.STR_POPULATE_FORM_INFO));
                sb.Append("<form id=\"form1\" class=\"cf-form\" method=\"post\" action=\"" + _rootUrl + "/Form/Submit" + "\" enctypex=\"application/x-www-form-urlencoded\">");
                GetToken();
                sb.Append(GenQuestionList());
                sb.Append("</form>");
            }
            else
            {
                RetrieveAutoPopulatedFields();
                if ((bool)_defaultFormSettings["showheader"])
                {
                    FormLogo logo = _isThemePreview ?
                                        GenerateLogo(_ApplicationPath, _defaultFormSettings["previewThemeId"].ToString(), _defaultFormSettings["previewLogo"].ToString())
                                        : GenerateLogo(_ApplicationPath, _defaultFormSettings["themeId"].ToString(), "");
                    int logoWidth;
                    // The logo's numeric size plus 30 becomes the title padding; for example size
                    // 200 gives 230 and "padding-left: 230px", or padding-right when the logo
                    // floats right. An empty logo or a non-numeric size gives 0.
                    if (!logo.IsEmpty && int.TryParse(logo.Size, out logoWidth))
                    {
                        logoWidth = logoWidth + 30;
                    }
                    else
                    {
                        logoWidth = 0;
                    }

                    string formLogoStyle = string.Empty;
                    // Padding applies only for widths of 1 to 339, so logo sizes of 310 or more
                    // add no padding.
                    if (logoWidth > 0 && logoWidth < 340)
                    {
                        // The {0} placeholder is filled with `logoWidth` by `string.Format` when
                        // the title is built; an empty style formats to "".
                        formLogoStyle = logo.FloatRight ? "style=\"padding-right: {0}px\"" : "style=\"padding-left: {0}px\"";
                    }

                    string description = _defaultFormSettings["desc"].ToString().Length == 0 ? "" : string.Format("<label style='display:block;'>{0}</label>", _defaultFormSettings["desc"]);
                    sb.Append(string.Format("<div id='cf-formtitle'>{0}<div id='form-title-wrap' {1}><h1>{2}</h1>{3}<div class=\"cf-pagination\">{4}</div></div></div>",
                                            logo.ToString(), string.Format(formLogoStyle, logoWidth), _defaultFormSettings["title"], description, GenPagination()));
                }

                sb.Append("<form id='form1' class='cf-form' " + (_formMode == FormsModel.SharedContracts.FormSetting.Mode.Preview ? "autocomplete=\"off\"" : "") + " method ='post' action=\"" + _rootUrl + "/Form/Submit" + "\" enctypex=\"application/x-www-form-urlencoded\">");
                //used to prevent chrome autocomplete because of its buggy feature: FORMS-2161
                sb.Append("<div style='display: none;'><input type='text' id='PreventChromeAutocomplete' name='PreventChromeAutocomplete' autocomplete=' ' title='PreventChromeAutocomplete'/></div>");
                // Two more hidden text inputs, named HiddenFieldIgnore and HiddenContainerIgnore,
                // are posted with the form.
                sb.Append("<div style='display: none;'><input type='text' id='HiddenFieldIgnore' name='HiddenFieldIgnore' autocomplete=' ' title='HiddenFieldIgnore'/></div>");
                sb.Append("<div style='display: none;'><input type='text' id='HiddenContainerIgnore' name='HiddenContainerIgnore' autocomplete=' ' title='HiddenContainerIgnore'/></div>");

                // Loads the first token; `GenQuestionList` returns "" when there is none.
                GetToken();
                sb.Append(GenQuestionList());

                #region Form Buttons
                // Submit-style buttons are shown for a new submission, a preview, or a task review
                // of a submission whose action is not save. Outside preview, the honeypot, payment
                // and reCAPTCHA placeholder tokens are written here and filled at the end.
                if (IsFirstSubmissionPage() || _formMode == FormsModel.SharedContracts.FormSetting.Mode.Preview || (_formMode == FormsModel.SharedContracts.FormSetting.Mode.TaskReview && _submission != null && _submission.action != FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE))
                {
                    if (_formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview)
                    {
                        if ((bool)_defaultFormSettings["isHoneypotCaptchaNeeded"])
                            sb.Append(FormsResource.Properties.NoTranslate.STR_TOKEN_HONEYPOT);
                        if (enablePayment)
                        {
                            sb.Append(FormsResource.Properties.NoTranslate.STR_TOKEN_PAYMENT_HTML);
                            paymentHtml = GetPaymentHtml();
                        }
                        if ((bool)_defaultFormSettings["isReCaptchaNeeded"])
                        {
                            sb.Append(FormsResource.Properties.NoTranslate.STR_TOKEN_RECAPTCHA);
                        }
                    }

                    // With payment, the action value travels in a hidden input, and the visible
                    // button opens the payment dialog instead of submitting.
                    if (enablePayment && _formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview)
                    {
                        sb.Append(string.Format("<input type='hidden' name='action' aria-label='action' value='{0}'/>", _defaultFormSettings["btntxt"]));
                        sb.Append(string.Format("<div class='btn-wrapper'><button id='payment-model-dialog' type='button' class='action-btn checkRequired Submit'>{0}</button>", _defaultFormSettings["btntxt"]));
                    }
                    else //not payment, or preview
                    {
                        sb.Append(string.Format("<div class='btn-wrapper'><input type='submit' class='action-btn checkRequired Submit' name='action' value='{0}'/></div>", _defaultFormSettings["btntxt"]));
                    }
                    if ((bool)_defaultFormSettings["isDraftAllowed"]) //draft
                        sb.Append(FormsResource.Properties.NoTranslate.STR_TOKEN_DRAFT_HTML);
                }
                else //start routing
                {
                    //if enable payment, it is for task review, there should be no button for repair form.
                    bool enablePaymentForTaskReview = enablePayment && formSetting.FormMode != FormsModel.SharedContracts.FormSetting.Mode.ViewTaskStatus && formSetting.FormMode != FormsModel.SharedContracts.FormSetting.Mode.StagingView;
                    if (enablePaymentForTaskReview) //ppayment, should only allow task review to review the form with payment enabled, not task status view, mainly because that it's replacing the submit button with pay button. There should also be no button for staging build viewer
                    {
                        int amount = 0;
                        // A non-integer amount such as "{/dataset/total}" splits on the braces
                        // into three parts. The middle part is evaluated as an XPath on
                        // `_routingXml`, and the node text replaces the setting. Any other shape,
                        // or no matching node, leaves the setting unchanged.
                        if (!int.TryParse(_defaultFormSettings["paymentAmount"].ToString(), out amount))
                        {
                            string payAmount = _defaultFormSettings["paymentAmount"].ToString();
                            bool isDatasetKeyword = payAmount.Contains("dataset");
                            string[] parts = payAmount.Split(new[] { '{', '}' });
                            if (isDatasetKeyword && parts.Length == 3 && _routingXml.SelectSingleNode(parts[1]) != null)
                            {
                                _defaultFormSettings["paymentAmount"] = _routingXml.SelectSingleNode(parts[1]).InnerText;
                            }
                        }

                        // Marks the payment as part of a user task and requests the task variant
                        // of the payment HTML.
                        formData.paymentInUserTask = true;
                        sb.Append(FormsResource.Properties.NoTranslate.STR_TOKEN_PAYMENT_HTML);
                        paymentHtml = GetPaymentHtml(true);
                        sb.Append(string.Format("<input type='hidden' name='action' aria-label='action' value='{0}'/>", _defaultFormSettings["btntxt"]));
                    }

                    // Add comment section if requested by process
                    if (_commentSection != HideShowDisabled.Hide)
                    {
                        // The comment text comes from the posted retain data, else from the saved
                        // submission, else it is empty. It is HTML-encoded into the textarea,
                        // which is read-only when the comment section is Disabled.
                        var commentText = "";
                        if (_useRetainSubmissionData)
                        {
                            commentText = retainCollection["comments"] ?? "";
                        }
                        else if (_submission != null && !string.IsNullOrEmpty(_submission.comment))
                        {
                            commentText = _submission.comment;
                        }
                        sb.Append("<div class='approval-outer-wrap'>");
                        sb.Append("<div class='approval-wrap'>");
                        sb.Append("<div class='comment-section'><label>" + Resources.STR_COMMENTS + "</label>" +
                                    "<div id='comments_length' class='pull-right'></div>" +
                                          "<textarea class='textarea-vertical'" + (_commentSection == HideShowDisabled.Disabled ? "readonly=\"true\"" : "") + " id =\"comments\" name=\"comments\">" + HttpUtility.HtmlEncode(commentText) + "</textarea></div>");
                        sb.Append("<div class='button-wrap'>");
                    }

                    if (_showRoutingButtons)
                    {
                        // When payment applies in task review, the routing buttons submit under
                        // the name "payment-model-dialog" instead of "action", and the hidden Save
                        // button sends the save-draft value.
                        string btnName = enablePaymentForTaskReview ? "payment-model-dialog" : "action";
                        string btnValue = enablePaymentForTaskReview ? FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT : FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE;
                        // Each configured action button becomes a submit input labelled with its
                        // HTML-encoded label and any extra class.
                        foreach (ActionButton btn in _actionButtons)
                        {
                            string encodedClass = String.IsNullOrEmpty(btn.Class) ? String.Empty : " " + btn.Class;
                            //153647 "&" sign in routing button label showing as "&amp;"
                            string encodedLabel = System.Web.HttpUtility.HtmlEncode(btn.Label);
                            sb.Append("<input type='submit' name='" + btnName + "' class='action-btn ellipsis" + encodedClass + "' value='" + encodedLabel + "'></input>" +
                                           "<br class='lf-responsive-navigation'/>");
                        }
                        // allow Save btn for task review alongside with other routing btn (Forms-1694)
                        if (_allowSaveDraftBtnForTaskReview)
                        {
                            sb.Append("<button style='display:none' formnovalidate='formnovalidate' type='submit' name='action' class='action-btn Save' value='" + btnValue + "'>" + Resources.STR_BTN_SAVE + "</button>");
                        }
                        sb.Append("</div>");
                        sb.Append("</div></div>");
                    }
                }
                #endregion

                // Hidden fields posted back with the form: form id, lock state, unique id (a
                // placeholder for a new or routing page, the real id plus the submission id for an
                // existing submission), step number, resume id when present and the user sid
                // placeholder.
                sb.Append("<input type=\"hidden\" name=\"formid\" value=\"" + _formId.ToString() + "\">");
                sb.Append("<input type=\"hidden\" name=\"IsLocked\" value=\"" + _isLockMode.ToString() + "\">");
                if (_submission == null)//for first page or routing instance page
                {
                    //this will be replaced by controller with unique ID or submission ID (existing submission)
                    sb.Append("<input type=\"hidden\" name=\"uqid\" value=\"" + FormsResource.Properties.NoTranslate.STR_TOKEN_UNIQUE + "\">");
                }
                else//draft editing and view viewer status
                {
                    sb.Append("<input type=\"hidden\" name=\"uqid\" value=\"" + UniqueId + "\">");
                    sb.Append("<input type=\"hidden\" name=\"submissionId\" value=\"" + _submission.submission_id.ToString() + "\">");
                }
                sb.Append("<input type=\"hidden\" name=\"stepid\" value=\"" + _wfStepNum.ToString() + "\">");
                if (!String.IsNullOrEmpty(_routingResumeId))
                {
                    sb.Append("<input type=\"hidden\" name=\"routingResumeId\" value=\"" + _routingResumeId + "\">");
                }

                sb.Append("<input type=\"hidden\" name=\"CurrentUserSid\" value=\"" + FormsResource.Properties.NoTranslate.STR_TOKEN_LOGON_USER_SID + "\">");
                // Posted retain info is echoed back, HTML-encoded, so it survives another round
                // trip.
                if (_useRetainSubmissionData && retainCollection["RetainFormInfo"] != null)
                {
                    sb.Append("<input type=\"hidden\" name=\"RetainFormInfo\" value=\"" + HttpUtility.HtmlEncode(retainCollection["RetainFormInfo"].ToString()) + "\">");
                }
                sb.Append("</div>");
                // Runs after every field has been generated, so the session holds form data for
                // the whole form.
                PostConstructFormData();
                SaveFormDataToSessionVariable();
                sb.Append("</form>");
            }

            // The JSON data is appended after the form in both editing and filling modes.
            sb.Append(JsonString(_jsonDataAfterForm));

            if (_submission == null) //not task review
            {
                // Only a fresh first page without retained data is cached: session values and the
                // page HTML still holding placeholders, under the two keys, plus the cache file.
                // The cache branch above depends on this.
                if (IsFirstSubmissionPage() && !_useRetainSubmissionData)
                {
                    CacheStorage.Memory.Add(cachedKeySessionVariableCachedPage, formData.ToObject(), cachedSessionValue);
                    CacheStorage.Memory.Add(cachedKeyPage, new Dictionary<string, object>() { { "CachedPage", sb.ToString() } }, cachedPage);
                    WriteToCacheFile(sb.ToString(), true);
                }
                if (!_isEditingMode)
                {
                    // A friendly-name request returns no HTML once the cache entries are written,
                    // unless retained data is in use.
                    if (IsFriendlyName && !_useRetainSubmissionData)
                    {
                        return null;
                    }
                    return AttributeToken.Current.ReplaceCachedTokens(GetDraftHtml(), GenerateHoneypotCaptcha(),
                                                                      LogonUser, paymentHtml, GetReCaptcha(), UniqueId, sb.ToString(), formsServerUrl, _blockedFileExtension, _allowedFileExtension);
                }
                // Editing mode fills placeholders with no user and no unique id.
                return AttributeToken.Current.ReplaceCachedTokens(GetDraftHtml(), GenerateHoneypotCaptcha(), null, paymentHtml, GetReCaptcha(), null, sb.ToString(), formsServerUrl, _blockedFileExtension, _allowedFileExtension);
            }
            // With an existing submission the unique id passed is null; its hidden uqid field
            // already holds `UniqueId`.
            return AttributeToken.Current.ReplaceCachedTokens(GetDraftHtml(), GenerateHoneypotCaptcha(),
                                                              LogonUser, paymentHtml, GetReCaptcha(), null, sb.ToString(), formsServerUrl, _blockedFileExtension, _allowedFileExtension);
        }

        /// <summary>
        /// Copies the form settings into `formData`. The casts need the keys "isDraftAllowed",
        /// "enableConfirmEmailForPublicDraft", "isHoneypotCaptchaNeeded" and "isReCaptchaNeeded"
        /// present with bool values, or an exception is thrown. The payment account id is optional
        /// and defaults to "".
        /// </summary>
        protected void PreConstructFormData(bool enablePayment)
        {
            formData.UniqId = UniqueId;
            formData.isDraftAllowed = (bool)_defaultFormSettings["isDraftAllowed"];
            formData.enableConfirmEmailForPublicDraft = (bool)_defaultFormSettings["enableConfirmEmailForPublicDraft"];
            formData.isHoneypotCaptchaNeeded = (bool)_defaultFormSettings["isHoneypotCaptchaNeeded"];
            formData.isReCaptchaNeeded = (bool)_defaultFormSettings["isReCaptchaNeeded"];
            formData.enablePayment = enablePayment;
            formData.selectedPaymentGateway = _defaultFormSettings.ContainsKey("paymentAccountId") ? _defaultFormSettings["paymentAccountId"].ToString() : "";
        }
    }
}
