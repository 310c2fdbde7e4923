/*
 * Builds what a modern form page needs for one form: endpoint URLs, a JSON string of form info
 * with its mode, the process UTC offset and the user's authentication flag, and for print and
 * thumbnail also the exported layout JSON. A caller constructs it with a form id, calls one
 * Retrieve method, then reads the properties. Each Retrieve method builds a FormSetting from
 * repository lookups on the shared app context and hands it to ConstructFormInfo. Submission and
 * resume lookups can replace FormId with the form id recorded on that record before form info and
 * previous XML are built, while the URLs keep the id given at construction.
 */
using System;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using QuaraZo.Routing;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;
using static FormsModel.SharedContracts.FormSetting;
using Newtonsoft.Json;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.SharedServices.DataContracts;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.Models.ViewModels.ModernForm
{
    public class ModernFormRendererModel
    {
        /// <summary>
        /// Captured once from FormsAppContext.Current in the constructor and used for every
        /// repository, logging and access-check call below.
        /// </summary>
        private FormsAppContext _appContext;

        /// <summary>
        /// Only the URLs are built here; no form data is loaded until one of the Retrieve methods
        /// is called.
        /// </summary>
        public ModernFormRendererModel(int formId)
        {
            FormId = formId;
            _appContext = FormsAppContext.Current;
            ConstructUrls();
        }

        #region Properties
        /// <summary>
        /// Private setter, but GetProcessAndSubmissionStep and UpdateFormIdWithValidation overwrite
        /// it with the form id stored on the submission or resume record, so the later
        /// data-provider, previous-XML and layout calls use that id.
        /// </summary>
        public int FormId { get; private set; }

        public string LoadFormUrl { get; private set; }
        public string SubmitUrl { get; private set; }
        public string CallLookupUrl { get; private set; }
        public string CallLookupAutoPopulateUrl { get; private set; }
        public string CalculateFormulaUrl { get; private set; }
        public string UploadFileUrl { get; private set; }
        public string DownloadFileUrl { get; private set; }

        public string FormInfo { get; private set; }
        /// <summary>
        /// Set only by the print and thumbnail paths through ConstructFormJson; every other
        /// Retrieve method leaves it null.
        /// </summary>
        public string FormJson { get; private set; }
        /// <summary>
        /// Holds the FormSetting.Mode enum name written by ConstructFormInfo, except on the
        /// thumbnail path, which replaces it with "thumbnail" afterwards.
        /// </summary>
        public string Mode { get; private set; }
        public string ProcessUtfOffset { get; private set; }
        public bool IsUserAuthenticated { get; private set; }
        /// <summary>
        /// Assigned only by the submission and resume paths, copied from the built setting after
        /// form info is produced; the other paths leave it null.
        /// </summary>
        public string StepName { get; private set; }

        /// <summary>
        /// Reads the file version of the assembly that contains MvcApplication, creating a new
        /// helper on every call.
        /// </summary>
        public string AppVersion()
        {
            AssemblyHelper AH = new AssemblyHelper(typeof(MvcApplication));
            return AH.FileVersion;
        }


        #endregion


        #region Form Json provider

        #region Preview

        /// <summary>
        /// Preview uses a fixed step id of 1 and view mode with no process lookup, and passes false
        /// as the prevXml flag to the data provider.
        /// </summary>
        public void RetrieveFormInfoForPreview()
        {
            var setting = new FormSetting()
            {
                FormId = FormId,
                StepId = 1,
                IsPreview = true,
                FormMode = FormSetting.Mode.View
            };

            ConstructFormInfo(setting, false);
        }

        #endregion

        #region Form submission

        /// <summary>
        /// Throws FormNotAssignedToBusinessProcess when the form has no process; the step comes
        /// from the start-event lookup and can be 0 with an empty name.
        /// </summary>
        public void RetrieveFormInfoForNewSubmission()
        {
            var setting = ConstructSettingForNewSubmission();
            ConstructFormInfo(setting, false);
        }

        /// <summary>
        /// Same resolution as a new submission, with the given routing instance id added to the
        /// setting.
        /// </summary>
        public void RetrieveFormInfoFromInstance(int instanceId)
        {
            var setting = ConstructSettingByInstance(instanceId);
            ConstructFormInfo(setting, false);
        }

        /// <summary>
        /// Uses the default prevXml of true, unlike the preview, new-submission and instance paths.
        /// </summary>
        public void RetrieveFormInfoFromDraft(int submissionId, string returnUrl)
        {
            var setting = ConstructSettingByDraft(submissionId, returnUrl, false);
            ConstructFormInfo(setting);
        }

        public void RetrieveFormInfoFromReadOnlyDraft(int submissionId)
        {
            var setting = ConstructSettingByDraft(submissionId, null, true);
            ConstructFormInfo(setting);
        }

        /// <summary>
        /// Throws when the submission is missing, has no instance or business process, or fails the
        /// access check inside ConstructSettingBySubmission.
        /// </summary>
        public void RetrieveFormInfoFromSubmission(int submissionId, int rawInstanceId, int currentUser, string redirectUrl, bool viewSubmission = false)
        {
            var setting = ConstructSettingBySubmission(submissionId, rawInstanceId, currentUser, redirectUrl, viewSubmission);
            ConstructFormInfo(setting);
            StepName = setting.StepName;
        }

        /// <summary>
        /// May fall back to the submission path when the resume id has expired; StepName then comes
        /// from whichever setting was returned.
        /// </summary>
        public void RetrieveFormInfoFromResume(string resumeId, int currentUserId, string redirectUrl, bool isReadOnly)
        {
            var setting = ConstructSettingByResume(resumeId, currentUserId, redirectUrl, isReadOnly);
            ConstructFormInfo(setting);
            StepName = setting.StepName;
        }

        #endregion

        /// <summary>
        /// Print, like thumbnail, also loads the layout JSON; it runs after ConstructFormInfo so
        /// both use the same FormId.
        /// </summary>
        public void RetrieveFormInfoForPrint(string resumeId, int instanceId,  int submissionId, int processId, int callStepId, string uKey, string printUserSid)
        {
            var setting = ConstructSettingForPrint(resumeId, instanceId, submissionId, processId, callStepId, uKey, printUserSid);
            ConstructFormInfo(setting);

            ConstructFormJson();
        }

        /// <summary>
        /// Mode is set after ConstructFormInfo on purpose, because ConstructFormInfo writes the
        /// enum name into Mode and would overwrite "thumbnail".
        /// </summary>
        public void RetrieveFormInfoForThumbnail()
        {
            var setting = new FormSetting()
            {
                FormId = FormId,
                FormMode = FormSetting.Mode.View,
                IsThumbnail = true
            };

            ConstructFormInfo(setting, false);

            Mode = "thumbnail";

            ConstructFormJson();
        }
        #endregion


        /// <summary>
        /// The three URLs that embed FormId use the value at construction time; the submit, lookup,
        /// auto-populate and download URLs are fixed paths.
        /// </summary>
        private void ConstructUrls()
        {
            LoadFormUrl = $"/webapi/v1/modernForm/{FormId}/draftJson";
            SubmitUrl = "/form/submit";
            CallLookupUrl = "/form/lookup";
            CallLookupAutoPopulateUrl = "/form/autoPopulate";
            CalculateFormulaUrl = $"/webapi/v1/modernForm/{FormId}/calculateFormula";
            UploadFileUrl = $"/webapi/v1/modernForm/{FormId}/uploadFiles";
            DownloadFileUrl = "/Handlers/DownloadAttachment.ashx";
        }

        #region Form settings setup

        /// <summary>
        /// Process validation throws if the form is not assigned; for a form that is not a trigger
        /// form the step id stays 0 and the name empty.
        /// </summary>
        private FormSetting ConstructSettingForNewSubmission()
        {
            var process = GetProcessWithValidation();
            var startEventInfo = GetStartEventStepInfo(process);
            int stepId = startEventInfo.Item1;
            string stepName = startEventInfo.Item2;

            var setting = new FormSetting()
            {
                FormId = FormId,
                ProcessId = process.process_id,
                StepId = stepId,
                StepName = stepName
            };

            return setting;
        }

        /// <summary>
        /// Identical to ConstructSettingForNewSubmission except that the routing instance id is
        /// carried into the setting.
        /// </summary>
        private FormSetting ConstructSettingByInstance(int instanceId)
        {
            var process = GetProcessWithValidation();
            var startEventInfo = GetStartEventStepInfo(process);
            int stepId = startEventInfo.Item1;
            string stepName = startEventInfo.Item2;

            var setting = new FormSetting()
            {
                FormId = FormId,
                RoutingInstanceId = instanceId,
                ProcessId = process.process_id,
                StepId = stepId,
                StepName = stepName
            };

            return setting;
        }

        /// <summary>
        /// The process id comes from the form's process, while the step comes from the submission
        /// itself; both lookups throw on missing data.
        /// </summary>
        private FormSetting ConstructSettingByDraft(int submissionId, string returnUrl, bool readOnly)
        {
            int processId = GetProcessWithValidation().process_id;

            var submission = GetSubmissionWithValidation(submissionId);
            var submissionInfo = GetSubmissionStepInfo(submission);
            int stepId = submissionInfo.Item1;
            string stepName = submissionInfo.Item2;

            // Uses the signed-in user's time zone when available, otherwise the process time zone.
            string timezone = GetTimeZone(processId);

            // Save-draft or save actions give ViewDraft when readOnly and EditDraft otherwise; any
            // other action gives Edit regardless of readOnly. For example, readOnly true with a
            // save action gives ViewDraft, while readOnly true with a submit-style action still
            // gives Edit.
            var mode = submission != null && (submission.action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT || submission.action == FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_SAVE) ? (readOnly ? FormSetting.Mode.ViewDraft : FormSetting.Mode.EditDraft) :  FormSetting.Mode.Edit;

            var setting = new FormSetting()
            {
                FormId = FormId,
                SubmissionId = submissionId,
                ProcessId = processId,
                StepId = stepId,
                StepName = stepName,
                AppendFormData = true,
                IsDraft = true,
                Timezone = timezone,
                FormMode = mode,
                RedirectUrl = returnUrl,
                HideDownloadUrl = readOnly
            };

            return setting;
        }

        /// <summary>
        /// Order matters: the submission and its instance are validated, then the access check
        /// runs, and only then is FormId replaced with the submission's actual form id, which
        /// GeneratePreviousXml then uses.
        /// </summary>
        private FormSetting ConstructSettingBySubmission(int submissionId, int rawInstanceId, int currentUser, string redirectUrl, bool viewSubmission)
        {
            var submission = GetSubmissionWithValidation(submissionId);
            var bpMetaData = GetBpAndInstanceWithValidation(submission, rawInstanceId);
            int bpId = bpMetaData.Item1;
            // Either the instance id supplied by the caller or, when that is 0, the submission's
            // own main instance id.
            int instanceId = bpMetaData.Item2;

            CheckAccessRight(submission, bpId, currentUser, viewSubmission);

            var processAndStep = GetProcessAndSubmissionStep(submission);
            int processId = processAndStep.Item1;
            int stepId = processAndStep.Item2;
            string stepName = processAndStep.Item3;
            // The submission's own prev_submission_id selects which earlier data the form is shown
            // with.
            System.Xml.XmlDocument priorXml = GeneratePreviousXml(submissionId, submission.prev_submission_id, instanceId);

            var setting = new FormSetting()
            {
                FormId = FormId,
                SubmissionId = submissionId,
                RoutingInstanceId = instanceId,
                ProcessId = processId,
                StepId = stepId,
                StepName = stepName,
                AppendFormData = true,
                FormMode = FormSetting.Mode.ViewDraft,
                RedirectUrl = redirectUrl,
                previousXml = priorXml
            };

            return setting;
        }

        /// <summary>
        /// The resume record gives the worker instance, its current step and the process; FormId is
        /// replaced before the previous XML is built.
        /// </summary>
        private FormSetting ConstructSettingByResume(string resumeId, int currentUserId, string redirectUrl, bool isReadOnly)
        {
            try
            {
                var instanceToResume = GetInstanceToResumeWithValidation(resumeId, currentUserId);
                var workerInstance = instanceToResume.cf_bp_worker_instances;
                var currentStep = workerInstance.cf_bp_steps;
                int processId = workerInstance.current_process_id;
                // The draft id is used only when the record has a submission and the task is
                // visible to a user who can perform it; otherwise 0 means no draft is loaded.
                int submissionId = instanceToResume.cf_submissions != null && new TaskAssignmentService(_appContext).IsTaskVisibleAndUserCanPerformTask(instanceToResume, currentUserId) ? instanceToResume.draft_id.Value : 0;
                // Falls back to 0 when the main instance has no last submission, so
                // GeneratePreviousXml receives a value, not null.
                int? previousSubmissionId = (workerInstance.cf_bp_main_instances.GetLastSubmission() == null) ? 0 : workerInstance.cf_bp_main_instances.GetLastSubmission().submission_id;

                CheckAccessRight(workerInstance);
                int instanceId = workerInstance.instance_id;
                // The main routing instance id, distinct from the worker instance id above; the
                // previous XML and RoutingInstanceId use this one.
                int waitingInstanceId = workerInstance.bp_instance_id;
                // Must run before GeneratePreviousXml and the setting, because both read FormId.
                UpdateFormIdWithValidation(instanceToResume);

                System.Xml.XmlDocument priorXml = GeneratePreviousXml(submissionId, previousSubmissionId, waitingInstanceId);

                var userTask = GetUserTaskInfo(currentStep);
                int stepId = userTask.Item1;
                string stepName = userTask.Item2;
                var mode = GetFormModeByResume(instanceToResume, isReadOnly);

                var setting = new FormSetting()
                {
                    FormId = FormId,
                    SubmissionId = submissionId,
                    RoutingInstanceId = waitingInstanceId,
                    WorkerInstanceId = instanceId,
                    RoutingResumeId = resumeId,
                    ProcessId = processId,
                    StepId = stepId,
                    StepName = stepName,
                    AppendFormData = true,
                    FormMode = mode,
                    RedirectUrl = redirectUrl,
                    previousXml = priorXml
                };

                return setting;

            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.ResumeIdExpired
                        || e.GetErrorCode() == FormsErrorCode.ResumeInstanceOrStepNotFound)
                {
                    Tuple<int, int> resumeToSubmission = Form.Approval.GetSubmissionInstanceIdFromResumeId(_appContext, resumeId);
                    if (resumeToSubmission != null)
                    {
                        int submissionId = resumeToSubmission.Item1;
                        int rawInstanceId = resumeToSubmission.Item2;
                        try
                        {
                            return ConstructSettingBySubmission(submissionId, rawInstanceId, currentUserId, redirectUrl, false);
                        }
                        catch (Exception ex)
                        {
                            FormsLoggingService.Current.HandleError(_appContext, ex);
                        }
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Three cases pick the instance, step and previous submission: a call-process step
        /// (callStepId above 0), a normal submission, or no submission. For example, callStepId 5
        /// with submissionId 12 keeps step 5, takes its name, and passes -1 as the previous
        /// submission id unchanged to GetViewDataBySubmission.
        /// </summary>
        private FormSetting ConstructSettingForPrint(
            string resumeId,
            int instanceId, int submissionId,
            int processId, int callStepId,
            string uKey,
            string sidUserPrinting)
        {
            bool isStartEventStep = false;
            bool isCallProcess = false;

            int validInstanceId = instanceId;
            int validStepId = callStepId;
            string stepName = "";
            int? prevSubmissionId;
            if (callStepId > 0)
            {
                isCallProcess = true;
                var startEventStep = _appContext.BusinessProcessRepository.GetStepById(processId, callStepId);
                if (startEventStep != null)
                {
                    stepName = startEventStep.name;
                }
            }

            // A call-process print with a submission skips this branch and reaches the else
            // branch, which sets the -1 marker.
            if (submissionId > 0 && !isCallProcess)
            {
                var submission = GetSubmissionWithValidation(submissionId);
                prevSubmissionId = submission.prev_submission_id;
                // The first history row decides the step id, name and whether the submission came
                // from a start event; with no rows the call step id and empty name remain.
                var lastStepToHaveViewedForm = submission.worker_instance_history.FirstOrDefault();
                if (lastStepToHaveViewedForm != null)
                {
                    validStepId = lastStepToHaveViewedForm.cf_bp_steps.step_id;
                    stepName = lastStepToHaveViewedForm.cf_bp_steps.name;
                    isStartEventStep = lastStepToHaveViewedForm.cf_bp_steps.step_type == "startEvent";
                }
            }
            else if (submissionId == 0)
            {
                prevSubmissionId = null;
                validInstanceId = 0;
                isStartEventStep = true;
            }
            else
            {
                prevSubmissionId = -1;
            }

            System.Xml.XmlDocument printSubmittedXml = null;

            // Empty XML is produced when no previous submission id is set and the step is a start
            // event; this also happens for a real submission whose prev_submission_id is null and
            // whose latest history step is a start event.
            if (!prevSubmissionId.HasValue && isStartEventStep)
            {
                printSubmittedXml = new VariableXMLGenerator(FormsAppContext.Current).GenerateEmptyXml(FormId).ToXmlDocument();
            }
            else
            {
                printSubmittedXml = new VariableXMLGenerator(FormsAppContext.Current).GetViewDataBySubmission(validInstanceId, this.FormId, prevSubmissionId, submissionId).ToXmlDocument();
            }

            var setting = new FormSetting()
            {
                FormId = FormId,
                RoutingResumeId = resumeId,
                FormMode = FormSetting.Mode.Print,
                SubmissionId = submissionId,
                previousXml = printSubmittedXml,
                uniqueId = uKey,
                StepName = stepName,
                StepId = validStepId,
                RoutingInstanceId = validInstanceId,
                ProcessId = processId,
                Sid = sidUserPrinting
            };

            return setting;
        }

        #endregion

        #region Model retriever

        /// <summary>
        /// Both memoized lookups must succeed; either one null throws
        /// FormNotAssignedToBusinessProcess through NewException rather than NewExceptionToLog.
        /// </summary>
        private cf_bp_processes GetProcessWithValidation()
        {
            cf_bp_processes process = _appContext.BusinessProcessRepository.GetProcessByFormIdMemoize(FormId);
            cf_business_processes processInfo = _appContext.BusinessProcessRepository.FindByFormIdMemoize(FormId);
            if (process == null || processInfo == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormNotAssignedToBusinessProcess);
            }
            return process;
        }

        /// <summary>
        /// Only trigger forms get a real start-event step; a trigger form without a message start
        /// event has the error logged against its bp id (0 when absent) and falls back to step 0
        /// with an empty name instead of throwing.
        /// </summary>
        private (int, string) GetStartEventStepInfo(cf_bp_processes process)
        {
            int processId = process.process_id;
            int stepId;
            string stepName;
            if (_appContext.FormRepository.FindMemoize(FormId).is_triggerform == 1)
            {
                var startEventStep = _appContext.BusinessProcessRepository.GetFirstMessageStartEventByTriggerFormIdMemoize(processId, FormId);
                if (startEventStep != null)
                {
                    stepId = startEventStep.step_id;
                    stepName = startEventStep.name;
                }
                else
                {
                    FormsLoggingService.Current.HandleError(_appContext, LFFormsExceptionFactory.Current.NewExceptionToLog(process.bp_id.GetValueOrDefault(), FormsErrorCode.NoMessageStartEventAssociatedWithTriggerForm));
                    stepId = 0;
                    stepName = String.Empty;
                }
            }
            else
            {
                    stepId = 0;
                    stepName = String.Empty;
            }

            return (stepId, stepName);
        }

        private cf_submissions GetSubmissionWithValidation(int submissionId)
        {
            // Loads with SubmissionPreLoading.None; a null result throws SubmissionNotFoundById.
            cf_submissions submission = cf_submissions.GetSubmissionById(_appContext, submissionId, QuaraZo.EntityModels.SubmissionPreLoading.None);

            if (submission == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.SubmissionNotFoundById);
            }

            return submission;
        }

        /// <summary>
        /// Form submissions reach their step through the step-form mapping; every other submission
        /// is cast to cf_data_submissions, so any other subtype makes the cast throw.
        /// </summary>
        private (int, string) GetSubmissionStepInfo(cf_submissions submission)
        {
            cf_bp_steps step;
            if (submission is cf_form_submissions submission_form)
            {
                step = submission_form.cf_bp_step_form_mapping.cf_bp_steps;
            }
            else
            {
                var submission_data = (cf_data_submissions)submission;
                step = submission_data.cf_bp_steps;
            }

            return (step.step_id, step.name);
        }

        /// <summary>
        /// With rawInstanceId 0 the instance and bp id come from the submission's main instance and
        /// its process; otherwise the given id is used and the bp id is looked up. A bp id of 0,
        /// including a null bp_id, throws InstanceNotAssociatedWithBp.
        /// </summary>
        private (int, int) GetBpAndInstanceWithValidation(cf_submissions submission, int rawInstanceId)
        {
            int bpId = 0;
            int instanceId = 0;
            if (rawInstanceId == 0)
            {
                var instance = submission.cf_bp_main_instances;
                if (instance == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.SubmissionInstanceNotFound);
                }
                instanceId = instance.bp_instance_id;
                var process = instance.cf_bp_processes;
                if (process == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.BusinessProcessNotFoundById);
                }
                bpId = process.bp_id.GetValueOrDefault();
            }
            else
            {
                instanceId = rawInstanceId;
                bpId = cf_bp_main_instances.GetBPIdByMainInstanceId(_appContext, instanceId);
            }
            if (bpId == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InstanceNotAssociatedWithBp);
            }
            return (bpId, instanceId);
        }

        private string GetTimeZone(int processId)
        {
            string timezone;
            // Only an ObnevioIdentity carries a SID, so anonymous users and other identity types
            // get the process time zone.
            if (System.Web.HttpContext.Current.User.Identity is QuaraZo.CommonUtils.ObnevioIdentity currentUser)
            {
                timezone = _appContext.UserRepository.TryGetTimeZoneBySID(currentUser.SID);
            }
            else
            {
                timezone = _appContext.BusinessProcessRepository.GetTimeZoneByProcessId(processId);
            }
            return timezone;
        }

        /// <summary>
        /// The viewSubmission flag is passed through to the helper, which decides whether the user
        /// may open the submission.
        /// </summary>
        private void CheckAccessRight(cf_submissions submission, int bpId, int currentUser, bool viewSubmission)
        {
            FormSubmissionHelper.TestAuthenticationOfSubmission(_appContext, submission, bpId, currentUser, viewSubmission);
        }

        /// <summary>
        /// Replaces FormId with the submission's actual form id and throws when it is 0. The step
        /// id is then overridden by the first history row while the name stays from the mapping;
        /// for example, mapping step 4 "Review" with history step 7 returns step 7 with the name
        /// "Review".
        /// </summary>
        private (int, int, string) GetProcessAndSubmissionStep(cf_submissions submission)
        {
            int processId;
            int stepId;
            string stepName;
            if (submission is cf_form_submissions submission_form)
            {
                processId = submission_form.process_id.Value;
                FormId = submission_form.GetActualFormId();
                if (FormId == 0)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormIdNotFoundInSubmission);
                }

                stepName = submission_form.cf_bp_step_form_mapping.cf_bp_steps.name;
                stepId = submission_form.cf_bp_step_form_mapping.cf_bp_steps.step_id;
            }
            else
            {
                var submission_data = (cf_data_submissions)submission;
                processId = submission_data.process_id;
                stepName = submission_data.cf_bp_steps.name;
                stepId = submission_data.cf_bp_steps.step_id;
            }

            cf_bp_worker_instance_history stepOfForm = submission.worker_instance_history.FirstOrDefault();
            if (stepOfForm != null)
            {
                stepId = stepOfForm.cf_bp_steps.step_id;
            }
            return (processId, stepId, stepName);
        }

        /// <summary>
        /// A previous id of -1 means the submission itself serves as the previous one. Empty XML is
        /// produced only when the previous id is null and the submission's first history step is a
        /// start event; for example, the resume path passes 0 when there is no last submission,
        /// which takes the view-data branch.
        /// </summary>
        private System.Xml.XmlDocument GeneratePreviousXml(int submissionId, int? previousSubmissionId, int instanceId)
        {
            bool submittedByStartEventStep = false;
            if (previousSubmissionId == -1)
            {
                previousSubmissionId = submissionId;
            }

            if (submissionId > 0)
            {
                var sub = cf_submissions.GetSubmissionById(_appContext, submissionId, QuaraZo.EntityModels.SubmissionPreLoading.None);
                if (sub != null)
                {
                    var lastStepToHaveViewedForm = sub.worker_instance_history.FirstOrDefault();
                    if (lastStepToHaveViewedForm != null)
                    {
                        submittedByStartEventStep = lastStepToHaveViewedForm.cf_bp_steps.step_type == "startEvent";
                    }
                }
            }
            System.Xml.XmlDocument printSubmittedXml = null;

            if (!previousSubmissionId.HasValue && submittedByStartEventStep)
            {
                printSubmittedXml = new VariableXMLGenerator(_appContext).GenerateEmptyXml(FormId).ToXmlDocument();
            }
            else
            {
                printSubmittedXml = new VariableXMLGenerator(_appContext).GetViewDataBySubmission(instanceId, FormId, previousSubmissionId, submissionId).ToXmlDocument();
            }
            return printSubmittedXml;
        }

        /// <summary>
        /// The repository reports verification problems through the out parameter. Only a
        /// NoDashboardPermission error is examined here: users with performance-dashboard view
        /// access on the process get the instance anyway; otherwise users who could perform the
        /// task get NoPermissionViewTaskThroughDashboard, and everyone else gets the repository's
        /// exception.
        /// </summary>
        private cf_bp_worker_instnc_to_resume GetInstanceToResumeWithValidation(string resumeId, int currentUserId)
        {
            var workerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(_appContext);
            LFFormsException lfFormsException;
            cf_bp_worker_instnc_to_resume instanceToResume = workerInstanceToResumeRepository.GetandVerifyWorkerInstanceToResume(resumeId, currentUserId, out lfFormsException);

            if (lfFormsException != null && lfFormsException.GetErrorCode() == FormsErrorCode.NoDashboardPermission)
            {
                if (!LfFormsRoles.Current.HasDashboardViewAccess(_appContext, instanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value, DashboardType.PerformanceDashboard))
                {
                    if (new TaskAssignmentService(_appContext).IsTaskAvailableAndUserCanPerformTask(instanceToResume, currentUserId))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoPermissionViewTaskThroughDashboard);
                    }
                    throw lfFormsException;
                }
            }
            return instanceToResume;
        }

        /// <summary>
        /// Processes without a bp id skip the scope check; otherwise the user must be within the
        /// process tenant scope or UserCannotAccessRouting is thrown.
        /// </summary>
        private void CheckAccessRight(cf_bp_worker_instances workerInstance)
        {
            int? processBpId = workerInstance.cf_bp_main_instances.cf_bp_processes.bp_id;
            if (processBpId.HasValue && !LfFormsRoles.Current.WithInScope(_appContext, TenantScope.Process, processBpId.Value))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserCannotAccessRouting);
            }
        }

        /// <summary>
        /// A form id of 0 on the resume record throws FormIdNotFoundInSubmission, so FormId is only
        /// replaced with a non-zero id.
        /// </summary>
        private void UpdateFormIdWithValidation(cf_bp_worker_instnc_to_resume instanceToResume)
        {
            int formId = instanceToResume.GetActualFormId();

            if (formId == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormIdNotFoundInSubmission);
            }
            FormId = formId;
        }

        private (int, string) GetUserTaskInfo(cf_bp_steps currentStep)
        {
            // The current step's flow object must be a UserTask; any other flow object type makes
            // the cast throw.
            var userTask = (UserTask)RoutingStep.GetObjectFromDb(currentStep).FlowObject;
            int stepId = userTask.StepId;
            var stepName = userTask.Name;
            return (stepId, stepName);
        }

        /// <summary>
        /// Read-only requests always get ViewDraft. Otherwise, when the task owner snapshot's SID
        /// matches the current identity, an existing draft gives EditDraft and no draft gives Edit;
        /// with no snapshot or another owner the mode is Edit. The initial View is never returned.
        /// </summary>
        private Mode GetFormModeByResume(cf_bp_worker_instnc_to_resume instanceToResume, bool isReadOnly)
        {
            var mode = FormSetting.Mode.View;
            if (isReadOnly == true)
            {
                mode = FormSetting.Mode.ViewDraft;
            }
            else
            {
                // The identity cast runs only when a snapshot exists, thanks to short-circuit
                // evaluation, and then requires an ObnevioIdentity.
                if (instanceToResume.task_owner_snapshot != null && instanceToResume.task_owner_snapshot.sid == ((QuaraZo.CommonUtils.ObnevioIdentity)System.Web.HttpContext.Current.User.Identity).SID)
                {
                    if (!instanceToResume.draft_id.HasValue)
                    {
                        mode = FormSetting.Mode.Edit;
                    }
                    else
                    {
                        mode = FormSetting.Mode.EditDraft;
                    }
                }
                else
                {
                    mode = FormSetting.Mode.Edit;
                }
            }

            return mode;
        }
        #endregion


        #region construct json to string
        /// <summary>
        /// Mode is written first, then one data provider built from the setting supplies the
        /// serialized form info, the UTC offset and the authentication flag. No caller here passes
        /// retainCollection, so it is always null.
        /// </summary>
        private void ConstructFormInfo(FormSetting formSetting, bool prevXml = true, System.Collections.Specialized.NameValueCollection retainCollection = null)
        {
            Mode = formSetting.FormMode.ToString();
            var dataProvider = new ModernFormDataProvider(formSetting);
            var formInfo = dataProvider.GetFormsInfo(prevXml, retainCollection);
            FormInfo = JsonConvert.SerializeObject(formInfo);

            ProcessUtfOffset = dataProvider.GetProcessUtcOffset();
            IsUserAuthenticated = dataProvider.GetIsUserAuthenticated();
        }

        private void ConstructFormJson()
        {
            // Uses the current FormId, so print and thumbnail layouts follow any form id replaced
            // during setting construction.
            var layoutProvider = new ModernFormLayoutProvider(FormId);
            FormJson = layoutProvider.GetExportedJson();
        }
        #endregion


    }
}
