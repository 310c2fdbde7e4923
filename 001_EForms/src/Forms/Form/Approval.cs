using E_Forms.Classes;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.Routing;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// View model for the approval and task review page. It is configured in one of three ways:
    /// from an instance id only, from a routing resume id (a worker-to-resume row), or from a
    /// submission id. The output is then rendered by PopulateForm.
    /// </summary>
    public class Approval : _BaseFormModel
    {
        private int _routingInstanceId;
        private int _workerInstanceId;
        private string _routingResumeId;
        private string _taskName;
        private string _stepName;
        private int _taskId;
        private string _instanceName;
        private bool? _AllowSaveDraftBtnForTaskReview;

        private cf_bp_worker_instnc_to_resume _workerInstanceToResume;
        private cf_business_processes _businessProcess;
        private string _BusinessName;

        /// <summary>
        /// provided through query string
        /// </summary>
        public int? Prev_SubmissionId { get; set; }
        public int SubmissionId { get; set; }
        public string FormMode { get; set; }
        public string returnUrl { get; set; }
        /// <summary>
        /// Whether or not the form has been opened in view mode. This form is read only.
        /// </summary>
        public bool IsViewing { get; set; }
        /// <summary>
        /// Whether or not this is a form submission, not data submission.
        /// </summary>
        public bool IsFormSubmission { get; set; }
        public int FormId { get; set; }

        public string resumeId
        {
            get
            {
                return _routingResumeId;
            }
        }

        public int InstanceId
        {
            get
            {
                return _routingInstanceId;
            }
        }

        /// <summary>
        /// Resolves the process from ProcessId first and falls back to the main instance of
        /// InstanceId. Only a non-null result is cached, so a failed lookup is repeated on every
        /// access.
        /// </summary>
        private cf_business_processes _BusinessProcess
        {
            get
            {
                if (_businessProcess == null)
                {
                    if (ProcessId != 0)
                    {
                        _businessProcess = FormsAppContext.Current.BusinessProcessRepository
                            .GetBusinessProcessByProcessId(ProcessId);
                        return _businessProcess;
                    }
                    else if (InstanceId != 0)
                    {
                        var mainInstance = FormsAppContext.Current.BusinessProcessRepository
                            .FindInstanceByInstanceId(InstanceId,
                                InstancePreloadingMode.None);
                        if (mainInstance != null)
                        {
                            _businessProcess = mainInstance.cf_bp_processes.cf_business_processes;
                        }
                    }
                    else
                    {
                        // never supposed to reach, one of process Id and instance Id 
                        // must exist to be able to retrieve BusinessName
                        LFFormsExceptionFactory.Current.NewException(
                            FormsErrorCode.FORBIDDEN_FORM_RENDERING);
                    }
                }
                return _businessProcess;
            }
        }

        public bool IsPublished
        {
            get
            {
                if (_BusinessProcess == null)
                    return false;

                // Only is_activated == 1 counts as published; any other value, or a missing
                // process, reads as unpublished.
                return _BusinessProcess.is_activated == 1;
            }
        }

        public string BusinessName
        {
            get
            {
                // The process is consulted only for a positive ProcessId; otherwise the stored
                // _BusinessName is returned unchanged.
                if (ProcessId > 0)
                {
                    _BusinessName = _BusinessProcess.name;
                }
                return _BusinessName;
            }
        }

        /// <summary>
        /// Get instance name
        /// </summary>
        public string InstanceName
        {
            get
            {
                // null means "not loaded yet". A missing instance is cached as "" so the lookup
                // runs once.
                if (_instanceName == null)
                {
                    var instance = cf_bp_main_instances
                        .GetMainProcessInstanceByProcessMainInstanceId(AppContext, InstanceId,
                        MainInstancePreLoading.None);
                    _instanceName = instance == null ? "" : instance.title;
                }

                return _instanceName;
            }
        }

        /// <summary>
        /// Get Task name
        /// </summary>
        public string TaskName
        {
            get
            {
                if (_taskName == null)
                {
                    var worker = cf_bp_worker_instances.GetProcessWorkerInstanceById(AppContext, _workerInstanceId);
                    _taskName = worker == null ? "" : worker.cf_bp_steps.name;
                }
                return _taskName;
            }
        }

        /// <summary>
        /// Get step name
        /// </summary>
        public string StepName
        {
            get
            {
                // Unlike TaskName, an empty cached value is looked up again on every access. When
                // no step name is found, the task name is returned instead.
                if (string.IsNullOrEmpty(_stepName))
                {
                    var instance = cf_bp_worker_instnc_to_resume.GetInstanceResumedByWorkerIntanceId(AppContext, _workerInstanceId);
                    _stepName = instance == null ? "" : instance.step_name;
                }
                if (!string.IsNullOrEmpty(_stepName)) return _stepName;

                return TaskName;
            }
        }

        /// <summary>
        /// Get TaskID
        /// </summary>
        public int TaskID
        {
            get
            {
                // 0 doubles as "not loaded", so a missing worker, which also yields 0, is queried
                // again on each access.
                if (_taskId == 0)
                {
                    var worker = cf_bp_worker_instances.GetProcessWorkerInstanceById(AppContext, _workerInstanceId);
                    _taskId = worker == null ? 0 : worker.cf_bp_steps.step_id;
                }
                return _taskId;
            }
        }

        /// <summary>
        /// Get whether save draft button should be shown should show for this task review if save is enabled.
        /// </summary>
        public bool AllowSaveDraftBtnForTaskReview
        {
            get
            {
                // Nullable so that a false result is cached as well as true. A missing worker
                // instance defaults to showing the button; otherwise the step's definition_json is
                // read as a UserTask.
                if (!_AllowSaveDraftBtnForTaskReview.HasValue)
                {
                    var instance = cf_bp_worker_instances.GetProcessWorkerInstanceById(AppContext, _workerInstanceId);
                    if (instance == null)
                    {
                        _AllowSaveDraftBtnForTaskReview = true;
                    }
                    else
                    {
                        var helper = new DataContractJsonSerialization();
                        var step = (UserTask)helper.DeserializeObject(typeof(UserTask), instance.cf_bp_steps.definition_json);
                        _AllowSaveDraftBtnForTaskReview = step.AllowSaveDraftBtnForTaskReview;
                    }
                }
                return _AllowSaveDraftBtnForTaskReview.Value;
            }
        }

        /// <returns> submissionId and instanceId </returns> 
        public static Tuple<int, int> GetSubmissionInstanceIdFromResumeId(IEntityContext context, String resumeId)
        {
            var worker_instnc_to_resume_archive_repo = new WorkerInstanceToResumeArchiveRepository(context);
            var submission = worker_instnc_to_resume_archive_repo.GetFirstCompletedSubmissionFromResumeId(resumeId);

            // Returns null when the resume id has no completed archived submission.
            // bp_instance_id.Value throws InvalidOperationException if the archive row has no
            // instance id.
            if (submission != null)
                return new Tuple<int, int>(submission.submission_id, submission.bp_instance_id.Value);
            else
                return null;
        }

        /// <summary>
        /// Constructor with instance Id, used when local probes website to verify instance.
        /// </summary>
        public Approval(int instanceId, UrlHelper urlHelper)
            : base(urlHelper)
        {
            // Only the instance id is set. ProcessId stays 0, so _BusinessProcess resolves the
            // process through InstanceId.
            _routingInstanceId = instanceId;
        }

        /// <summary>
        /// Constructor that is called with a resume Id
        /// </summary>
        /// <param name="routingResumeId">Resume Id for incoming step</param>
        /// <param name="currentUserId">Logged in user to authorize</param>
        /// <param name="returnurl">Where to return after approval page. Can be non-existent.</param>
        /// <param name="urlHelper">Required parameter for MVC Apps</param>
        /// <param name="readonly">Authorize user to view permissions?</param>
        public Approval(string routingResumeId, int currentUserId, string returnurl, UrlHelper urlHelper, bool @readonly = false, TempDataDictionary tempData = null) : base(urlHelper)
        {
            // Order matters here. The resume row is verified, authorization errors are handled,
            // and the form is configured; only then are the retained data, _routingResumeId and
            // IsFormSubmission set. _routingResumeId is assigned only on this success path, and
            // PopulateForm treats a null value as "not opened from a resume id".
            returnUrl = returnurl;
            IsViewing = @readonly;
            try
            {
                var worker_to_resume_repo = new WorkerInstanceToResumeRepository(AppContext);
                _workerInstanceToResume = worker_to_resume_repo.GetandVerifyWorkerInstanceToResume(routingResumeId,
                    currentUserId, out var userAuthzException);

                _stepName = _workerInstanceToResume == null ? "" : _workerInstanceToResume.step_name;

                if (userAuthzException != null && userAuthzException.GetErrorCode() == FormsErrorCode.USER_AUTHORIZATION_MANAGE_TASKS_PERMISSION)
                {
                    // A user with read-only performance dashboard access to the process may still
                    // open the task despite lacking the manage-tasks permission. This reads
                    // _workerInstanceToResume's navigation chain and bp_id.Value, so both must be
                    // present when this error code comes back.
                    var currentUserIsReadonlyAdminForTask = LfFormsRoles.Current.HasDashboardViewAccess(AppContext,
                        _workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value,
                        DashboardType.PerformanceDashboard);
                    if (!currentUserIsReadonlyAdminForTask)
                    {
                        var taskAssignmentService = new TaskAssignmentService(AppContext);
                        // If the task is available and this user could perform it, yet
                        // authorization still failed, the task is held by someone else. The more
                        // specific ownership error is thrown instead of the generic one.
                        if (taskAssignmentService.IsTaskAvailableAndUserCanPerformTask(_workerInstanceToResume, currentUserId))
                        {
                            // indeterminate state: claimed by another user or reassigned to another user
                            throw LFFormsExceptionFactory.Current.NewException(
                                FormsErrorCode.USER_DOES_NOT_OWN_TASK_ASSIGNMENT);
                        }

                        throw userAuthzException;
                    }
                }

                //A worker instance might have multiple draft submission records in cf_submissions table
                ConfigureWithWorkerToResume(_workerInstanceToResume, currentUserId);
                //This value will only be used when view task submissions
                this.UserRetainCollection = this.RetrieveUserRetainedData(tempData, this.FormId, 0, routingResumeId, 0);
                _routingResumeId = routingResumeId;
                IsFormSubmission = true;
                return;
            }
            // view submission only
            catch (LFFormsException e)
                when (e.GetErrorCode() == FormsErrorCode.WORKER_TO_RESUME_REASSIGNED ||
                    // If it is a task resume Id, then it might be treated as a task submission resume id.
                    e.GetErrorCode() == FormsErrorCode.TASK_NOT_VISIBLE_OR_NOT_AVAILABLE)
            {
                // workerInstanceToResume is null if more than one row is returned. When this happens it could
                // be the case that the user opens up a copy of this instance.
                var submissionInstanceId = GetSubmissionInstanceIdFromResumeId(AppContext, routingResumeId);
                // Only the reassigned and not-visible error codes reach this point. Every other
                // exception from the try block propagates unchanged. The fallback opens the first
                // completed archived submission for the resume id as a plain submission view.
                if (submissionInstanceId != null)
                {
                    try
                    {
                        //this will throw exceptions if the user should not view this submission.
                        ConfigureWithSubmissionInstance(submissionInstanceId.Item1, submissionInstanceId.Item2, currentUserId);
                        // IsFormSubmission is left to ConfigureWithSubmissionInstance, which
                        // derives it from the submission subtype. _routingResumeId stays null, so
                        // PopulateForm takes the submission-view branch.
                        return;
                    }
                    catch (Exception)
                    {
                        // We couldn't configure it, so throw the original error.
                    }
                }
                // Rethrows the original reassigned or not-visible error. This happens both when no
                // archived submission exists and when configuring from it failed for any reason.
                throw;
            }
        }

        /// <summary>
        /// Constructor based on submission Id
        /// </summary>
        /// <param name="submissionId">Submission Id for this approval page</param>
        /// <param name="bpInstanceId">Optional: Instance Id. If you pass it in, the submission will be authorized against this instance Id</param>
        public Approval(int submissionId, int bpInstanceId, int currentUser, string returnurl, UrlHelper urlHelper, bool viewSubmission = false, bool @readonly = false) : base(urlHelper)
        {
            var submissionRepository = new SubmissionRepository(FormsAppContext.Current);
            // With viewSubmission set, this pre-check is skipped. ConfigureWithSubmissionInstance
            // still authorizes, passing the same flag.
            if (!viewSubmission)
            {
                // We check whether the user was attempting to gain access to a taskform that he shouldn't have.
                // BpInstanceId is optional and is not set in the current server-side code. Client side codes do no provide it either.
                FormSubmissionHelper.CheckAuthorityGetSub(AppContext, submissionRepository, submissionId, false);
            }
            IsViewing = @readonly;
            returnUrl = returnurl;
            this.ConfigureWithSubmissionInstance(submissionId, bpInstanceId, currentUser, viewSubmission);
        }

        /// <summary>
        /// Expects a non-null resume row; its worker instance and step are dereferenced
        /// immediately. It sets ProcessId, FormId and the routing ids, and throws if the tenant or
        /// the actual form id does not match.
        /// </summary>
        private void ConfigureWithWorkerToResume(cf_bp_worker_instnc_to_resume workerInstanceToResume, int currentUser)
        {
            var workerInstance = workerInstanceToResume.cf_bp_worker_instances;
            var step = workerInstance.cf_bp_steps;
            ProcessId = workerInstance.current_process_id;
            StepIdOfTriggerForm = step.step_id;

            // only fill the latest draft when the step is visible and available
            SubmissionId = workerInstanceToResume.cf_submissions != null
                && new TaskAssignmentService(AppContext).IsTaskVisibleAndUserCanPerformTask(workerInstanceToResume, currentUser)
                ? workerInstanceToResume.draft_id.Value
                : 0;

            // The expression evaluates to 0 when the main instance has no last submission.
            Prev_SubmissionId = workerInstance.cf_bp_main_instances.GetLastSubmission() == null ?
                0 * -1 : // for null prev submission, always insert forms and keep using version 0;
                workerInstance.cf_bp_main_instances.GetLastSubmission().submission_id;

            _taskName = step.name;

            var processId = workerInstance.cf_bp_main_instances.cf_bp_processes.bp_id;
            // The tenant scope check runs only when the process has a bp_id; a null bp_id skips
            // it.
            if (processId.HasValue)
            {
                if (!LfFormsRoles.Current.WithInScope(AppContext, TenantScope.Process, processId.Value))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.CURRENT_TENANT_NOT_MATCH);
                }
            }

            // We only allow 1-1 mapping between task form and Resume Id. It is where we store form step and instance Ids.
            // This allows us to show forms that might have been modified since the last time the user viewed the task review page.
            // (different steps might use the same form), but also allows us to show forms if the user comes back to this
            // task after having possibly used a different form before.
            _workerInstanceId = workerInstance.instance_id;
            _routingInstanceId = workerInstance.bp_instance_id;
            // 0 means no actual form could be resolved for this resume row, and it is raised as a
            // logged error.
            int formId = workerInstanceToResume.GetActualFormId();
            if (formId == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                FormsErrorCode.ACTUAL_FORM_ID_NOT_FOUND);
            }
            FormId = formId;
            FormMode = "submit";

            // Must follow the FormId assignment, since it loads values for that form.
            this.PopulateFormValues(FormId);
        }

        /// <summary>
        /// Uses its own entity context for the duration of the method. It loads the submission and
        /// resolves the instance and process. Authorization runs before any submission ids are
        /// copied onto the model, and every failure is thrown as a logged error.
        /// </summary>
        private void ConfigureWithSubmissionInstance(int submissionId, int bpInstanceId, int currentUser, bool viewSubmission = false)
        {
            using (var context = new LFFormsEntities())
            {
                var submission = context.cf_submissions
                    .FirstOrDefault(s => s.submission_id == submissionId);
                if (submission == null)
                {
                    // no submission record with this submission Id
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.SUBMISSION_NOT_EXIST);
                }

                int processId = 0;
                if (submission.submission_worker_instance_history != null)
                {
                    var incoming = submission.submission_worker_instance_history.cf_bp_worker_instnc_to_resume_archive;
                    _stepName = incoming == null ? "" : incoming.step_name;
                }

                // 0 means no instance id was supplied, so it is taken from the submission. A
                // supplied id replaces the submission's own instance, and the process id is looked
                // up from it instead.
                if (bpInstanceId == 0)
                {
                    // if there is an instance Id, we do not check error against it.
                    var instance = submission.cf_bp_main_instances;
                    if (instance == null)
                    {
                        // this is a form submission and we need the instanceId
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                            FormsErrorCode.PROCESS_INSTANCE_ARCHIVE_NOT_EXIST);
                    }

                    _routingInstanceId = instance.bp_instance_id;
                    var process = instance.cf_bp_processes;
                    if (process == null)
                    {
                        // instance should be attached to a process, required pre-load enum
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.PROCESS_INSTANCE_WITHOUT_PROCESS);
                    }
                    // A null bp_id becomes 0 and is rejected by the check below.
                    processId = process.bp_id.GetValueOrDefault();
                }
                else
                {
                    _routingInstanceId = bpInstanceId;
                    processId = cf_bp_main_instances.GetBPIdByMainInstanceId(new FormsAppContext(context), _routingInstanceId);
                }
                if (processId == 0)
                {
                    // process Id is required, invalid instance Id porvided.
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.PROCESS_DEFINITION_ARCHIVE_NOT_EXIST);
                }

                // authorization for submission
                FormSubmissionHelper.TestAuthenticationOfSubmission(this.AppContext, submission, processId, currentUser, viewSubmission);

                Prev_SubmissionId = submission.prev_submission_id;
                SubmissionId = submission.submission_id;
                // The subtype decides the path. Data submissions render no form, so FormId is
                // never set on that path.
                IsFormSubmission = submission is cf_form_submissions;

                // Form and Data submission are handled differently:
                if (!IsFormSubmission)
                {
                    var dataSubmission = (cf_data_submissions)submission;
                    ProcessId = dataSubmission.process_id;
                    _taskName = dataSubmission.cf_bp_steps.name;
                    _taskId = dataSubmission.cf_bp_steps.step_id;

                    //We no longer need to populate the form for data submissions.
                    return;
                }
                //This is a form submission... so we can load the wonderful form.
                var formSubmission = (cf_form_submissions)submission;
                // process_id.Value throws if a form submission has no process id.
                ProcessId = formSubmission.process_id.Value;
                FormId = formSubmission.GetActualFormId();
                if (FormId == 0)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.ACTUAL_FORM_ID_NOT_FOUND);
                }
                PopulateFormValues(FormId);
                _taskName = formSubmission.cf_bp_step_form_mapping.cf_bp_steps.name;
                _taskId = formSubmission.cf_bp_step_form_mapping.cf_bp_steps.step_id;
            }
        }

        public MvcHtmlString PopulateForm()
        {
            using (_DB = new LFFormsEntities())
            {
                // -1 is a marker meaning "use the current submission as the previous one".
                if (Prev_SubmissionId == -1)
                    Prev_SubmissionId = SubmissionId;

                bool isFormLaunch = false;
                // isFormLaunch becomes true only when the submission's first worker history step
                // has step_type "startEvent". This also replaces _taskId with that step's id.
                if (SubmissionId > 0)
                {
                    var curSubmission = cf_submissions.GetSubmissionById(AppContext, SubmissionId);
                    if (curSubmission != null)
                    {
                        var firstWorkerHistory = curSubmission.worker_instance_history.FirstOrDefault();
                        if (firstWorkerHistory != null)
                        {
                            _taskId = firstWorkerHistory.cf_bp_steps.step_id;
                            isFormLaunch = firstWorkerHistory.cf_bp_steps.step_type == "startEvent";
                        }
                    }
                }

                XmlDocument generatedXml = new XmlDocument();
                // Empty XML is generated only when Prev_SubmissionId is null and the submission
                // started at a start event. A Prev_SubmissionId of 0 is not null, so it goes
                // through the previous-submission path.
                if (Prev_SubmissionId == null && isFormLaunch)
                {
                    //if it is form launch, we generate empty xml based on form
                    generatedXml = new VariableXMLGenerator(FormsAppContext.Current).GenerateEmptyXml(FormId).ToXmlDocument();
                }
                else
                {
                    generatedXml = new VariableXMLGenerator(FormsAppContext.Current).GetViewDataBySubmission(_routingInstanceId,
                        FormId, Prev_SubmissionId, SubmissionId).ToXmlDocument();
                }

                // A null resume id means the model was built from a submission or instance id. The
                // form opens in view-and-work mode, and no user-retained data is passed.
                if (_routingResumeId == null)
                {
                    var setting = new FormSetting()
                    {
                        FormId = FormId,
                        AppendFormData = true,
                        FormMode = FormSetting.Mode.ViewAndWorkOnParticipationTaskSubmission,
                        RoutingInstanceId = _routingInstanceId,
                        SubmissionId = SubmissionId,
                        ProcessId = ProcessId,
                        RedirectUrl= returnUrl,
                        StepName = TaskName,
                        StepId = TaskID,
                        previousXml = generatedXml
                    };
                    var formGenerator = new E_Forms.Classes.FormGenerator();
                    return MvcHtmlString.Create(formGenerator.PopulateForm(setting, true, false, null, null));
                }
                else
                {
                    // This branch is reached only after the resume-id constructor succeeded, which
                    // is the only path that sets _routingResumeId, so _workerInstanceToResume is
                    // populated. Task id and name are overwritten from the step's UserTask
                    // definition.
                    var node = RoutingStep.GetObjectFromDb(_workerInstanceToResume.cf_bp_worker_instances.cf_bp_steps);
                    var userTask = (UserTask)node.FlowObject;

                    // Prepare variables
                    _taskId = userTask.StepId;
                    _taskName = userTask.Name;
                    // Mode selection works as follows. Viewing gives view mode. No draft gives a
                    // fresh participation step. A draft whose task owner snapshot SID equals the
                    // current user's SID gives edit mode. Any other draft gives a fresh
                    // participation step. The identity cast is reached only when draft_id and the
                    // snapshot are both non-null, and it throws InvalidCastException for any other
                    // identity type.
                    FormSetting setting = new FormSetting()
                    {
                        FormId = FormId,
                        AppendFormData = true,
                        StepId = _taskId,
                        FormMode = IsViewing
                            ? FormSetting.Mode.ViewAndWorkOnParticipationTaskSubmission
                            : _workerInstanceToResume.draft_id == null
                                ? FormSetting.Mode.DoParticipationStep
                                : _workerInstanceToResume.task_owner_snapshot != null && _workerInstanceToResume.task_owner_snapshot.sid == ((ObnevioIdentity)HttpContext.Current.User.Identity).SID
                                    ? FormSetting.Mode.EditSubmission
                                    : FormSetting.Mode.DoParticipationStep,
                        ProcessId = ProcessId,
                        RoutingInstanceId = _routingInstanceId,
                        WorkerInstanceId = _workerInstanceId,
                        RoutingResumeId = _routingResumeId,
                        StepName = _taskName,
                        SubmissionId = SubmissionId,
                        RedirectUrl = returnUrl,
                        AllSectionsReadonly = this.IsViewing,
                        previousXml = generatedXml
                    };
                    var formGenerator = new E_Forms.Classes.FormGenerator();
                    return MvcHtmlString.Create(formGenerator.PopulateForm(setting, true, false, null, UserRetainCollection));
                }
            }
        }

        /// <summary>
        /// Returns false when the model was not built from a resume row. bp_id.Value throws if the
        /// process has no bp_id.
        /// </summary>
        public bool HasDataAdminRights()
        {
            if (_workerInstanceToResume != null)
            {
                return LfFormsRoles.Current.IsUserInRole(AppContext, FormsBusinessProcessRole.FormsDataAdminExceptParticipants, _workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value, TenantScope.Process);
            }
            return false;
        }

        public bool HasProcessAdminRights()
        {
            if (_workerInstanceToResume != null)
            {
                return LfFormsRoles.Current.IsUserInRole(AppContext, FormsBusinessProcessRole.FormsProcessAdmin, _workerInstanceToResume.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id.Value, TenantScope.Process);
            }
            return false;
        }
    }

    /// <summary>
    /// Reopens a saved submission. The first constructor is read-only; the second is editable and
    /// carries user-retained data.
    /// </summary>
    public class ResumeSubmission : _BaseFormModel
    {
        public string ReturnUrl { get; set; }
        public int SubmissionId { get; set; }
        public MvcHtmlString FormResources { get; set; }
        public bool IsReadOnly { get; set; }

        public ResumeSubmission(int formId, int submissionId, UrlHelper urlHelper) : base(urlHelper)
        {
            IsReadOnly = true;
            this.FormId = formId;
            SubmissionId = submissionId;
            using (_DB = new LFFormsEntities())
            {
                this.PopulateFormValues(0);
                // Falls back to 640px when PopulateFormValues leaves FormWidth null.
                this.FormWidth = this.FormWidth == null ? "640px" : this.FormWidth;
            }
        }

        public ResumeSubmission(int formId, int submissionId, string returnUrl, UrlHelper urlHelper, TempDataDictionary tempData) : base(urlHelper)
        {
            IsReadOnly = false;
            this.FormId = formId;
            this.ReturnUrl = returnUrl;
            // Runs before PopulateFormValues and before SubmissionId is assigned. It uses
            // StepIdOfTriggerForm as it stands at this point, with an empty resume id.
            this.UserRetainCollection = this.RetrieveUserRetainedData(tempData, this.FormId, this.StepIdOfTriggerForm, "", submissionId);

            using (_DB = new LFFormsEntities())
            {
                SubmissionId = submissionId;
                this.PopulateFormValues(0);
                this.FormWidth = this.FormWidth == null ? "640px" : this.FormWidth;
            }
        }

        public MvcHtmlString PopulateForm()
        {
            string timezone;
            // Users with an ObnevioIdentity get their own time zone looked up by SID; anyone else
            // gets the process time zone.
            if ((HttpContext.Current.User.Identity) is ObnevioIdentity)
            {
                timezone = _UserRepo.TryGetTimeZoneBySID(((ObnevioIdentity)HttpContext.Current.User.Identity).SID);
            }
            else
            {
                timezone = _BusinessRepo.GetTimeZoneByProcessId(ProcessId);
            }
            var submission = cf_submissions.GetSubmissionById(FormsAppContext.Current, SubmissionId);
            cf_bp_steps step;
            // Form submissions reach their step through the step-form mapping, while data
            // submissions hold it directly.
            if (submission is cf_form_submissions)
            {
                step = ((cf_form_submissions)submission).cf_bp_step_form_mapping.cf_bp_steps;
            }
            else
            {
                step = ((cf_data_submissions)submission).cf_bp_steps;
            }
            // Only save-draft and save actions switch away from a fresh participation step:
            // read-only gives view mode, otherwise edit mode.
            FormSetting.Mode mode = FormSetting.Mode.DoParticipationStep;
            if (submission != null)
            {
                if (submission.action == NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT ||
                        submission.action == NoTranslate.STR_XPATH_ACTION_SAVE)
                {
                    if (IsReadOnly)
                    {
                        mode = FormSetting.Mode.ViewAndWorkOnParticipationTaskSubmission;
                    }
                    else
                    {
                        mode = FormSetting.Mode.EditSubmission;
                    }
                }
            }
            // deserialize the flow object on worker step, set the timestamp so to let form generator know if it is user retained data
            new RoutingStep(FormsAppContext.Current).DeserializeFlowObject(step.definition_json);
            // IsDraft is always true on this path.
            FormSetting setting = new FormSetting()
            {
                FormId = FormId,
                StepId = StepIdOfTriggerForm,
                ProcessId = ProcessId,
                SubmissionId = SubmissionId,
                AppendFormData = true,
                IsDraft = true,
                Timezone = timezone,
                FormMode = mode,
                StepName = step.name,
                RedirectUrl = this.ReturnUrl,
                HideDownloadUrl = this.IsReadOnly
            };
            var formGenerator = new E_Forms.Classes.FormGenerator();
            return MvcHtmlString.Create(formGenerator.PopulateForm(setting, true, false, null, UserRetainCollection));
        }
    }
}
