using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using System;
using System.Collections.Generic;
using System.IdentityModel.Services;
using System.Linq;
using System.Text;
using System.Web;
using WebCommonCtrls;

namespace E_Forms.Classes
{
    /// <summary>
    /// Helper for the the FormSubmitControllers
    /// </summary>
    public class FormSubmissionHelper
    {
        private LicenseFeatures _LicenseFeatures;
        /// <summary>
        /// The initializer still runs before the constructor body, so FormsAppContext.Current is
        /// read even though the constructor then replaces the value.
        /// </summary>
        private IUserRepository _UserRepo = Infrastructure.FormsAppContext.Current.UserRepository;

        public FormSubmissionHelper(IUserRepository UserRepo, LicenseFeatures lf)
        {
            _UserRepo = UserRepo;
            _LicenseFeatures = lf;
        }

        private bool AuthenticationRequired(bool IsAuthenticated, bool TestingTriggerForm, bool IsTriggerPublic)
        {
            // Authentication is required only for an anonymous caller, unless all three hold: a
            // trigger form is being tested, it is public, and the license has
            // PUBLIC_TRIGGER_FORMS. For example, an anonymous caller on a public trigger form
            // without that feature still gets true.
            return !IsAuthenticated &&
                (!TestingTriggerForm ||
                !IsTriggerPublic ||
                !_LicenseFeatures.HasFeature(LicenseFeatures.FeatureList.PUBLIC_TRIGGER_FORMS));
        }

        /// <summary>
        /// The limit is exceeded only when the count is strictly greater. With a maximum of 10, 10
        /// active participants pass and 11 throw.
        /// </summary>
        private void CheckMaxParticipantsReached()
        {
            // Only check participants while falling back on FormsAuthentication, which pertains to login form. If WIF is available, then it will go through WIF Idp instead
            if (FederatedAuthentication.WSFederationAuthenticationModule == null && LfFormsRoles.Current.IsParticipant(Infrastructure.FormsAppContext.Current) && _LicenseFeatures.MaxParticipants < _UserRepo.GetActiveParticipantsCount())
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NOT_AUTHORIZED);
            }
        }

        /// <summary>
        /// Test if the business process is available for submissions
        /// </summary>
        /// <param name="AdminUser">Admin users can have unrestricted access to inactive forms.</param>
        public bool TestAuthentication(cf_business_processes bp, bool AdminUser, bool TestingTriggerForm, bool IsAuthenticated)
        {
            // Checked first because the authentication test below reads bp.IsTriggerPublic.
            if (bp == null)
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ERROR_BUSINESS_PROCESS_NOT_EXIST);

            // Runs before the deactivation check, so an anonymous caller on a deactivated form
            // gets ERROR_NOT_AUTHENTICATED, not ERROR_FORM_DEACTIVATED.
            if (AuthenticationRequired(IsAuthenticated, TestingTriggerForm, bp.IsTriggerPublic))
            {
                throw LFFormsExceptionFactory.Current.NewException(bp.bp_id, FormsErrorCode.ERROR_NOT_AUTHENTICATED, bp.name);
            }

            CheckMaxParticipantsReached();

            // check if the form is deactivated
            // With the exception of when an admin user has unrestricted access to the inactive form.
            if (!AdminUser && bp.is_activated == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(bp.bp_id, FormsErrorCode.ERROR_FORM_DEACTIVATED, bp.name);
            }

            bool hasAccess = false;

            // Regular forms can be filled out, however not trigger forms.
            // Trigger forms can be filled out if it is a public trigger form with a Forms Client license or if the user is one of the initiator roles for this form.
            if (TestingTriggerForm)
            {
                hasAccess = (bp.is_triggerpublic == 1 && _LicenseFeatures.HasFeature(LicenseFeatures.FeatureList.PUBLIC_TRIGGER_FORMS))
                    || (IsAuthenticated && (
                            AdminUser ||
                            LfFormsRoles.Current.IsUserInRole(Infrastructure.FormsAppContext.Current, FormsBusinessProcessRole.FormsInitiator, bp.bp_id)));
            }
            else
            {
                hasAccess = true;
            }

            if (!hasAccess)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NOT_AUTHORIZED);
            }
            // Every failure throws, so this method never returns false.
            return true;
        }


        /// <summary>
        /// Check that the current user has appropriate permissions to take an action on a task.
        /// This will go full scope or have department scope for the department that the submission belongs to.
        /// Or the current userid matches the snapshot.
        /// </summary>
        public static void TestAuthenticationOfSubmission(IEntityContext appContext, cf_submissions submission, int bpId, int currentUser, bool viewSubmission)
        {
            var assigned = submission.submission_worker_instance_history;
            // cf_user_snapshot must not be null. A caller who is not the submitter needs the
            // approver role, the view right through the first assigned team, or performance
            // dashboard access.
            if (submission.cf_user_snapshot.user_id != currentUser)
            {
                bool hasAccess = LfFormsRoles.Current.IsUserInRole(appContext, FormsBusinessProcessRole.FormsApprover, bpId);
                if (!hasAccess && assigned != null && assigned.team != null)
                {
                    hasAccess = (new TeamUserService(appContext)).IsUserInTeamAndCanViewTask(assigned.team, currentUser);
                }
                if (!hasAccess)
                {
                    hasAccess = LfFormsRoles.Current.HasDashboardViewAccess(appContext, bpId, DashboardType.PerformanceDashboard);
                }

                if (!hasAccess)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NO_RIGHT);
                }
            }

            // If the view submission permission is not enabled, this code will only check that the user has department scope.
            // The only users who should view the user's own submissions and their own assigned tasks are the users who enable the "Edit Submissions" and "Edit THeir Assigned Tasks" permissions.
            else if (!viewSubmission && !LfFormsRoles.Current.WithInScope(appContext, TenantScope.Department, bpId))
            {
                if (!LfFormsRoles.Current.HasDashboardViewAccess(appContext, bpId, DashboardType.PerformanceDashboard))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NO_RIGHT);
                }
            }
        }


        public static cf_submissions CheckAuthorityGetSub(QuaraZo.EntityModels.IEntityContext appContext, ISubmissionRepository sr, int id, bool shouldBeDraft = false)
        {
            // An id of 0 is treated as a missing argument.
            if (id == 0)
                throw new ArgumentNullException("id");

            cf_submissions sbm = sr.Find(id);
            if (sbm == null)
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ERROR_SUBMISSION_NOT_EXIST);

            var lfIdent = LfFormsRoles.Current.GetObnevioIdentity();

            //Draft
            if (shouldBeDraft)
            {

                cf_form_submissions fsbm = (cf_form_submissions)sbm;
                if (fsbm == null || !fsbm.IsDraft)
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NO_RIGHT);

                if (lfIdent != null)
                {
                    //The right one, or the submitter
                    if (fsbm.cf_bp_worker_instnc_to_resume.Count != 0 && fsbm.cf_bp_worker_instnc_to_resume.Any(w => w.task_owner_snapshot.sid == lfIdent.SID))
                        return fsbm;
                    else if (fsbm.cf_bp_worker_instnc_to_resume.Count == 0 && fsbm.cf_user_snapshot.sid == lfIdent.SID)
                        return fsbm;
                }

                // Also reached when there is no identity, so a draft is never returned to an
                // anonymous caller.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NO_RIGHT);
            }

            //Non Draft
            if (lfIdent != null)
            {
                //New 5.0 Logic for Viewing Submissions and Human Tasks
                if (new TaskAssignmentService(appContext).IsSubmissionVisibleToUser(sbm, lfIdent.UserId) ||
                    sbm.cf_bp_main_instances != null && LfFormsRoles.Current.IsUserInRole(appContext, FormsBusinessProcessRole.FormsApprover, sbm.cf_bp_main_instances.cf_bp_processes.bp_id.Value))
                {
                    return sbm;
                }

            }

            // Reached when there is no identity or neither rule grants access.
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ERROR_NO_RIGHT);
        }
    }

    /// <summary>
    /// Access the preview image of the process. Generate a new image from the model panel if not exists or outdated
    /// </summary>

    public class ProcessModelerScreenshot
    {
        private Infrastructure.IApiAuthKeyManager _ApiAuthKeyManager;
        private int _processId;
        private int _bpid;
        private string _lastModifiedDate;
        private string _tempFile;
        private string _tempFolderPath = InstallProperty.TempFileFolderPath;
        private Format _format;
        private static readonly object tabLocker = new object();
        private static readonly object driverSingletonLocker = new object();
        private string _timezone;
        private bool _isRTL;
        private string _currentHostUrl;
        public ProcessModelerScreenshot(
            int processId,
            cf_business_processes bp,
            Format format,
            QuaraZo.EntityModels.IEntityContext AppContext,
            Infrastructure.IApiAuthKeyManager apiAuthKeyManager,
            string timezone,
            bool isRTL,
            string currentHostUrl
            )
        {
            this._ApiAuthKeyManager = apiAuthKeyManager;
            this._processId = processId;
            this._bpid = bp.bp_id;
            RandomStringGenerator rnd = new RandomStringGenerator();
            _tempFile = "processTemp" + rnd.Generate(10);
            _format = format;
            // The cache freshness stamp. Any change to bp.date_updated makes the cached image
            // stale.
            this._lastModifiedDate = bp.date_updated.ToString();
            this._timezone = timezone;
            this._isRTL = isRTL;
            this._currentHostUrl = currentHostUrl;
        }

        public enum Format
        {
            png,
            tiff,
            jpeg,
            bmp
        }
        /// <summary>
        /// Generate Process Screeshot and save to the cache storage
        /// </summary>
        public async System.Threading.Tasks.Task GenerateProcessSnapShot()
        {
            Dictionary<string, object> attributeData;
            List<byte[]> cacheFiles;

            // The key must match the one GenerateScreenshotAsync writes. Freshness is a plain
            // string comparison with the stored LastModified, so the date string must be produced
            // the same way on both sides.
            string cacheKey = "pm-" + _processId.ToString();
            //Key does not exist or there's no image.
            if (!CacheStorage.Table.Get(cacheKey, out attributeData, out cacheFiles) || !attributeData.ContainsKey("LastModified") || attributeData["LastModified"] == null || !attributeData["LastModified"].ToString().Equals(this._lastModifiedDate))
            {
                await GenerateScreenshotAsync();//Regenerate new screen shot
            }
            else
            {
                // A cache hit assumes at least one stored file; index 0 is the image written by
                // GenerateScreenshotAsync.
                this.SaveScreenshotImage(cacheFiles[0]);
            }
        }

        private void SaveScreenshotImage(byte[] originalByteArray)
        {
            using (var ms = new System.IO.MemoryStream(originalByteArray))
            {
                using (var bmp = new System.Drawing.Bitmap(ms))
                {
                    System.Drawing.Imaging.ImageFormat targetFormat;
                    switch (this._format)
                    {
                        case Format.png: targetFormat = System.Drawing.Imaging.ImageFormat.Png; break;
                        case Format.tiff: targetFormat = System.Drawing.Imaging.ImageFormat.Tiff; break;
                        case Format.jpeg: targetFormat = System.Drawing.Imaging.ImageFormat.Jpeg; break;
                        case Format.bmp: targetFormat = System.Drawing.Imaging.ImageFormat.Bmp; break;
                        // Reached only for values outside the four named members.
                        default: targetFormat = System.Drawing.Imaging.ImageFormat.Png; break;
                    }
                    if (!System.IO.Directory.Exists(_tempFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(_tempFolderPath);
                    }
                    // The path is plain concatenation, so the temp folder path must end with a
                    // separator. The name depends only on the process id and format, for example
                    // process 12 as png gives "12-IMG.png". Calls for the same process write the
                    // same file.
                    bmp.Save(_tempFolderPath + this._processId.ToString() + "-IMG." + _format.ToString(), targetFormat);
                }
            }
        }

        /// <summary>
        /// Generate image by using Java Script API
        /// </summary>
        private async System.Threading.Tasks.Task GenerateScreenshotAsync()
        {
            try
            {
                byte[] imageByteArray = null;
                LFFormsException formsException = null;
                try
                {
                    //// Set AuthKey for Bypassing
                    Guid authKey = Guid.NewGuid();
                    this._ApiAuthKeyManager.AddBypassKey(authKey);
                    // The new bypass key goes into the query string so the page loaded by the
                    // converter is not rejected for having no signed-in session.
                    StringBuilder url = new StringBuilder(_currentHostUrl)
                    .Append("/BP/routing/download")
                    .Append("?AuthKey=" + authKey.ToString() + "&bpid=" + this._bpid + "&pid=" + this._processId + "&timezone=" + this._timezone + "&isRTL=" + _isRTL + "&hideHeader=true");

                    imageByteArray = await new HtmlToImageConverter(new PuppeteerOptionsBuilder()
                            .SetImageUrl(url.ToString())
                            .SetCanvasProcessId(this._processId.ToString())
                            .SetMaxTimeout(60 * 1000)
                            .SetIgnoreSSLError(true)
                            .GetImageOptions()).ConvertAsync();
                }
                catch (Exception ex)
                {
                    // Catch LFFormsException as it will include the FormsErrorCode in the HTTP response
                    // Have generic handling as okay as the created HTTP response will just not contain the FormsErrorCode
                    if (ex is LFFormsException)
                    {
                        // Kept so its FormsErrorCode is rethrown below. Any other failure is only
                        // logged here and then reported as
                        // ERROR_PROCESS_SCREENSHOT_GENERATION_FAILURE.
                        formsException = ex as LFFormsException;
                    }

                    FormsLoggingService.Current.HandleError(Infrastructure.FormsAppContext.Current, ex);
                }

                // A null or zero-length result is treated as a failure, so nothing empty is cached
                // or saved.
                if (imageByteArray == null || imageByteArray.Length == 0)
                {
                    throw formsException ?? LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ERROR_PROCESS_SCREENSHOT_GENERATION_FAILURE);
                }

                string cacheKey = "pm-" + this._processId.ToString();
                List<byte[]> cacheFiles = new List<byte[]>();
                cacheFiles.Add(imageByteArray);
                Dictionary<string, object> attributeData = new Dictionary<string, object>();
                attributeData.Add("LastModified", this._lastModifiedDate);
                attributeData.Add("BpId", this._bpid);
                attributeData.Add("ProcessId", this._processId);
                // The cache entry is written before the file is saved. If saving fails, the cache
                // already holds the new image and the next call takes the cache-hit path.
                CacheStorage.Table.Add(cacheKey, attributeData, cacheFiles);

                this.SaveScreenshotImage(imageByteArray);
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(Infrastructure.FormsAppContext.Current, ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Also for Submission Viewer
    /// </summary>
    public class FormGenereatorHelper
    {
        public static bool IsIllegalCharacterValidationEnabled { get { return GetSubmissionRequestValidationMode.Value; } }

        /// <summary>
        /// Gets the request validation mode for the submission request.
        /// If ValidateRequest is set to false, Illegal character verification will be disabled.
        /// This setting will likewise disable CRSF protection.
        /// Caching is done to avoid repeated opening of web.config which can cause sharing violation problems in Azure.
        /// </summary>
        private static Lazy<bool> GetSubmissionRequestValidationMode = new Lazy<bool>(() =>
        {
            bool validateRequest = true;
            CommonUtility.IgnoreExceptions(() =>
            {
                // Determine whether web.config has ValidateRequest set to false for the submission request
                var locations = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~").Locations;
                foreach (System.Configuration.ConfigurationLocation location in locations)
                {
                    // Mitigate any casing, trailing slash issues, I have observed root path to end in /forms and /forms/
                    if (location.Path.ToLower().Contains("form/submit"))
                    {
                        var hasHttpRuntimeSection = location.OpenConfiguration().GetSection("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
                        if (hasHttpRuntimeSection != null)
                        {
                            // See https://docs.microsoft.com/en-us/dotnet/framework/configure-apps/file-schema/runtime/requestvalidationmode-element-httpruntime-element-system-web
                            // uri validation from 4.0 catches SQL Injection, similar to 4.0 validation, so this should suffice
                            validateRequest = hasHttpRuntimeSection.RequestValidationMode > new Version("2.0");
                        }
                    }
                }
            });
            return validateRequest;
        });

        /// <summary>
        /// Set up the form settings with a property dictionary.
        /// </summary>
        public static Dictionary<string, object> GetFormSettingsAsDict(
            QuaraZo.EntityModels.IEntityContext appContext,
            int formId,
            int routingInstanceId,
            int stepId,
            int processId,
            bool isReCaptchaConfigured)
        {
            // Create form config dictionary

            cf_forms cf = cf_forms.GetFormById(appContext, formId);

            if (cf == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ERROR_FORM_NOT_EXIST);
            }

            // Dictionary.Add throws on a duplicate key, so each key may be added only once along
            // any path.
            Dictionary<string, object> formSettings = new Dictionary<string, object>();

            formSettings.Add("title", cf.title);
            formSettings.Add("desc", cf.description ?? "");
            formSettings.Add("formWidth", cf.form_width);
            formSettings.Add("saveMode", cf.saveMode);
            formSettings.Add("isResponsive", cf.IsResponsive);
            formSettings.Add("labelWidth", cf.label_width);
            formSettings.Add("labelpos", cf.label_pos);
            formSettings.Add("themeId", cf.theme_id ?? 0);
            formSettings.Add("previewThemeId", cf.preview_theme_id ?? 0);
            formSettings.Add("previewLogo", cf.preview_logo);
            formSettings.Add("showheader", cf.is_headershown.Equals((short)1));
            formSettings.Add("validationLevel", cf.validation_level);

            // GetProcessByFormId must return a process for this form; its result is dereferenced
            // directly.
            cf_bp_steps startEventStep = cf_bp_processes.GetProcessByFormId(appContext, formId).GetFirstMessageStartEventByTriggerForm(cf); // Starting step

            // An instance id of 0 with a message start event means a new trigger submission. Any
            // other case falls through to the user-task settings.
            if (routingInstanceId == 0 && startEventStep != null) // Must be triggering form not yet in progress
            {
                QuaraZo.Routing.RoutingStep startEvent = new QuaraZo.Routing.RoutingStep(appContext);
                startEvent.DeserializeFlowObject(startEventStep.definition_json);
                QuaraZo.Routing.StartEvent formSettings_start = (QuaraZo.Routing.StartEvent)startEvent.FlowObject;

                formSettings.Add("thankYouOpt", formSettings_start.ConfirmationOpt);
                formSettings.Add("confirmMsg", formSettings_start.MsgContent);
                formSettings.Add("confirmUrl", formSettings_start.UrlContent);
                formSettings.Add("isDraftAllowed", formSettings_start.IsDraftAllowed);
                formSettings.Add("enableConfirmEmailForPublicDraft", formSettings_start.EnableConfirmEmailForPublicDraft);
                // Honeypot is used unless reCAPTCHA is both requested by the start event and
                // configured. Requested but not configured gives honeypot true.
                formSettings.Add("isHoneypotCaptchaNeeded", !(formSettings_start.IsReCaptchaNeeded && isReCaptchaConfigured));
                formSettings.Add("isReCaptchaNeeded", formSettings_start.IsReCaptchaNeeded);
                formSettings.Add("isOfflineEnabled", startEventStep.auto_offline == 1);

                if (cf.form_type == FormType.Wizard)
                {
                    // Wizard forms get the raw submit text. Other forms get it HTML-encoded. The
                    // resource default is never encoded.
                    formSettings.Add("btntxt", string.IsNullOrEmpty(formSettings_start.SubmitText) ? FormsResource.Properties.Resources.STR_BTN_SUBMIT : formSettings_start.SubmitText);
                }
                else
                {
                    formSettings.Add("btntxt", string.IsNullOrEmpty(formSettings_start.SubmitText) ? FormsResource.Properties.Resources.STR_BTN_SUBMIT : HttpUtility.HtmlEncode(formSettings_start.SubmitText));
                }
                formSettings.Add("enablePayment", formSettings_start.IsPaymentCollected);
                if (formSettings_start.IsPaymentCollected)
                {
                    formSettings_start.TotalAmount = formSettings_start.TotalAmount == null? "" : formSettings_start.TotalAmount;
                    formSettings.Add("paymentAmount", formSettings_start.TotalAmount);
                    // A missing PaymentAccountId is derived from the older PaymentAccount value.
                    // It is written back only onto the deserialized object; this method does not
                    // save it.
                    formSettings_start.PaymentAccountId = formSettings_start.PaymentAccountId == null ? migrateToPaymentAccountId(formSettings_start.PaymentAccount) : formSettings_start.PaymentAccountId;
                    formSettings.Add("paymentAccountId", formSettings_start.PaymentAccountId);
                }
            }
            else
            {
                formSettings.Add("isDraftAllowed", false);
                formSettings.Add("enableConfirmEmailForPublicDraft", false);
                formSettings.Add("isHoneypotCaptchaNeeded", false);
                formSettings.Add("isReCaptchaNeeded", false);
                formSettings.Add("btntxt", FormsResource.Properties.Resources.STR_BTN_SUBMIT);
                // We could look at the step to get its setting. If currentStepId is from a user task, look it up and use that instead:
                var step = cf_bp_processes.GetProcessByProcessId(appContext, processId).CheckIfCurrentStepIsUserTask(stepId);
                // enablePayment and the payment keys are added only when the current step is a
                // user task, so callers must allow them to be absent.
                if (step != null)
                {
                    QuaraZo.Routing.RoutingStep userTaskStep = new QuaraZo.Routing.RoutingStep(appContext);
                    userTaskStep.DeserializeFlowObject(step.definition_json);
                    QuaraZo.Routing.UserTask formSettings_user = (QuaraZo.Routing.UserTask)userTaskStep.FlowObject;

                    formSettings.Add("enablePayment", formSettings_user.IsPaymentCollected);
                    if (formSettings_user.IsPaymentCollected)
                    {
                        formSettings_user.TotalAmount = formSettings_user.TotalAmount == null ? "" : formSettings_user.TotalAmount;
                        formSettings.Add("paymentAmount", formSettings_user.TotalAmount);
                        formSettings_user.PaymentAccountId = formSettings_user.PaymentAccountId == null ? migrateToPaymentAccountId(formSettings_user.PaymentAccount) : formSettings_user.PaymentAccountId;
                        formSettings.Add("paymentAccountId", formSettings_user.PaymentAccountId);
                    }
                }
            }

            return formSettings;
        }

        /// <summary>
        /// Returns "-1" when there are no gateways or PaymentAccount is null. Only gateways with id
        /// below 3 are considered, and the first of each type wins. "0" maps to the legacy gateway
        /// and any other value to the no-collection gateway. For example, with {1: LEGACY, 2:
        /// NOCOLLECTION}, "0" gives "1" and "7" gives "2". Either result is still "-1" when no
        /// gateway of that type qualifies.
        /// </summary>
        internal static string migrateToPaymentAccountId(string PaymentAccount)
        {
            var gateways = Infrastructure.FormsAppContext.Current.OptionRepository.GetPaymentGateways();
            if(gateways.Count() > 0)
            {
                if(PaymentAccount == null)
                {
                    return "-1";
                }
                int legacyId = -1;
                int defaultId = -1;
                foreach (payment_gateway gateway in gateways)
                {
                    if(gateway.gateway_type == PaymentGateway.LEGACY && gateway.id < 3 && legacyId == -1)
                    {
                        legacyId = gateway.id;
                    }
                    else if (gateway.gateway_type == PaymentGateway.NOCOLLECTION && gateway.id < 3 && defaultId == -1)
                    {
                        defaultId = gateway.id;
                    }
                }
                if (!PaymentAccount.Equals("0"))
                {
                    return defaultId.ToString();
                }
                else
                {
                    return legacyId.ToString();
                }
            }
            return "-1";
            
        }
        
    }

    /// <summary>
    /// One value to one
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class FieldAnalysis
    {
        /// <summary>
        /// Value
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Val")]
        public string Value { get; set; }

        /// <summary>
        /// Count
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Cnt")]
        public int Count { get; set; }

    }

    public class FormLogo
    {
        /// <summary>
        /// An empty logo
        /// </summary>
        public static readonly FormLogo Null = new FormLogo();

        /// <summary>
        /// Private, so an empty logo can only be obtained through Null.
        /// </summary>
        private FormLogo()
        {
        }

        public FormLogo(int pos, string size, string url, string logoName)
        {
            this.Position = pos;
            this.Size = size;
            this.Url = url;
            this.AlternativeLogoName = logoName;
        }

        /// <summary>
        /// Logo position, 0: left. others: right
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Logo url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Width in pixel
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// State if logo is unavailable
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(Url); } }

        /// <summary>
        /// it is always floated right if the value is greater than 0
        /// </summary>
        public bool FloatRight { get { return Position > 0; } }

        /// <summary>
        /// The alternative title for the logo, shown when the logo is hovered upon
        /// </summary>
        public string AlternativeLogoName { get; set; }

        /// <summary>
        /// Return an img tag
        /// </summary>
        public override string ToString()
        {
            if (IsEmpty)
                return string.Empty;

            // Two consecutive backslashes in the URL become one before encoding. An empty Size
            // gives width 0 and margin 0, otherwise the margin is 30. A Position of 0 or less
            // floats left.
            return "<img id='form-logo' alt='" + HttpUtility.HtmlAttributeEncode(AlternativeLogoName) + "' src='" + HttpUtility.HtmlAttributeEncode(Url.Replace("\\\\", "\\")) + "' style='width: " + (string.IsNullOrEmpty(Size) ? "0" : HttpUtility.HtmlAttributeEncode(Size)) + "px;  float:" + (FloatRight ? "right" : "left") + "; margin-right: " + (string.IsNullOrEmpty(Size) ? "0" : "30") + "px;' />";
        }

    }

}
