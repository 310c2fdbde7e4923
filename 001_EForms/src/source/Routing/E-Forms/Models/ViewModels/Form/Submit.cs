/*
 * Turns one posted form request into submission data, then validates it and stores or routes it.
 * Initialize must run first. It resolves the logged-on user, any worker instance to resume, the
 * lookup values, the draft or existing submission record and the attachments to remove.
 * RetrieveDataFromForm then compares each posted field with the latest process data, fills in
 * read-only, kept and default values, evaluates read-only formulas and validates. Callers then use
 * CheckToSaveToDB, CreateRoutingRequest and ProcessRouting. Form, field-data, lookup and
 * formula-field metadata are kept per form id in SubmissionCache and rebuilt when the form or
 * process has a newer update time than the cached "lu" entry.
 */
using E_Forms.Classes;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.DomainServices;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.FormsValidation;
using QuaraZo.CommonUtils.FormsValidation.FieldNameParsers;
using QuaraZo.CommonUtils.FormsValidation.FieldValidators;
using QuaraZo.CommonUtils.FormsValidation.FormValidator;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.FormulaParser;
using QuaraZo.FormsModel.AttributeTokens;
using QuaraZo.Routing;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;
using static E_Forms.Classes.FormDataProcessor;
using static E_Forms.Classes.ReadOnlyDataProcessor;
using static QuaraZo.EntityModels.cf_bp_worker_instnc_to_resume;
using static QuaraZo.EntityModels.cf_forms;
using static QuaraZo.EntityModels.cf_submissions;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// Holds the state of a single posted request. The constructor takes the routing identifiers,
    /// Initialize fills the user, submission and attachment state, and the later public methods
    /// read and change these members, so calls on one instance depend on earlier calls having run.
    /// </summary>
    public class Submit : BaseViewModel
    {
        /// <summary>
        /// The same list object is passed to InsertReadOnlyItemsIntoData and to
        /// DetermineWhetherUseLookupValue. Whatever the first call leaves in it is seen by the
        /// second call during the same RetrieveDataFromForm run.
        /// </summary>
        private List<string> DontReplaceWithLookupValue = new List<string>();
        /// <summary>
        /// Shared by InsertReadOnlyItemsIntoData, DetermineWhetherUseLookupValue and
        /// CalculateReadOnlyFormulas. Submitted entries whose member path is in this set are not
        /// turned into formula targets when read-only formulas are recalculated.
        /// </summary>
        private HashSet<string> excludedFormulaMemberPaths = new HashSet<string>();
        /// <summary>
        /// Assigned only through the out parameter in CheckRoutingInstanceToResume and cleared by
        /// ReleaseWorkerInstanceToResume. When it is set, validation reads row counts and dropdown
        /// values from the instance's earlier submissions. A save action then writes a draft onto
        /// the instance's submission instead of writing attribute rows.
        /// </summary>
        private cf_bp_worker_instnc_to_resume workerInstance;

        /// <summary>
        /// Writable from outside but readable only inside the class. Zero means no process:
        /// GetNewSubmission then sets no process or step on the record.
        /// </summary>
        public int RoutingProcessId { private get; set; }

        public int FormId { get; private set; }

        public int SubmissionId { get; private set; }

        public int? Prev_SubmissionId { get; private set; }
        public int RoutingInstanceId { get; private set; }

        public string Action { get; private set; }

        public bool IsDraft { get; private set; }

        public bool IsDemo { get; private set; }

        public string Ip_Address { get; private set; }

        private cf_users LogonUser { get; set; }

        /// <summary>
        /// Set to the anonymous built-in user in Initialize. It supplies the user id for the header
        /// data and for routing requests when nobody is logged on.
        /// </summary>
        private int LogonUserFallback { get; set; }

        private string Comments { get; set; }

        protected internal bool HasExistingSubmission { get; set; }

        private bool IsLocked { get; set; }

        /// <summary>
        /// Lookup field populations keyed by field name. This is the session's lookup data when the
        /// posted form id has lookup rules, and an empty dictionary otherwise, so later code can
        /// read it without a null check.
        /// </summary>
        private Dictionary<string, FieldPopulation> Lookupdata { get; set; }

        private int RoutingStepId { get; set; }

        private int RoutingWorkerInstanceId { get; set; }

        public string RoutingResumeId { get; private set; }

        /// <summary>
        /// True only while this instance holds the claim on RoutingResumeId.
        /// ReleaseWorkerInstanceToResume uses it to decide whether an unlock is needed.
        /// </summary>
        public bool ResumeIdIsLocked { get; set; }

        public string FormsHost { get; set; }

        public int[] AttachmentToRemoveList { get; set; }

        /// <summary>
        /// Session attachment cache that maps a client-side key to a stored attachment id kept as a
        /// string. Every attachment key posted by the client is translated through this map before
        /// it is used.
        /// </summary>
        public Dictionary<long, string> ImportedAttachments { get; set; }

        private cf_submissions NewSubmission { get; set; }

        public cf_form_submissions ExistingSubmission { get; set; }
        /// <summary>
        /// Prefers a draft record created during this request over the loaded one. It is null when
        /// Initialize neither created nor loaded a record, for example on a first non-draft
        /// submission with submission id 0.
        /// </summary>
        public cf_submissions CurrentSubmission
        {
            get
            {
                return NewSubmission ?? ExistingSubmission;
            }
        }
        
        /// <summary>
        /// Created lazily in RetrieveDataFromForm the first time the previous submission's XML is
        /// needed, and reused for the rest of the instance's life.
        /// </summary>
        protected virtual VariableXMLGenerator _VXMLGenerator { get; private set; }

        /// <summary>
        /// Only stores the arguments. Nothing is read from the database or the request until
        /// Initialize runs.
        /// </summary>
        public Submit(int processId, int formId,
            int submissionId,
            int routingInstanceId,
            string action, bool isDraftSubmission, bool isDemo, int workerInstanceId, int? prev_submissionId, int StepId, string routingResumeId, bool isLocked)
        {
            FormId = formId;
            RoutingProcessId = processId;
            SubmissionId = submissionId;
            RoutingInstanceId = routingInstanceId;
            Action = action;
            IsDraft = isDraftSubmission;
            IsDemo = isDemo;
            // A non-zero submission id means the request continues a stored submission. Initialize
            // uses this to choose between loading a draft and creating a new one.
            HasExistingSubmission = SubmissionId != 0;
            RoutingWorkerInstanceId = workerInstanceId;
            Prev_SubmissionId = prev_submissionId;
            RoutingStepId = StepId;
            RoutingResumeId = routingResumeId;
            IsLocked = isLocked;
        }

        /// <summary>
        /// Must run before RetrieveDataFromForm and the save or routing methods, because they read
        /// LogonUser, Comments, Ip_Address, Lookupdata, the submission records and the attachment
        /// lists it sets. Errors are raised as LFFormsException codes for a missing draft, a
        /// missing submission, or a non-draft submission being edited.
        /// </summary>
        public void Initialize(HttpRequestBase request)
        {
            // The identity is cast to ObnevioIdentity to read the user id. An authenticated name
            // is taken to imply that identity type.
            if (!string.IsNullOrEmpty(HttpContext.Current.User.Identity.Name))
            {
                LogonUser = cf_users.GetSingleUserById(FormsAppContext.Current, (HttpContext.Current.User.Identity as ObnevioIdentity).UserId);
            }
            // Runs after LogonUser is set because the claim is recorded under the user id, which
            // falls back to the anonymous user when nobody is logged on.
            if (!string.IsNullOrEmpty(RoutingResumeId))
                CheckRoutingInstanceToResume();
            FormsHost = GetHostHelper.GetHost(FormsAppContext.Current, request);
            Ip_Address = GetHostHelper.GetIp(request);
            LogonUserFallback = BuiltInUsers.ANONYMOUS;
            Comments = request.Form["comments"];
            // Reads the form id from the posted "formid" value rather than FormId. A missing value
            // converts to 0 through Convert.ToInt32.
            if (HasLookUpRulesMemoize(FormsAppContext.Current, Convert.ToInt32(request.Form["formid"])))
            {
                // Lookup values come from the session entry keyed by the posted "uqid", which is
                // also the key used for the session attachment cache further down.
                Lookupdata = SessionVariables.Get(request["uqid"], ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).LookupValues.GetValue(request["uqid"]);
            }
            else
            {
                Lookupdata = new Dictionary<string, FieldPopulation>();
            }
            if (IsDraft)
            {
                // Saving a draft again requires the stored record to exist and still be a draft.
                // Otherwise an error is logged and thrown, and nothing is changed.
                if (HasExistingSubmission)
                {
                    ExistingSubmission = GetFormSubmissionByIdMemoize(AppContext, SubmissionId);
                    if (ExistingSubmission == null || !ExistingSubmission.IsDraft)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                            FormsErrorCode.SubmissionDraftNoExistRetrievedDatabase);
                    }
                    // Draft name and email are overwritten only when those fields were posted, so
                    // a post without them keeps the stored values.
                    if (request.Form["tfa_draftname"] != null)
                        ExistingSubmission.draft_name = request.Form["tfa_draftname"];
                    if (request.Form["tfa_emailadd"] != null)
                        ExistingSubmission.draft_email = request.Form["tfa_emailadd"];
                    // Stored as UTC, with the kind marked Unspecified, in the same way as every
                    // other timestamp written by this class.
                    ExistingSubmission.date_created = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
                    // Comments are capped at 2000 characters: a 2500-character comment keeps its
                    // first 2000, and a null comment stays null. The same cap is applied in
                    // GetNewSubmission and GetSubmissionHeaderData.
                    ExistingSubmission.comment = Comments != null && Comments.Length > 2000 ? Comments.Substring(0, 2000) : Comments;
                    ExistingSubmission.ip_address = Ip_Address;
                    // An anonymous save still needs a user snapshot on the record, so the built-in
                    // anonymous user is loaded and assigned to LogonUser for the rest of the
                    // request.
                    if (LogonUser == null)
                        LogonUser = cf_users.GetSingleUserById(AppContext, BuiltInUsers.ANONYMOUS);

                    ExistingSubmission.cf_user_snapshot = LogonUser.GetLatestSnapshot();


                }
                else
                {
                    // A first-time draft gets a new record in the DRAFT state. The posted password
                    // is encrypted before it is stored.
                    NewSubmission = GetNewSubmission(RoutingStepId, SubmissionStatus.DRAFT, request.Form["tfa_draftname"], request.Form["tfa_emailadd"], LFEncryptionProvider.Encrypt(request.Form["tfa_password"]));
                }

            }
            else if (SubmissionId != 0)
            {
                // A final submit that continues a submission is accepted only when that submission
                // is still a draft. Anything else raises FormSubmitHistoryEdit, so sent
                // submissions cannot be overwritten.
                var existingSubmissionFromDb = GetFormSubmissionByIdMemoize(AppContext, SubmissionId);
                if (existingSubmissionFromDb == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.SubmissionRetrievedNotFound);
                }
                if (existingSubmissionFromDb.status != (int)SubmissionStatus.DRAFT)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                        FormsErrorCode.FormSubmitHistoryEdit);
                }
                ExistingSubmission = existingSubmissionFromDb;
            }

            // AttachmentToRemoveList stays null unless the request names attachments to remove.
            // CleanUpAttachmentOnSaveDraft relies on null to skip deletion.
            AttachmentToRemoveList = null;
            var AttachmentToRemoveLists = new List<int>();
            string attachmentToRemove = request.Form["attachmentToRemove"];
            ImportedAttachments = SessionVariables.Get(request["uqid"], ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).Attachments.GetCache();
            if (!string.IsNullOrEmpty(attachmentToRemove))
            {
                // Posted keys are session keys and are mapped to stored attachment ids. For "3,7"
                // with ImportedAttachments {3:"105"} the result is [105]; key 7 is dropped, as are
                // zero and negative keys. int.Parse throws on non-numeric entries.
                foreach (var removedAttachmentId in attachmentToRemove.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var removeId = int.Parse(removedAttachmentId);
                    // A missing session cache is an error only when there is at least one key to
                    // remove.
                    if (ImportedAttachments == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(
                            FormsErrorCode.FormsImportedAttachmentRecordNoExist);
                    }
                    else if (removeId > 0 && ImportedAttachments.ContainsKey(removeId))
                    {
                        AttachmentToRemoveLists.Add(int.Parse(ImportedAttachments[removeId]));
                    }
                }
                AttachmentToRemoveList = AttachmentToRemoveLists.ToArray();
            }
        }

        /// <summary>
        /// Builds a submission record and adds it to the entity context without committing. The
        /// commit happens later, in SaveSubmissionChoices or CheckToSaveToDB. RemoveNewSubmission
        /// undoes the add when the record ends up unused.
        /// </summary>
        protected internal cf_submissions GetNewSubmission(int routingStepId, SubmissionStatus status, string tfaDraftName, string tfaEmail, string tfaPasswordEncrypted, int bp_instancec_id = 0)
        {
            // With no logged-on user the record belongs to the anonymous user, and a draft made
            // this way is flagged as an anonymous draft.
            var userId = LogonUser?.user_id ?? BuiltInUsers.ANONYMOUS;
            cf_user_snapshot logonUserSnapshot = cf_users.GetSingleUserById(AppContext, userId).GetLatestSnapshot();
            // An empty draft email falls back to the user snapshot's email. Empty name and
            // password become null, and the comment is capped at 2000 characters.
            var saNew = new cf_form_submissions
            {
                cf_user_snapshot = logonUserSnapshot,
                date_created = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified),
                status = (int)status,
                IsDraft = status == SubmissionStatus.DRAFT,
                IsAnonymousDraft = status == SubmissionStatus.DRAFT && userId == BuiltInUsers.ANONYMOUS,
                action = Action,
                draft_name = String.IsNullOrEmpty(tfaDraftName) ? null : tfaDraftName,
                draft_email = String.IsNullOrEmpty(tfaEmail) ? logonUserSnapshot.email : tfaEmail,
                draft_pwd = String.IsNullOrEmpty(tfaPasswordEncrypted) ? null : tfaPasswordEncrypted,
                comment = Comments != null && Comments.Length > 2000 ? Comments.Substring(0, 2000) : Comments,
                ip_address = Ip_Address
            };
            // A zero instance id leaves bp_instance_id untouched.
            if (bp_instancec_id != 0)
                saNew.bp_instance_id = bp_instancec_id;

            // Process and step are recorded together, and only when both ids are non-zero.
            if (RoutingProcessId != 0 && routingStepId != 0)
            {
                saNew.process_id = RoutingProcessId;
                saNew.step_id = routingStepId;
            }
            saNew.Add(AppContext);
            return saNew;
        }
        /// <summary>
        /// Remove the Draft Submission that has been generated but unsused yet from entity context
        /// </summary>
        protected internal void RemoveNewSubmission()
        {
            // Only a record created in this request is removed. The check against
            // ExistingSubmission keeps a loaded record from being deleted.
            if (NewSubmission != null && NewSubmission != ExistingSubmission)
                AppContext.GetPersistenceContext().cf_submissions.Remove(NewSubmission);
        }
        /// <summary>
        /// True only for positive ids. Zero is the trigger-form case that CreateRoutingRequest
        /// handles separately.
        /// </summary>
        public bool HasMainProcessInstanceId()
        {
            return this.RoutingInstanceId > 0;
        }

        /// <summary>
        /// For drafts the header carries only the IP address and the capped comment. Submission id,
        /// user, action, attachments to remove, previous submission and creation date are filled
        /// only for a final submit.
        /// </summary>
        private SubmissionHeaderData GetSubmissionHeaderData()
        {
            var headerData = new SubmissionHeaderData();
            if (!IsDraft)
            {
                headerData.SubmissionId = SubmissionId;
                // The anonymous fallback id is used when nobody is logged on.
                headerData.UserId = LogonUser != null ? LogonUser.user_id : LogonUserFallback;
                headerData.Action = Action;
                headerData.AttachmentToRemove = AttachmentToRemoveList;
                headerData.PrevSubmissionId = Prev_SubmissionId ?? 0;
                headerData.TypeofSubmission = TypeofSubmission.NEW;
                headerData.CreationDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            }
            headerData.IpAddress = Ip_Address;
            headerData.Comment = Comments != null && Comments.Length > 2000 ? Comments.Substring(0, 2000) : Comments;
            return headerData;
        }

        /// <summary>
        /// Returns metadata keyed by session attachment key. Keys whose stored attachment has no
        /// metadata are left out, and an empty session cache gives an empty dictionary.
        /// </summary>
        private Dictionary<long, AttachmentMetadata> GetAttachmentMetaDataFromSession()
        {
            using (LFFormsEntities entities = new LFFormsEntities())
            {
                Dictionary<long, AttachmentMetadata> importedAttachments = new Dictionary<long, AttachmentMetadata>();
                Dictionary<int, AttachmentMetadata> fileUploadMetadata = null;
                
                if(ImportedAttachments.Count > 0)//session attachments here
                {
                    // Metadata comes from the attachment transfer service when transfer is
                    // enabled. Otherwise it comes from a store query against
                    // cf_bp_attachment_data. Either way the result is keyed by attachment id.
                    if (GlobalVariables.EnableAttachmentTransfer)
                        fileUploadMetadata = new AttachmentTransferProxy().RetrieveAttachmentsInfo(ImportedAttachments.Values.Select(item => int.Parse(item)).ToArray())
                            .ToDictionary(item => item.AttachmentId, item => new AttachmentMetadata
                            {
                                attachment_id = item.AttachmentId,
                                file_name = item.FileName,
                                size_limit = item.Length,
                            });
                    else
                    {
                        // The session values are parsed to ints and joined with commas into the IN
                        // list of the query, for example "105,106".
                        var AttachmentIds = string.Join(",", ImportedAttachments.Values.Select(item => int.Parse(item)));
                        string commandText = string.Format("SELECT file_name,length as size_limit,attachment_id FROM cf_bp_attachment_data where attachment_id in ({0})",
                            AttachmentIds);
                        fileUploadMetadata = entities.ConvertToObjectContext().ExecuteStoreQuery<AttachmentMetadata>(commandText).AsQueryable().ToDictionary(x => x.attachment_id, x => x);
                    }


                    // Re-keys the metadata from attachment id back to session key. For
                    // ImportedAttachments {3:"105"} the entry becomes 3 → metadata of attachment
                    // 105.
                    foreach (var item in ImportedAttachments)
                    {
                        if (fileUploadMetadata.ContainsKey(int.Parse(item.Value)))
                        {
                            importedAttachments.Add(item.Key, fileUploadMetadata[int.Parse(item.Value)]);
                        }

                    }
                }

                return importedAttachments;
            }
        }

        /// <summary>
        /// Checks that nobody has submitted after this submission, then returns the form entity. In
        /// LoadForm mode the form comes from the shared "_fCache" entry; in other modes it comes
        /// straight from the repository. A missing form raises FormRetrievedNotFound.
        /// </summary>
        private cf_forms CheckFormOutofDate(XElement rootele, FormSetting.Mode mode)
        {

            // "_submission_id" in the latest process data holds the newest submission id. If it is
            // greater than this request's id, another submission has happened since the form was
            // opened, and the submit is rejected. API adds and new submissions with id 0 skip this
            // check.
            var submissionIdEle = rootele.Element("_submission_id");
            //check for another submission to the form by another use
            if (submissionIdEle != null && SubmissionId != 0 && mode != FormSetting.Mode.AddByAPI && int.Parse(submissionIdEle.Value) > SubmissionId)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessSubmited);
            }
            cf_forms formOut;
            if (mode == FormSetting.Mode.LoadForm)
            {
                var lastUpdatedBP = _BusinessRepo.LastupdatedBPByProcessMemoize(RoutingProcessId).Value;
                // The cache entry is rebuilt when it is missing or when the process was updated
                // after the cached "lu" time. The form is loaded together with its fields,
                // datasets and members so the cached entities already carry them.
                if (!SubmissionCache.Cached("_fCache", FormId.ToString()) || (lastUpdatedBP > SubmissionCache.Get<DateTime>("_fCache", FormId.ToString(), "lu")))
                {
                    var form = _FormRepo.FindIncludingOptimized(FormId, f => f.cf_fields, f => f.cf_fields.Select(a => a.cf_bp_dataset), s => s.cf_fields.Select(a => a.cf_bp_dataset.member));
                    // The form, update time, position-ordered fields and rules are written
                    // together under the shared lock. GetFieldsCached and
                    // GetDynamicFieldRuleSettings later read the field and rule entries in
                    // LoadForm mode.
                    lock (SubmissionCache._lock)
                    {
                        FormsAppContext.RemoveContextFromBeingFreed();
                        SubmissionCache.Set("_fCache", FormId.ToString(), "form", form);
                        SubmissionCache.Set("_fCache", FormId.ToString(), "lu", lastUpdatedBP);
                        SubmissionCache.Set("_fCache", FormId.ToString(), "fieldListOfForm", form?.cf_fields.OrderBy(f => f.position));
                        SubmissionCache.Set("_fCache", FormId.ToString(), "fieldRulesOfForm", form?.cf_rules);
                    }
                }
                formOut = SubmissionCache.Get<cf_forms>("_fCache", FormId.ToString(), "form");
            }
            else
            {
                formOut = _FormRepo.Find(FormId);
            }


            if (formOut == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(
                    FormsErrorCode.FormRetrievedNotFound);
            }
            return formOut;
        }
        /// <summary>
        /// determines if form was locked or not.
        /// </summary>
        /// <param name="formdata"></param>
        /// <returns></returns>
        private bool FormLocked(FormDataSet formdata)
        {
            bool isLocked = false;
            if (formdata.IsLocked != null)
            {
                bool.TryParse(formdata.IsLocked.ToString(), out isLocked);
            }
            return isLocked;
        }

        /// <summary>
        /// This method and the four that follow report whether a dynamic rule on the field replaces
        /// a stored constraint. Required or Optional replaces the required flag, Min or MinAndMax
        /// the lower bounds, Max or MinAndMax the upper bounds, Char_Limit the length, and Regex
        /// the pattern. A null list replaces nothing.
        /// </summary>
        private bool IgnoreRequired(List<DynamicFieldValidationType> dynamicValidationList)
        {
            return dynamicValidationList != null && (dynamicValidationList.Contains(DynamicFieldValidationType.Required)
                || dynamicValidationList.Contains(DynamicFieldValidationType.Optional));
        }

        private bool IgnoreMin(List<DynamicFieldValidationType> dynamicValidationList)
        {
            return dynamicValidationList != null && (dynamicValidationList.Contains(DynamicFieldValidationType.Min)
                || dynamicValidationList.Contains(DynamicFieldValidationType.MinAndMax));
        }

        private bool IgnoreMax(List<DynamicFieldValidationType> dynamicValidationList)
        {
            return dynamicValidationList != null && (dynamicValidationList.Contains(DynamicFieldValidationType.Max)
                || dynamicValidationList.Contains(DynamicFieldValidationType.MinAndMax));
        }

        private bool IgnoreCharLimit(List<DynamicFieldValidationType> dynamicValidationList)
        {
            return dynamicValidationList != null && (dynamicValidationList.Contains(DynamicFieldValidationType.Char_Limit));
        }

        private bool IgnoreRegex(List<DynamicFieldValidationType> dynamicValidationList)
        {
            return dynamicValidationList != null && (dynamicValidationList.Contains(DynamicFieldValidationType.Regex));
        }

        /// <summary>
        /// Copies a field's validation settings into FieldProps. Constraints that a dynamic rule
        /// controls are cleared, as decided by the Ignore* helpers, and drafts never mark a field
        /// as required. Values that depend on the request, such as timezone, attachments,
        /// extensions, collection limits and ignored rows, start empty and are filled in by
        /// ValidateForm.
        /// </summary>
        public FieldProps PopulateFieldProp(cf_fields field, bool isModernForm, bool isDraft = false, List<DynamicFieldValidationType> dynamicValidationList = null)
        {
            // A field without an attribute gets attr_id -1, which no previous-submission entry
            // will match. Address validation is skipped for modern forms.
            return new FieldProps
            {
                type = field.type,
                is_required = !IgnoreRequired(dynamicValidationList) && field.IsRequired && !isDraft,
                fieldId = field.field_id,
                range_min = IgnoreMin(dynamicValidationList) ? null : field.range_min,
                range_max = IgnoreMax(dynamicValidationList) ? null : field.range_max,
                range_datetime_min = IgnoreMin(dynamicValidationList) ? null : field.range_datetime_min,
                range_datetime_max = IgnoreMax(dynamicValidationList) ? null : field.range_datetime_max,
                range_decimal_min = IgnoreMin(dynamicValidationList) ? null : field.range_decimal_min,
                range_decimal_max = IgnoreMax(dynamicValidationList) ? null : field.range_decimal_max,
                max_decimal_digits = field.max_decimal_digits,
                is_digits = field.IsDigits,
                is_separator_enabled = field.IsSeparatorEnabled,
                length = IgnoreCharLimit(dynamicValidationList) ? null : field.length,
                validation_pattern = IgnoreRegex(dynamicValidationList) ? null : field.validation_pattern,
                default_choices = field.choices,
                other_choice = field.other_choice,
                is_otherallowed = field.is_otherallowed == 1,
                format = field.format,
                size = field.size,
                timezone = null,
                collection_size_limits = new Stack<CollectionRange>(),
                position = field.position,
                label = field.label,
                currency_format = field.currency_format,
                sessionAttachments = new Dictionary<long, AttachmentMetadata>(),
                allowable_extensions = null,
                blocked_extensions = null,
                file_max_size = null,
                showtime = field.ShowTime,
                row_ids_to_ignore_or_save = null,
                ignore_row_ids = false,
                dropdown_values_from_prev_submission = new List<string>(),
                attr_id = field.attribute_id ?? -1,
                bypass_dropdown_validation = false,
                read_only = field.IsReadOnly,
                bypass_address_validation = isModernForm,
            };
        }
        /// <summary>
        /// Maps attribute id to a row count and an optional nested row count taken from the
        /// previous submission data. By default the row count is the number of non-null member
        /// values. Collection and table fields instead read it from their first value.
        /// </summary>
        private Dictionary<int, Tuple<int, int?>> getAttrIdToRowCountMapping(IEnumerable<cf_fields> fieldsToProcess, Dictionary<int, Dictionary<string, string>> last_submission)
        {
            var attrIdToRowMapping = new Dictionary<int, Tuple<int, int?>>();
            if (last_submission != null)
            {
                foreach (var submission in last_submission)
                {
                    var prevField = fieldsToProcess.FirstOrDefault(f => f.attribute_id == submission.Key);
                    int nb_row = submission.Value.Values.Where(val => val != null).Count();
                    int? nb_row_nest = null;
                    if (prevField != null)
                    {
                        if (prevField.type == "collection" || prevField.type == "table")
                        {
                            string first = submission.Value.Values.First();
                            if (first != null)
                            {
                                // For a first value "3,PopulatedField=1;PopulatedField=4" the
                                // parts are "3", "PopulatedField=1" and "PopulatedField=4". The
                                // row count becomes 3, the indices are -1, 1 and 4, and the nested
                                // count is 4 + 1 = 5.
                                string[] values = first.Split(new char[] { ',', ';' });
                                // If the first part is not a number, TryParse sets the row count
                                // to 0.
                                int.TryParse(values[0], out nb_row);
                                IEnumerable<int> indices = values.Select(item => (item.StartsWith("PopulatedField") && int.TryParse(item.Split('=')[1], out int temp)) ? temp : -1);
                                if (indices.Count() > 0)
                                {
                                    nb_row_nest = indices.Max() + 1;
                                }
                            }
                        }
                    }
                    // Add throws on a duplicate key, so the input is expected to have one entry
                    // per attribute id.
                    attrIdToRowMapping.Add(submission.Key, Tuple.Create(nb_row, nb_row_nest));
                }
            }
            return attrIdToRowMapping;
        }
        /// <summary>
        /// Combines member-path data from every submission of the instance's main process.
        /// Submissions are merged newest first, by descending submission id, through Coalesce.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> getLatestSubmissionData(cf_bp_worker_instnc_to_resume current)
        {
            var attrIdToMembersLatestSubmission = new Dictionary<int, Dictionary<string, string>>();
            foreach (var submission in current.cf_bp_worker_instances.cf_bp_main_instances.cf_submissions.OrderByDescending(s => s.submission_id))
            {
                attrIdToMembersLatestSubmission.Coalesce(cf_bp_data.GetMemberPathToDataMappingByAttributeId(submission));
            }
            return attrIdToMembersLatestSubmission;
        }
        /// <summary>
        /// Returns all previous values of the attribute for dropdown validation, or an empty list
        /// when there is no previous data or no entry for the attribute.
        /// </summary>
        private List<string> getAttrIdToLastSubmissionValuesForDropdown(Dictionary<int, Dictionary<string, string>> last_submission, int attribute_id)
        {
            if (last_submission != null && last_submission.ContainsKey(attribute_id))
            {
                return last_submission[attribute_id].Values.ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Builds one FieldProperties validator per field and runs FormValidator over the posted
        /// form. Read-only and kept values come from formFields, and choices and lookup data are
        /// passed in as well. With NoValidation nothing is checked.
        /// </summary>
        private void ValidateForm(HttpRequestBase request, cf_forms form, Dictionary<string, FieldPopulation> Lookupdata, FormDataSet formdata, Dictionary<int, Tuple<HiddenFieldValidationType, HashSet<string>>> FieldsToIgnore, NameValueCollection formFields, Dictionary<string, bool> ItemsInSection, Dictionary<string, SubmissionChoiceData> submissionChoices, FormSetting.Mode mode)
        {
            ValidationLevel level = form.validation_level.GetValueOrDefault();
            if (level != ValidationLevel.NoValidation)
            {
                // Custom fields are never validated. The ordering by position sets the order in
                // which validators are built.
                var fieldList = form.cf_fields.OrderBy(f => f.position).Where(f => f.type != "custom");
                // At the Errors level, read-only fields and fields recorded as inside a read-only
                // section are skipped; a field absent from ItemsInSection counts as outside one.
                // Any other validating level checks every remaining field.
                var fieldsToProcess = level == ValidationLevel.Errors ? fieldList.Where(f => !f.IsReadOnly && (ItemsInSection.ContainsKey("Field" + f.field_id.ToString()) ? !ItemsInSection["Field" + f.field_id.ToString()] : true)) : fieldList;
                bool validateNonReadonlyDropdownEnabled = FormsAppContext.Current.OptionRepository.validateNonReadonlyDropdown();

                Dictionary<int, Tuple<int, int?>> attrIdToRowCountMap = new Dictionary<int, Tuple<int, int?>>();
                Dictionary<int, Dictionary<string, string>> last_submissionData = null;
                string fileExtensionBlockingList = FormsAppContext.Current.OptionRepository.GetFileExtensionBlockingList();
                // The option value " EXE, bat," becomes {"exe", "bat"}: outer commas are trimmed,
                // then each part is trimmed and lower-cased. An empty option gives an empty set,
                // which blocks nothing. The allow list below is parsed the same way.
                HashSet<string> blockedFileExtensions = string.IsNullOrEmpty(fileExtensionBlockingList) ? new HashSet<string>() : fileExtensionBlockingList.Trim(',').Split(',').Select(item => item.Trim().ToLowerInvariant()).ToHashSet();
                //Get server-side file extension allowing list from Forms plugin settings page
                string fileExtensionAllowingList = FormsAppContext.Current.OptionRepository.GetFileExtensionAllowingList();
                HashSet<string> allowedFileExtensions = string.IsNullOrEmpty(fileExtensionAllowingList) ? new HashSet<string>() : fileExtensionAllowingList.Trim(',').Split(',').Select(item => item.Trim().ToLowerInvariant()).ToHashSet();
                Dictionary<int, List<DynamicFieldValidationType>> dynamicFieldRuleSettings = GetDynamicFieldRuleSettings(mode, form);
                // Row counts from a resumed instance are re-keyed from attribute id to field id
                // through the parent-attribute mapping. Attributes with no matching field are
                // dropped, and the first matching field id is used.
                if (workerInstance != null)
                {
                    last_submissionData = getLatestSubmissionData(workerInstance);
                    BiDictionary<int, int> fieldIdToParentAttributeId = FormValidationHelper.ProcessCollectionFieldsForParentAttributeId(fieldsToProcess);
                    attrIdToRowCountMap = getAttrIdToRowCountMapping(fieldList, last_submissionData)
                        .Where(x => fieldIdToParentAttributeId.GetBySecond(x.Key).Count > 0)
                        .ToDictionary(x => fieldIdToParentAttributeId.GetBySecond(x.Key).FirstOrDefault(), x => x.Value);
                    
                }
                // Lookup data is converted to the validator's LookupProperties shape, keyed by
                // field name. The same dictionary is passed to FindLookupRowsToAdd and to
                // FormValidator.
                var lookupData = Lookupdata.Select(kv => new { key = kv.Key, val = new QuaraZo.CommonUtils.FormsValidation.LookupProperties(kv.Value.ExpandColTable, kv.Value.ValidationFieldValues, kv.Value.ExpandedValidationFieldValues) }).ToDictionary(x => x.key, x => x.val);
                Dictionary<int, Tuple<int, bool>> lookupRowsToAdd = FormValidationHelper.FindLookupRowsToAdd(fieldList, lookupData, last_submissionData);
                // Collection size limits per field id come from the form's collection attributes,
                // the previous row counts and the rows that lookups will add.
                Dictionary<int, Stack<CollectionRange>> collectionMemberCounter = FormValidationHelper.ProcessFieldsForCollectionAttributes(fieldsToProcess, attrIdToRowCountMap, lookupRowsToAdd);
                Dictionary<long, AttachmentMetadata> sessionAttachmentIdToAttachmentMetadata = GetAttachmentMetaDataFromSession();
                // Used as a concurrent set; the byte value carries no meaning. Fields whose size
                // range has a positive minimum, and fields whose props are required, are added.
                ConcurrentDictionary<FieldProperties, byte> requiredFieldList = new ConcurrentDictionary<FieldProperties, byte>();
                Dictionary<int, string> childFieldIdToGeolocationLabel = FormValidationHelper.processGeoLocationFieldsForFieldLabel(form.cf_fields.OrderBy(f => f.position));

                var fieldValidatorList = fieldsToProcess.Select(field =>
                {
                    List<DynamicFieldValidationType> dynamicValidationRuleList = dynamicFieldRuleSettings.ContainsKey(field.field_id) ? dynamicFieldRuleSettings[field.field_id] : null;

                    FieldProperties fieldProps = new FieldProperties(PopulateFieldProp(field, form.form_type == FormType.Modern, IsDraft, dynamicValidationRuleList));
                    // Fields inside a geolocation get its label in front of their own label, so
                    // "Location" and "Latitude" become "Location-Latitude" in error messages.
                    if (childFieldIdToGeolocationLabel.ContainsKey(field.field_id))
                    {
                        fieldProps.GetProps().label = childFieldIdToGeolocationLabel[field.field_id] + "-" + fieldProps.GetProps().label;
                    }

                    if (field.type == "time" || field.type == "date")
                    {
                        fieldProps.GetProps().timezone = formdata.Timezone;
                    }
                    else if (field.type == "doc")
                    {
                        // File fields can check uploads against the session attachment metadata.
                        fieldProps.GetProps().sessionAttachments = sessionAttachmentIdToAttachmentMetadata;
                        int fileMaxSize = FormsAppContext.Current.OptionRepository.GetFileMaxSize();
                        // The effective size limit is the smaller of the field limit and the
                        // server option. A field without a limit uses the server option alone.
                        fieldProps.GetProps().file_max_size = Math.Min(field.file_max_size ?? int.MaxValue, fileMaxSize);

                        HashSet<string> formFileExtensions = new HashSet<string>();
                        if (!string.IsNullOrEmpty(field.file_extensions))
                        {
                            // Field extensions are parsed with spaces removed and lower-cased, so
                            // "pdf, DOCX" becomes {"pdf", "docx"}.
                            formFileExtensions = new HashSet<string>(field.file_extensions.Replace(" ", "").Trim(',').Split(',').Select(e => e.ToLowerInvariant()));
                        }

                        // When both lists exist, only extensions in both are allowed: {"pdf",
                        // "docx"} with a server list of {"pdf", "png"} allows only "pdf".
                        // Otherwise whichever list exists applies, and with neither list
                        // allowable_extensions stays null. The blocked set is applied in every
                        // case.
                        if (formFileExtensions.Count() > 0 && allowedFileExtensions.Count() > 0)
                        {
                            fieldProps.GetProps().allowable_extensions = formFileExtensions.Intersect(allowedFileExtensions).ToHashSet();
                        }
                        else if (formFileExtensions.Count() > 0)
                        {
                            fieldProps.GetProps().allowable_extensions = formFileExtensions;
                        }
                        else if (allowedFileExtensions.Count() > 0)
                        {
                            fieldProps.GetProps().allowable_extensions = allowedFileExtensions;
                        }

                        fieldProps.GetProps().blocked_extensions = blockedFileExtensions;
                    }
                    else if (field.type == "select" || field.type == "radio")
                    {
                        //Select field with "validate non-readonly dropdown" option unchecked will bypass dropdown validation on server side
                        fieldProps.GetProps().bypass_dropdown_validation = field.type == "select" && !validateNonReadonlyDropdownEnabled;
                        // Values from the previous submission are passed along, which lets the
                        // validator accept them for select and radio fields.
                        fieldProps.GetProps().dropdown_values_from_prev_submission = getAttrIdToLastSubmissionValuesForDropdown(last_submissionData, fieldProps.GetProps().attr_id);
                    }
                    // Geolocation and section markers never enter the required set.
                    if (fieldProps.GetProps().type != "geolocation"
                        && fieldProps.GetProps().type != "geolocation-end"
                        && fieldProps.GetProps().type != "section"
                        && fieldProps.GetProps().type != "section-end")
                    {
                        // A field with collection limits is required when the top range of its
                        // stack has a minimum above zero and this is not a draft. Its own required
                        // flag is then not consulted.
                        if (collectionMemberCounter.ContainsKey(fieldProps.fieldId)
                            && collectionMemberCounter[fieldProps.fieldId].Count > 0)
                        {
                            var memberPathCounter = collectionMemberCounter[fieldProps.fieldId];
                            fieldProps.GetProps().collection_size_limits = memberPathCounter;
                            var lowerCollectionRange = memberPathCounter.First<CollectionRange>().min;
                            if (lowerCollectionRange > 0 && !IsDraft)
                            {
                                requiredFieldList.TryAdd(fieldProps, 0);
                            }
                        }
                        else if (fieldProps.GetProps().is_required)
                        {
                            requiredFieldList.TryAdd(fieldProps, 0);
                        }
                    }

                    return fieldProps;
                }).ToDictionary(x => x.fieldId, x => x);

                // Hidden fields are taken out of validation before it runs.
                foreach (int fieldId in FieldsToIgnore.Keys)
                {
                    if (fieldValidatorList.ContainsKey(fieldId))
                    {
                        FieldProperties fieldprop = fieldValidatorList[fieldId];
                        HashSet<string> ignoreRowIds = FieldsToIgnore[fieldId].Item2;
                        // An empty row set, or one holding a single empty string such as the
                        // result of splitting "", means the whole field is hidden. It is then
                        // removed from the validators and the required set. Otherwise only the
                        // listed row ids are ignored.
                        if (ignoreRowIds.Count == 0 || (ignoreRowIds.Count == 1 && string.IsNullOrEmpty(ignoreRowIds.First())))
                        {
                            fieldValidatorList.Remove(fieldId);
                            requiredFieldList.TryRemove(fieldprop, out _);
                           
                        }
                        else
                        {
                            fieldprop.GetProps().row_ids_to_ignore_or_save = new HashSet<string>(ignoreRowIds);
                            fieldprop.GetProps().ignore_row_ids = true;
                        }
                    }
                }

                // The validator receives the raw posted form, the resolved read-only values, the
                // validators keyed by field id, the required set, the parsed choices and the
                // lookup data.
                new FormValidator<FormsFieldParser>(request.Form, formFields, fieldValidatorList, requiredFieldList, submissionChoices, lookupData).Validate();
            }
        }

        /// <summary>
        /// Turns an aggregate validation error into one LFFormsException whose message lists every
        /// field error. Errors of any other code are rethrown unchanged.
        /// </summary>
        public LFFormsException GetErrorMsgFromValidatorError(ValidatorErrorException exception)
        {
            if (exception.GetValidatorCode() == ValidatorErrorCodes.AggregateErrors)
            {
                return GetErrorMsgFromAllErrors(exception.GetAggregateExceptions());
            }
            throw exception;
        }

        /// <summary>
        /// Maps one validator code to a form error message. File size and extension errors are
        /// wrapped as a file error with the file name. Rich text, geolocation and address errors
        /// keep the validator's own message. Other codes are wrapped as a field error with the
        /// field and position. Unmapped codes return null.
        /// </summary>
        private string GetErrorMsgFromError(ValidatorErrorException exception)
        {
            FormsErrorCode? errorCode = null;
            switch (exception.GetValidatorCode())
            {
                case ValidatorErrorCodes.InvalidChoice:
                    errorCode = FormsErrorCode.FieldValidationInvalidChoice;
                    break;
                case ValidatorErrorCodes.InvalidValue:
                    errorCode = FormsErrorCode.FieldValidationInvalidValue;
                    break;
                case ValidatorErrorCodes.BelowMinimum:
                    errorCode = FormsErrorCode.FieldValidationBelowMinimum;
                    break;
                case ValidatorErrorCodes.InvalidNumber:
                    errorCode = FormsErrorCode.FieldValidationInvalidNumber;
                    break;
                case ValidatorErrorCodes.InvalidDate:
                    errorCode = FormsErrorCode.FieldValidationInvalidDate;
                    break;
                case ValidatorErrorCodes.Required:
                    errorCode = FormsErrorCode.FieldValidationRequired;
                    break;
                case ValidatorErrorCodes.AboveMaximum:
                    errorCode = FormsErrorCode.FieldValidationAboveMaximum;
                    break;
                case ValidatorErrorCodes.CharLimitExceeded:
                    errorCode = FormsErrorCode.FieldValidationCharLimitExceeded;
                    break;
                case ValidatorErrorCodes.PatternMismatch:
                    errorCode = FormsErrorCode.FieldValidationPatternMismatch;
                    break;
                case ValidatorErrorCodes.InvalidTime:
                    errorCode = FormsErrorCode.FieldValidationInvalidTime;
                    break;
                case ValidatorErrorCodes.InvalidEmail:
                    errorCode = FormsErrorCode.FieldValidationInvalidEmail;
                    break;
                case ValidatorErrorCodes.FieldError:
                    errorCode = FormsErrorCode.FieldValidationFieldError;
                    break;
                case ValidatorErrorCodes.DecimalDigitsExceeded:
                    errorCode = FormsErrorCode.FieldValidationDecimalDigitsExceeded;
                    break;
                case ValidatorErrorCodes.CollectionSize:
                    errorCode = FormsErrorCode.FieldValidationCollectionSize;
                    break;
                case ValidatorErrorCodes.InvalidCurrency:
                    errorCode = FormsErrorCode.FieldValidationInvalidCurrency;
                    break;
                case ValidatorErrorCodes.FileSizeExceeded:
                    errorCode = FormsErrorCode.FieldValidationFileSizeExceeded;
                    break;
                case ValidatorErrorCodes.FileExtensionNotAllowed:
                    errorCode = FormsErrorCode.FieldValidationFileExtensionNotAllowed;
                    break;
                case ValidatorErrorCodes.InvalidSignature:
                    errorCode = FormsErrorCode.FieldValidationInvalidSignature;
                    break;
                case ValidatorErrorCodes.InvalidLookupValue:
                    errorCode = FormsErrorCode.FieldValidationInvalidLookupValue;
                    break;
                case ValidatorErrorCodes.InvalidRichText:
                    errorCode = FormsErrorCode.FieldValidationInvalidRichText;
                    break;
                case ValidatorErrorCodes.InvalidAddress:
                    errorCode = FormsErrorCode.FieldValidationInvalidAddress;
                    break;
                case ValidatorErrorCodes.InvalidGeolocation:
                    errorCode = FormsErrorCode.FieldValidationInvalidGeolocation;
                    break;
                case ValidatorErrorCodes.InvalidTableRow:
                    errorCode = FormsErrorCode.FieldValidationInvalidTableRow;
                    break;
            }
            // The per-field message is looked up from the mapped code and embedded in a generic
            // field or file error, so every line names the field and its position.
            if (errorCode.HasValue)
            {
                if (errorCode == FormsErrorCode.FieldValidationFileExtensionNotAllowed
                    || errorCode == FormsErrorCode.FieldValidationFileSizeExceeded)
                {
                    return LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FieldValidationFileError,
                        exception.GetErrorFieldProp(), exception.GetErrorFieldPosition(), exception.GetFileName(),
                        LFFormsExceptionFactory.Current.GetErrorMessageFromCode(errorCode.Value)).Message;
                }
                if (errorCode == FormsErrorCode.FieldValidationInvalidRichText
                    || errorCode == FormsErrorCode.FieldValidationInvalidGeolocation
                    || errorCode == FormsErrorCode.FieldValidationInvalidAddress)
                {
                    return LFFormsExceptionFactory.Current.NewException(errorCode.Value, exception.Message).Message;
                }
                return LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FieldValidationFieldError,
                    exception.GetErrorFieldProp(), exception.GetErrorFieldPosition(),
                    LFFormsExceptionFactory.Current.GetErrorMessageFromCode(errorCode.Value)).Message;
            }
            // A null message is skipped by GetErrorMsgFromAllErrors, so unmapped codes add nothing
            // to the combined text.
            return null;
        }

        private LFFormsException GetErrorMsgFromAllErrors(BlockingCollection<ValidatorErrorException> exceptions)
        {
            string allMessages = null;
            foreach (ValidatorErrorException exception in exceptions)
            {
                string message = GetErrorMsgFromError(exception);
                if (!string.IsNullOrEmpty(message))
                {
                    // Messages "A" and "B" give "A<br>B<br>". With the leading "<br>" added below,
                    // the final text is "<br>A<br>B<br>"; if no message is mapped it is just
                    // "<br>".
                    allMessages = allMessages + message + "<br>";
                }
            }
            return LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FieldValidationErrors, "<br>" + allMessages);
        }

        /// <summary>
        /// Builds the data set to store. It resolves each posted field into a value, decides
        /// whether the value changed against the latest process data, clears collection members
        /// missing from the post, recomputes read-only formulas and finally validates. Unchanged
        /// fields are appended to NoChangedElements. With SaveAll, every value is stored and hidden
        /// fields are not dropped.
        /// </summary>
        public RetrievedFormData RetrieveDataFromForm(HttpRequestBase request, FormDataSet formdata, ref List<SubmissionAttributeData> NoChangedElements, bool SaveAll = false)
        {
            // The header is built before the lock check, so a locked form still returns header
            // data, but with no attributes or choices.
            var dataSetContainer = new RetrievedFormData()
            {
                RetrievedData = new SubmissionDataSet()
                {
                    HeaderData = GetSubmissionHeaderData(),
                    AttributeDataSet = new List<SubmissionAttributeData>().ToArray(),
                    ChoiceDataSet = new Dictionary<string, SubmissionChoiceData>()
                }
            };

            var attrDataSets = new List<SubmissionAttributeData>();
            var writeHiddenDic = new Dictionary<string, bool>();
            var itemsChanged = new List<UniqueEntry>();
            var itemsChangedMarked = new List<UniqueEntry>();
            var formulaItemsChanged = new List<UniqueEntry>();
            var formulaFieldIdsToEvaluate = new HashSet<int>();
            var excludedTriggerFieldIds = new HashSet<int>();
            var draftNoChangeMemberPaths = new HashSet<string>();
            var draftNoChangeAttributeIds = new HashSet<int>();
            var passiveFormulaValueCache = new Dictionary<int, string>();
            // A locked form is returned before any field processing, formula evaluation or
            // validation.
            if (FormLocked(formdata))
            { return dataSetContainer; }
            var generator = new VariableXMLGenerator(FormsAppContext.Current, XMLListingMode.IncludeAllData);
            var formMode = (FormSetting.Mode)formdata.FormMode;
            // The XML the user saw is the base for default-value tokens and passive formula
            // checks. Without it an empty dataset is generated.
            XDocument dataSeenByUser = (formdata.XDocumentSeenByUser == null)
                ? generator.GenerateEmptyXml(null)
                : XDocument.Parse(formdata.XDocumentSeenByUser.ToString());
            // The forms-server element is overwritten with the configured server. The seen-by-user
            // XML is then cleared on formdata, so the caller's object no longer holds it after
            // this call.
            if (formdata.XDocumentSeenByUser != null)
            {
                var formsServer = FormsAppContext.Current.OptionRepository.GetFormsServerForEmail();
                var formsServerElement = dataSeenByUser.Root.Descendants().FirstOrDefault(xele => xele.Name == NoTranslate.STR_XPATH_FORMS_SERVER);
                if (formsServerElement != null)
                    formsServerElement.SetValue(formsServer);
                formdata.XDocumentSeenByUser = null;
            }
            XDocument latestProcessDataXml = generator.GetLatestProcessData(RoutingInstanceId);
            // Also rejects the submit when a newer submission exists, as described on
            // CheckFormOutofDate. This must run before GetFieldsCached because in LoadForm mode it
            // fills the cache that method reads.
            cf_forms form = CheckFormOutofDate(latestProcessDataXml.Element("dataset"), formMode);
            IEnumerable<cf_fields> fieldListOfForm;
            Dictionary<int, Tuple<HiddenFieldValidationType, HashSet<string>>> FieldsToIgnore;
            GetFieldsCached(request, formMode, form, out fieldListOfForm, out FieldsToIgnore);
            var lastUpdatedForms = _FormRepo.GetDateUpdatedByFormIdMemoize(FormId).Value;
            // Ids of fields filled by lookup rules. These fields are never scheduled for formula
            // evaluation here or in CalculateReadOnlyFormulas.
            var lookupPopulatedFieldIds = GetLookupCache(lastUpdatedForms);
            
            FormattedSubmissionData formattedSubmissionData = FormDataProcessor.GetFieldDataFromForm(request.Form, fieldListOfForm);
            Dictionary<string, E_Forms.Classes.CurrentFieldData> currentFieldData = formattedSubmissionData.FieldData;
            // Adds read-only items to currentFieldData and fills writeHiddenDic with which fields
            // sit in a read-only section. writeHiddenDic is later used for the field-data cache,
            // the section check and validation filtering.
            E_Forms.Classes.ReadOnlyDataProcessor.InsertReadOnlyItemsIntoData(
                request.Form, fieldListOfForm, currentFieldData, writeHiddenDic, dataSeenByUser.Element("dataset"),
                formdata.Timezone, latestProcessDataXml.Element("dataset"), formMode, FormId, IsLocked,
                Lookupdata, DontReplaceWithLookupValue, excludedFormulaMemberPaths, false);
            // Per-key metadata cached for the form. Each lookup below takes the cached value and
            // falls back to parsing the key or reading the field entity when the cache lacks it.
            var currentFieldDataCache = GetCurrentFieldDataCache(writeHiddenDic, fieldListOfForm, lastUpdatedForms, currentFieldData);
            FormsFieldParser parser = new FormsFieldParser();
            NameValueCollection formFields = new NameValueCollection();
            List<SubmissionAttributeData> returnValue = new List<SubmissionAttributeData>();
            XmlDocument previousSubmissionXml = null;
            foreach (var item in currentFieldData)
            {
                string fieldlabel = item.Key;
                // Keys containing "_TimeFormatDropdownField" are companions of time fields and are
                // not stored as values.
                if ((fieldlabel != null) && (!fieldlabel.Contains("_TimeFormatDropdownField")))
                {
                    // The field id is the number after "Field", and the parenthesised numbers are
                    // collection indices. For a key "Field12(3)" the id is 12 and the match is
                    // "3".
                    var fid = (int)(TryGetValue(currentFieldDataCache, item.Key, "fid") ?? Int32.Parse(Regex.Match(item.Key, "Field([0-9]+)").Groups[1].Value));
                    bool keepData = item.Value.KeepData;
                    MatchCollection matches = (MatchCollection)TryGetValue(currentFieldDataCache, item.Key, "matches") ?? Regex.Matches(item.Key, @"\(([0-9]+)\)");
                    cf_fields fieldObject = (cf_fields)TryGetValue(currentFieldDataCache, item.Key, "fo") ?? fieldListOfForm.FirstOrDefault(f => f.field_id == fid);
                    // A key whose field is not on the form raises a Convert error naming the key.
                    if (fieldObject == null || matches == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Convert, item.Key);
                    }
                    string path = (string)TryGetValue(currentFieldDataCache, item.Key, "mp") ?? fieldObject.MemberPath;
                    string fieldType = fieldObject.type;
                    int attributeId = (int)(TryGetValue(currentFieldDataCache, item.Key, "aid") ?? fieldObject.cf_bp_dataset.attribute_id);
                    int memberId = (int)(TryGetValue(currentFieldDataCache, item.Key, "mid") ?? fieldObject.cf_bp_dataset.member.id);

                    bool IsReadOnly = fieldObject.is_readonly == 1;
                    // Path is passed by ref so the repeat-id helper can adjust the member path for
                    // the collection index. Address fields may adjust it again below.
                    string repeatId = GetRepeatId(matches, ref path, item.Key, attributeId);
                    bool isInReadOnlySection = GetIsInReadOnlySection(writeHiddenDic, currentFieldDataCache, item, fid);

                    // Geolocation end markers carry no data.
                    if (fieldType == "geolocation-end")
                    {
                        continue;
                    }

                    // An address key maps to one address sub-member, so its attribute and member
                    // ids are replaced with those of that sub-member.
                    if (fieldType == "address")
                    {
                        GetAddressFieldAttributeIdAndMemberId(currentFieldDataCache, item, fieldObject, ref path, out attributeId, out memberId);
                    }

                    string val = item.Value.CurValue;

                    if (fieldType == "richtext" && item.Value.CurValue != null)
                    {
                        val = DecodeRichText(item);
                    }

                    string name = item.Key;

                    // The stored value is read from the latest process data for comparison. Null
                    // means nothing is stored for this field and row yet.
                    string oldValue = GetOldValue(latestProcessDataXml.Element("dataset"), fieldObject, repeatId, item.Key, currentFieldDataCache);
                    string newValue = "";
                    bool usedFormulaValue = false;

                    // Read-only, locked, read-only-section and keep-data fields are not taken from
                    // the user as typed. Their value comes from the kept raw value, a lookup, a
                    // formula or a default. All other fields go to the editable branch below.
                    if (IsReadOnly || IsLocked || isInReadOnlySection || keepData)
                    {
                        string newStoredValue = "";
                        bool rawValueExists = val != null;
                        // Kept values are normalised first: current-date and time tokens are
                        // resolved and dates and times reformatted, as described on
                        // TimeValueParse.
                        if (keepData && rawValueExists)
                        {
                            newValue = TimeValueParse(request, formdata, item, fieldObject, fieldType, ref val);
                        }

                        string userValue = GetSeenByUserValue(fieldObject, fieldType, val);
                        bool useLookupValue = DetermineWhetherUseLookupValue(request.Form, latestProcessDataXml, currentFieldDataCache, item, ref keepData,
                            fieldObject, path, repeatId, oldValue, newValue, ref newStoredValue, ref rawValueExists, userValue,
                            Lookupdata, DontReplaceWithLookupValue, excludedFormulaMemberPaths);

                        // A read-only field with no value at all, a typed formula and no lookup
                        // population is scheduled for formula evaluation. It is treated as having
                        // a value so that the default and old-value paths below are skipped.
                        if (!IsLocked && !rawValueExists && userValue == null && val == null && formulaFieldIdsToEvaluate != null
                            && TryGetFtf(currentFieldDataCache, item.Key, fieldObject) != null && !lookupPopulatedFieldIds.Contains(fid))
                        {
                            rawValueExists = true;
                            usedFormulaValue = true;
                            formulaFieldIdsToEvaluate.Add(fid);
                        }

                        // A Geolocation number member posted as "current_location" that has a
                        // value stops being a kept value, so the default-value path below handles
                        // it.
                        bool isCurrentLocation = fieldType == "number"
                            && fieldObject.cf_bp_dataset?.member?.parent_entity?.name == "Geolocation"
                            && val == "current_location";
                        bool useCurrentLocation = isCurrentLocation && rawValueExists;
                        if (useCurrentLocation)
                        {
                            keepData = false;
                        }

                        // The default is applied when no value was posted and the field has one,
                        // or when the current location is requested. The field id is then excluded
                        // as a formula trigger, so filling a default does not count as a user
                        // change.
                        if ((!rawValueExists && fieldObject.default_value != null && val == null) || useCurrentLocation)
                        {
                            // A non-placeholder value from the user wins over the default and is
                            // kept as posted.
                            if (!string.IsNullOrEmpty(userValue))
                            {
                                newValue = userValue;
                                keepData = true;
                            }
                            else
                            {
                                int stepId = formdata.xstep.GetValueOrDefault();
                                var tokenOptions = new ParseTokenOptions { StepName = formdata.stepName, StepId = stepId };
                                // Default tokens are expanded against the XML the user saw, in the
                                // form timezone. Date and time defaults are not converted to the
                                // local date format.
                                newStoredValue = AttributeToken.Current.ParseTokensDecoded(dataSeenByUser.ToXmlDocument(), fieldObject.default_value, LogonUser, false,
                                    formdata.Timezone, -1,
                                    fieldObject.type == "date" || fieldObject.type == "time" ? ConvertToLocalDateFormat.DoNotConvert : ConvertToLocalDateFormat.Convert,
                                    true, false, null, false, tokenOptions, false, false, 0, false, false, null);
                                // Text defaults longer than the field allows are cut: a
                                // 300-character result for a field of length 255 keeps 255
                                // characters.
                                if (fieldObject.length.HasValue && (fieldType == "text" || fieldType == "longtext")
                                    && newStoredValue != null && fieldObject.length < newStoredValue.Length)
                                {
                                    newStoredValue = newStoredValue.Substring(0, fieldObject.length.Value);
                                }
                            }
                            rawValueExists = true;
                            excludedTriggerFieldIds.Add(fid);
                        }

                        // A value that is not kept is parsed as a default or lookup value. Save
                        // and save-draft actions are passed on so the parser can treat drafts
                        // differently.
                        if (rawValueExists && !keepData)
                        {
                            string action = request.Form["action"];
                            bool isSaveAction = action == NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT || action == NoTranslate.STR_XPATH_ACTION_SAVE;
                            newStoredValue = ParseDefaultValue(request.Form, formdata.Timezone, item, fieldObject, fieldType, newStoredValue, useLookupValue, isSaveAction, RoutingProcessId);
                            newValue = GetNewValueFromDefaultValue(currentFieldDataCache, item, fieldObject, fieldType, val, newStoredValue);
                        }
                        else if (SaveAll && rawValueExists && keepData)
                        {
                            // The previous submission's XML is built once per call and only when a
                            // previous submission id exists. With no routing instance an empty
                            // dataset is used instead.
                            if (previousSubmissionXml == null && Prev_SubmissionId > 0)
                            {
                                if (_VXMLGenerator == null)
                                {
                                    _VXMLGenerator = new VariableXMLGenerator(AppContext);
                                }
                                if (RoutingInstanceId == 0)
                                {
                                    previousSubmissionXml = _VXMLGenerator.GenerateEmptyXml(null).ToXmlDocument();
                                }
                                else
                                {
                                    var userSnapshot = (LogonUser == null) ? null : LogonUser.GetLatestSnapshot();
                                    previousSubmissionXml = _VXMLGenerator.GetLatestDataBySubmission(RoutingInstanceId, FormId, Prev_SubmissionId.Value, userSnapshot, null).ToXmlDocument();
                                }
                            }
                            // The previous value is located by member path in the m_path attribute
                            // of any dataset descendant.
                            XmlNode previousNode = previousSubmissionXml == null ? null : previousSubmissionXml.SelectSingleNode("dataset//*[@m_path='" + path + "']");
                            if (previousNode != null)
                            {
                                var formula = TryGetFtf(currentFieldDataCache, item.Key, fieldObject);
                                // A path found in the previous submission is marked unchanged for
                                // drafts unless its formula uses LF.f.ROW. Formula changes on
                                // marked paths are dropped before CalculateReadOnlyFormulas.
                                if (formula == null || !formula.parsed_expression.Contains("LF.f.ROW"))
                                {
                                    draftNoChangeMemberPaths.Add(path);
                                }
                                // The previous node's attribute id lets CalculateReadOnlyFormulas
                                // include preserved-data formula fields for drafts. A missing or
                                // zero a_id adds nothing.
                                if (int.TryParse(previousNode.Attributes["a_id"] == null ? "0" : previousNode.Attributes["a_id"].Value, out int previousAttributeId) && previousAttributeId != 0)
                                {
                                    draftNoChangeAttributeIds.Add(previousAttributeId);
                                }
                            }
                        }

                        // With no value from any source, the stored value is kept, and an empty
                        // string is used when nothing is stored.
                        if (!rawValueExists)
                        {
                            newValue = oldValue ?? "";
                        }
                    }
                    else
                    {
                        newValue = GetNoneReadOnlyNewValue(request.Form, currentFieldDataCache, item, formattedSubmissionData.ChoiceData
                            , fieldObject, fieldType, ref val, name);

                        // Failures while checking defaults and passive formulas are ignored, so
                        // the submit never fails here. A first-time value that equals the default,
                        // or equals what the formula yields on the seen-by-user data, is not
                        // counted as a trigger. This applies only to repeat 0.
                        WebCommonCtrls.CommonUtility.IgnoreExceptions(() =>
                        {
                            if (oldValue == null)
                            {
                                if (newValue == fieldObject.default_value
                                || NewValueIsPassiveFormulaValue(currentFieldDataCache, item.Key, fieldObject, passiveFormulaValueCache,
                                                dataSeenByUser, int.Parse(repeatId), fieldListOfForm, newValue))
                                {
                                    if (!excludedTriggerFieldIds.Contains(fid) && (repeatId == "0"))
                                    {
                                        excludedTriggerFieldIds.Add(fid);
                                    }
                                }
                            }
                        });
                    }

                    // Every processed field is collected here, changed or not. The union below
                    // uses this list as the full data set for formula XML.
                    returnValue.Add(new SubmissionAttributeData
                    {
                        Type = fieldType,
                        AttributeId = attributeId,
                        Value = newValue == null ? newValue : newValue.Trim(),
                        MemberId = memberId,
                        MemberPath = path,
                        RepeatId = int.Parse(repeatId),
                        IgnoredInsertData = false,
                    });

                    // Decides whether a hidden field's value is stored. Without SaveAll, a hidden
                    // field with no nested paths is ignored completely. A field hidden by a
                    // visibility rule is ignored only for the nested collection indices listed for
                    // it.
                    var particularMeaning = (ParsedFieldValue)(TryGetValue(currentFieldDataCache, item.Key, "pfv") ?? parser.GetParsedFieldValue(item.Key));
                    bool ignoreInsertData = false;
                    if (particularMeaning != null)
                    {
                        var hidden_field_entry = particularMeaning.FieldId;
                        HashSet<string> ignoringNestedPaths;
                        HiddenFieldValidationType fieldValidationType;

                        if (FieldsToIgnore.ContainsKey(hidden_field_entry))
                        {
                            ignoringNestedPaths = FieldsToIgnore[hidden_field_entry].Item2;
                            fieldValidationType = FieldsToIgnore[hidden_field_entry].Item1;

                            if (!SaveAll)
                            {
                                // attributeId for related CollectionSizeField not known at this point so need to use nestedPaths
                                if (ignoringNestedPaths.Count == 0
                                    || (ignoringNestedPaths.Contains(particularMeaning.NestedCollectionIndices) && fieldValidationType == HiddenFieldValidationType.VisibilityRule))
                                {
                                    ignoreInsertData = true;
                                }
                            }
                        }
                    }
                    // File fields go through the attachment mapping and are always recorded,
                    // whether or not they changed.
                    if (fieldType == "doc")
                    {
                        SetValueForFileUploadField(attrDataSets, itemsChangedMarked, item, keepData, path,
                                                fieldType, attributeId, memberId, IsReadOnly, repeatId, isInReadOnlySection, val, ignoreInsertData);
                    }
                    else
                    {
                        // Resolved read-only and kept values are passed to the validator in
                        // formFields. Editable values reach it through the posted form.
                        // CalculateReadOnlyFormulas later updates the entries in this collection
                        // with formula results.
                        if (IsReadOnly || keepData || isInReadOnlySection || item.Value.KeepData)
                        {
                            formFields.Add(item.Key, newValue);
                        }

                        // For an ignored hidden field, null against "" does not count as a change:
                        // both are empty, so nothing is written.
                        bool valueWasModified = newValue != oldValue;
                        if (valueWasModified && ignoreInsertData
                            && string.IsNullOrEmpty(newValue) == string.IsNullOrEmpty(oldValue))
                        {
                            valueWasModified = false;
                        }

                        // A changed value, a formula-filled value or SaveAll sends the field to
                        // the data set and the changed lists. Otherwise it is recorded as
                        // unchanged.
                        if (SaveAll || valueWasModified || usedFormulaValue)
                        {
                            StoreFormulaValue(attrDataSets, itemsChangedMarked, formulaItemsChanged, item, path,
                               fieldType, attributeId, memberId, repeatId, oldValue, newValue, usedFormulaValue
                               , ignoreInsertData);
                        }
                        else
                        {
                            itemsChanged.Add(new UniqueEntry()
                            {
                                RepeatId = repeatId,
                                MemberPath = path,
                                Attribute = attributeId.ToString(),
                                FieldLabel = item.Key
                            });
                            NoChangedElements.Add(new SubmissionAttributeData
                            {
                                Type = fieldType,
                                AttributeId = attributeId,
                                Value = newValue == null ? newValue : newValue.Trim(),
                                MemberId = memberId,
                                MemberPath = path,
                                RepeatId = int.Parse(repeatId)
                                , FieldLabel = item.Key
                            });
                        }
                    }

                }
            }
            // Walks the repeated elements of the latest process data and adds a null value for
            // each member that the form owns but the post did not include, so rows removed by the
            // user are cleared. Complex members are walked through all their descendants.
            var root = latestProcessDataXml.Element("dataset");
            if (root != null)
            {
                foreach (XElement item in root.Elements()
                    .Where(r => r.Attribute("repeat_id") != null)
                    .ToList())
                {

                    foreach (var childItem in item.Elements())
                    {
                        string childItemType = childItem.Attribute("type") != null ? childItem.Attribute("type").Value : "";
                        if (string.Compare(childItemType, "complex", true) == 0)
                        {
                            //complex item
                            foreach (var anotherChild in childItem.Descendants())
                            {
                                NullOutCollectionItem(childItem, anotherChild, attrDataSets, formulaItemsChanged, itemsChanged, Int32.Parse(item.Attribute("repeat_id").Value), fieldListOfForm);
                            }
                        }
                        else
                        {
                            NullOutCollectionItem(null, childItem, attrDataSets, formulaItemsChanged, itemsChanged, Int32.Parse(item.Attribute("repeat_id").Value), fieldListOfForm);
                        }
                    }


                }
            }
            // attrDataSets holds only the values to write. The union below adds every other
            // submitted value so formulas see the complete data.
            dataSetContainer.RetrievedData.AttributeDataSet = attrDataSets?.ToArray();
            var modifiedAttrsDataSet = new SubmissionDataSet();
            modifiedAttrsDataSet.HeaderData = dataSetContainer?.RetrievedData?.HeaderData;
            // SubmissionAttributeDataComparer decides duplicates, and changed entries come first
            // in the union. The formula pass that follows receives the filtered formula changes,
            // all submitted entries, the resolved read-only values in formFields, and the
            // attributes marked unchanged for drafts.
            modifiedAttrsDataSet.AttributeDataSet = dataSetContainer?.RetrievedData?.AttributeDataSet?.Union(returnValue, new SubmissionAttributeDataComparer())?.ToArray();


            //calculation based on changed fields
            CalculateReadOnlyFormulas(form,
                                modifiedAttrsDataSet,
                                dataSetContainer.RetrievedData,
                                formulaItemsChanged.Where(ue => !draftNoChangeMemberPaths.Contains(ue.MemberPath)).ToList(),
                                itemsChangedMarked.Union(itemsChanged).ToList(),
                                formulaFieldIdsToEvaluate, excludedTriggerFieldIds, excludedFormulaMemberPaths,
                                latestProcessDataXml,
                                lookupPopulatedFieldIds,
                                fieldListOfForm,
                                formFields,
                                IsDraft,
                                draftNoChangeAttributeIds);

                // Hidden-field entries stay in the data set through formula evaluation, where a
                // failed evaluation on them is only logged. They are removed before the data set
                // is returned.
                dataSetContainer.RetrievedData.AttributeDataSet =
                         dataSetContainer?.RetrievedData?.AttributeDataSet?.Where(i => !i.IgnoredInsertData)?.ToArray();
            dataSetContainer.RetrievedData.ChoiceDataSet = formattedSubmissionData.ChoiceData;
            // Validation runs last, after formulas have updated formFields, so computed read-only
            // values are validated as well.
            ValidateForm(request, form, Lookupdata, formdata, FieldsToIgnore, formFields,
                 writeHiddenDic, formattedSubmissionData.ChoiceData, formMode);


            return dataSetContainer;


        }

        /// <summary>
        /// Adds the value to the data set and to the marked list. It also adds the entry to the
        /// list passed as itemsChanged, which in RetrieveDataFromForm is the formula-change list,
        /// but only when the value differs from the stored one or came from a formula.
        /// </summary>
        private static void StoreFormulaValue(List<SubmissionAttributeData> submissionAttributeDataSet,
            List<UniqueEntry> itemsChangedMarked, List<UniqueEntry> itemsChanged, KeyValuePair<string, Classes.CurrentFieldData> item,
            string path, string fieldType, int attributeId, int memberId, string repeatId, string curStoredValue, string newValue
            , bool usedFormulaValue, bool ignoredInsertData)
        {
            submissionAttributeDataSet.Add(new SubmissionAttributeData
            {
                Type = fieldType,
                AttributeId = attributeId,
                Value = newValue == null ? newValue : newValue.Trim(),
                MemberId = memberId,
                MemberPath = path,
                RepeatId = int.Parse(repeatId),
                FieldLabel = item.Key,
                IgnoredInsertData = ignoredInsertData
            });


            itemsChangedMarked.Add(new UniqueEntry
            {
                RepeatId = repeatId,
                MemberPath = path,
                Attribute = attributeId.ToString(),
                FieldLabel = item.Key
            });

            if ((newValue != curStoredValue) || usedFormulaValue)
            {
                itemsChanged.Add(new UniqueEntry
                {
                    RepeatId = repeatId,
                    MemberPath = path,
                    Attribute = attributeId.ToString(),
                    FieldLabel = item.Key
                });
            };
        }

        /// <summary>
        /// Stores a file field's value as comma-separated attachment ids and throws when the
        /// session attachment cache is missing. With an empty cache the stored value is an empty
        /// string and the field is not marked.
        /// </summary>
        private void SetValueForFileUploadField(List<SubmissionAttributeData> submissionAttributeDataSet,
            List<UniqueEntry> itemsChangedMarked, KeyValuePair<string, Classes.CurrentFieldData> item, bool MaintainReadOnlyValue,
            string path, string fieldType, int attributeId, int memberId, bool IsReadOnly, string repeatId, bool inReadOnlySection,
            string val, bool ignoredInsertData)
        {
            if (ImportedAttachments == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormsImportedAttachmentRecordNoExist);
            }
            string attachmentIds = "";
            if (ImportedAttachments.Count > 0)
            {
                // An empty, read-only, locked or kept value is stored as posted without mapping,
                // and empty becomes "-1".
                if (val == "" || IsReadOnly || IsLocked || inReadOnlySection || MaintainReadOnlyValue)
                {
                    attachmentIds = string.IsNullOrEmpty(val) ? "-1" : val;
                }
                else if (val != null)
                {
                    // Editable values are session keys: "2,5" with ImportedAttachments {2:"88",
                    // 5:"91"} becomes "88,91". Unknown keys and keys of zero or less are dropped.
                    foreach (string attachmentKey in val.Split(','))
                    {
                        if (!string.IsNullOrEmpty(attachmentKey))
                        {
                            int key = int.Parse(attachmentKey);
                            if (key > 0 && ImportedAttachments.ContainsKey(key))
                            {
                                if (attachmentIds != "")
                                {
                                    attachmentIds += ",";
                                }
                                attachmentIds += ImportedAttachments[key];
                            }
                        }
                    }
                }
                itemsChangedMarked.Add(new UniqueEntry
                {
                    RepeatId = repeatId,
                    MemberPath = path,
                    Attribute = attributeId.ToString(),
                    FieldLabel = item.Key
                });
            }
            submissionAttributeDataSet.Add(new SubmissionAttributeData
            {
                Type = fieldType,
                AttributeId = attributeId,
                Value = attachmentIds,
                MemberId = memberId,
                MemberPath = path,
                RepeatId = int.Parse(repeatId),
                FieldLabel = item.Key,
                IgnoredInsertData = ignoredInsertData
            });
        }

        /// <summary>
        /// Clears placeholder tokens so they do not count as user input. "current_location" on a
        /// Geolocation number member becomes null, as does "current_date" or "current_datetime" on
        /// a date field whose default is that token, and "current_time" on a time field with that
        /// default. Other values pass through.
        /// </summary>
        private static string GetSeenByUserValue(cf_fields fieldObject, string fieldType, string val)
        {
            string userValue = val;
            if (!string.IsNullOrEmpty(userValue) && userValue == "current_location" && fieldType == "number")
            {
                if (fieldObject.cf_bp_dataset?.member?.parent_entity?.name == "Geolocation")
                {
                    userValue = null;
                }
            }
            if (!string.IsNullOrEmpty(userValue) && (userValue == "current_date" || userValue == "current_datetime") && fieldType == "date" && fieldObject.default_value == userValue)
            {
                userValue = null;
            }
            if (!string.IsNullOrEmpty(userValue) && userValue == "current_time" && fieldType == "time" && fieldObject.default_value == "current_time")
            {
                userValue = null;
            }
            return userValue;
        }

        /// <summary>
        /// Resolves current-date and current-time tokens to the present moment in the form
        /// timezone, except in drafts, which keep the token. It then converts date and 12-hour time
        /// values to storage format. Values it cannot convert are returned as they came.
        /// </summary>
        private string TimeValueParse(HttpRequestBase request, FormDataSet formdata, KeyValuePair<string, Classes.CurrentFieldData> item, cf_fields fieldObject, string fieldType, ref string val)
        {
            // A time-zone id unknown to the system makes ConvertTimeBySystemTimeZoneId throw, and
            // the exception is not caught here.
            if (fieldType == "date" && !IsDraft && val == "current_date")
            {
                val = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", formdata.Timezone).ToString("yyyy-MM-dd");
            }
            else if (fieldType == "date" && !IsDraft && val == "current_datetime")
            {
                val = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", formdata.Timezone).ToString("yyyy-MM-dd HH:mm:ss");
            }
            else if (fieldType == "time" && !IsDraft && val == "current_time")
            {
                val = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", formdata.Timezone).ToString("HH:mm:ss");
            }

            string result;
            DateTime parsedDate;
            // Date fields with ShowTime are stored as "yyyy-MM-dd HH:mm:ss", other date fields as
            // "yyyy-MM-dd". The parse format comes from the field format through
            // CheckIsDateTimeFormat.
            if (fieldType == "date" && fieldObject.ShowTime && DateTime.TryParseExact(val, CheckIsDateTimeFormat(fieldObject.format), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                result = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else if (fieldType == "date" && DateTime.TryParseExact(val, CheckIsDateTimeFormat(fieldObject.format), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                result = parsedDate.ToString("yyyy-MM-dd");
            }
            else if (string.Equals("time", fieldType) && !string.IsNullOrEmpty(val)
                && (string.Equals("h:mm:ss a", fieldObject.format) || string.Equals("hh:mm:ss a", fieldObject.format)
                    || string.Equals("h:mm a", fieldObject.format) || string.Equals("hh:mm a", fieldObject.format)))
            {
                // Only the four 12-hour formats are converted. A conversion failure keeps the raw
                // value rather than failing the submit.
                try
                {
                    result = QuaraZo.CommonUtils.DateTimeHelper.ConvertFormTimeToFieldValue(val, fieldObject.format);
                }
                catch
                {
                    result = val;
                }
            }
            else
            {
                result = val;
            }
            return result;
        }

        /// <summary>
        /// Builds, once per form, per-key metadata for every posted field: parsed value, field id,
        /// regex matches, field entity, member path, ids, section flag, geolocation flag, parent
        /// entity id and formula. The cache is rebuilt only when the form was updated after the
        /// cached time, so keys posted on later requests must already be present in it.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> GetCurrentFieldDataCache(Dictionary<string, bool> ItemsInSection, IEnumerable<cf_fields> fieldListOfForm, DateTime lastUpdated, Dictionary<string, Classes.CurrentFieldData> currentFieldData)
        {
            if (!SubmissionCache.Cached("_cfdCache", FormId.ToString())
                || lastUpdated > SubmissionCache.Get<DateTime>("_cfdCache", FormId.ToString(), "lu"))
            {
                var fieldDataCache = new Dictionary<string, Dictionary<string, object>>();
                FormsFieldParser parser = new FormsFieldParser();
                foreach (var entry in currentFieldData)
                {
                    fieldDataCache[entry.Key] = new Dictionary<string, object>();
                    // "pfv" is stored for every key, including time-format companions. Those get
                    // nothing else, so only the "pfv" lookup on them succeeds.
                    fieldDataCache[entry.Key]["pfv"] = parser.GetParsedFieldValue(entry.Key);
                    if (!entry.Key.Contains("_TimeFormatDropdownField"))
                    {
                        int fid = int.Parse(Regex.Match(entry.Key, "Field([0-9]+)").Groups[1].Value);
                        MatchCollection matches = Regex.Matches(entry.Key, @"\(([0-9]+)\)");
                        cf_fields fieldObject = fieldListOfForm != null ? fieldListOfForm.FirstOrDefault(f => f.field_id == fid) : null;
                        if (fieldObject == null)
                        {
                            throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Convert, entry.Key);
                        }
                        string memberPath = fieldObject.MemberPath;
                        string fieldType = fieldObject.type;
                        int? attributeId = fieldObject.cf_bp_dataset?.attribute_id;
                        int? memberId = fieldObject.cf_bp_dataset?.member.id;
                        bool inReadOnlySection = false;
                        // TryGetValue leaves false when the field is not listed, so such fields
                        // count as outside a read-only section.
                        ItemsInSection.TryGetValue("Field" + fid.ToString(), out inReadOnlySection);
                        if (fieldType == "address")
                        {
                            // The number after "_DSG" names an AddressMembers value. For a key
                            // "Field7_DSG2", 2 is cast to the enum and its name selects the child
                            // member. The dataset for that member's path must exist, or an
                            // unexpected-error exception is raised.
                            member dataMember = fieldObject.cf_bp_dataset.member.entity_associated.GetChildMemberByName(((AddressMembers)int.Parse(entry.Key.Substring(entry.Key.IndexOf("_DSG") + 4))).ToString());
                            cf_bp_dataset dataset = dataMember.cf_bp_dataset.Where(i => i.member_path == fieldObject.MemberPath + "." + dataMember.id.ToString()).FirstOrDefault();
                            if (dataset == null)
                            {
                                throw LFFormsExceptionFactory.Current.UnexpectedError("Unknown Address Configuration.");
                            }
                            fieldDataCache[entry.Key]["dm"] = dataMember;
                            fieldDataCache[entry.Key]["ds"] = dataset;
                        }
                        if (fieldType == "checkbox")
                        {
                            // Checkbox choice values are cached here under "ac".
                            fieldDataCache[entry.Key]["ac"] = QuaraZo.Api.DataContract.Field.GetAndProcessFieldChoices(fieldObject).Values.ToList();
                        }
                        fieldDataCache[entry.Key]["fid"] = fid;
                        fieldDataCache[entry.Key]["matches"] = matches;
                        fieldDataCache[entry.Key]["fo"] = fieldObject;
                        fieldDataCache[entry.Key]["mp"] = memberPath;
                        fieldDataCache[entry.Key]["aid"] = attributeId;
                        fieldDataCache[entry.Key]["mid"] = memberId;
                        fieldDataCache[entry.Key]["iros"] = inReadOnlySection;
                        fieldDataCache[entry.Key]["gl"] = fieldObject.cf_bp_dataset?.member?.parent_entity?.name == "Geolocation";
                        fieldDataCache[entry.Key]["pei"] = fieldObject.cf_bp_dataset?.member?.parent_entity_id.ToString();
                        // A field without a formula is stored as the string "null". TryGetFtf
                        // reads that as "known to have no formula" rather than "not cached".
                        if (fieldObject.field_typed_formula == null)
                        {
                            fieldDataCache[entry.Key]["ftf"] = "null";
                        }
                        else
                        {
                            fieldDataCache[entry.Key]["ftf"] = fieldObject.field_typed_formula;
                        }
                    }
                }
                // The field data and update time are written together under the shared lock.
                lock (SubmissionCache._lock)
                {
                    FormsAppContext.RemoveContextFromBeingFreed();
                    SubmissionCache.Set("_cfdCache", FormId.ToString(), "cfd", fieldDataCache);
                    SubmissionCache.Set("_cfdCache", FormId.ToString(), "lu", lastUpdated);
                }
            }
            // The cache is read back after any rebuild, so callers always get the shared instance.
            return SubmissionCache.Get<Dictionary<string, Dictionary<string, object>>>("_cfdCache", FormId.ToString(), "cfd");
        }

        /// <summary>
        /// Returns the ids of fields filled by the form's lookup rules, cached per form and rebuilt
        /// after a form update. Fields populated by user-token rules are cached under
        /// "autoPopulated", but only "fieldIds" is returned.
        /// </summary>
        private HashSet<int> GetLookupCache(DateTime lastUpdated)
        {
            if (!SubmissionCache.Cached("_lookupCache", FormId.ToString())
                || lastUpdated > SubmissionCache.Get<DateTime>("_lookupCache", FormId.ToString(), "lu"))
            {
                ILookUpRuleRepository lookUpRuleRepository = new LookUpRuleRepository(FormsAppContext.Current);
                List<int> autoPopulatedFieldIds = new List<int>();
                IEnumerable<cf_lookup_rules> lookupRules = lookUpRuleRepository.GetLookUpRulesByFormId(FormId, false);
                IEnumerable<cf_lookup_rules> userTokenRules = FormsAppContext.Current.LookUpRuleRepository.GetLookUpRulesByFormIdAndTokenType(FormId, "U", false);
                if (userTokenRules.Count() != 0)
                {
                    autoPopulatedFieldIds = userTokenRules.SelectMany(sm => sm.cf_field_column_mapping.OfType<cf_lookup_populated_fields>())
                        .Select(s => s.cf_fields.field_id).ToList();
                }
                HashSet<int> lookupFieldIds = new HashSet<int>();
                foreach (var rule in lookupRules)
                {
                    // Only mappings of type cf_lookup_populated_fields count; other column
                    // mappings are skipped.
                    lookupFieldIds.UnionWith(rule.cf_field_column_mapping.OfType<cf_lookup_populated_fields>().Select(fcm => fcm.field_id));
                }
                lock (SubmissionCache._lock)
                {
                    FormsAppContext.RemoveContextFromBeingFreed();
                    SubmissionCache.Set("_lookupCache", FormId.ToString(), "autoPopulated", autoPopulatedFieldIds);
                    SubmissionCache.Set("_lookupCache", FormId.ToString(), "fieldIds", lookupFieldIds);
                    SubmissionCache.Set("_lookupCache", FormId.ToString(), "lu", lastUpdated);
                }
            }
            return SubmissionCache.Get<HashSet<int>>("_lookupCache", FormId.ToString(), "fieldIds");
        }

        /// <summary>
        /// Returns the position-ordered fields and rules, from the "_fCache" entry in LoadForm mode
        /// or from the form otherwise. It also computes which fields are hidden and should be
        /// neither validated nor saved.
        /// </summary>
        private void GetFieldsCached(HttpRequestBase request, FormSetting.Mode mode, cf_forms form, out IEnumerable<cf_fields> fieldListOfForm, out Dictionary<int, Tuple<HiddenFieldValidationType, HashSet<string>>> FieldsToIgnore)
        {
            IEnumerable<cf_rules> rules;
            if (mode == FormSetting.Mode.LoadForm)
            {
                fieldListOfForm = SubmissionCache.Get<IEnumerable<cf_fields>>("_fCache", FormId.ToString(), "fieldListOfForm");
                rules = SubmissionCache.Get<IEnumerable<cf_rules>>("_fCache", FormId.ToString(), "fieldRulesOfForm");
            }
            else
            {
                fieldListOfForm = form.cf_fields.OrderBy(f => f.position);
                rules = form.cf_rules;
            }
            // The posted "HiddenFieldIgnore" and "HiddenContainerIgnore" lists are split on commas
            // and must be present, because Split is called on them directly.
            FieldsToIgnore = FormValidationHelper.GetAllFieldsToIgnoreValidationAndNotSave(fieldListOfForm, rules,
                request.Form["HiddenFieldIgnore"].Split(','), request.Form["HiddenContainerIgnore"].Split(','),
                form.form_type == FormType.Modern);
        }

        /// <summary>
        /// Dynamic validation rules per field id, built from the cached rules in LoadForm mode and
        /// from the form's rules otherwise. Modern forms are flagged to the helper.
        /// </summary>
        private Dictionary<int, List<DynamicFieldValidationType>> GetDynamicFieldRuleSettings(FormSetting.Mode mode, cf_forms form)
        {
            IEnumerable<cf_rules> rules;
            if (mode == FormSetting.Mode.LoadForm)
            {
                rules = SubmissionCache.Get<IEnumerable<cf_rules>>("_fCache", FormId.ToString(), "fieldRulesOfForm");
            }
            else
            {
                rules = form.cf_rules;
            }
            return FormValidationHelper.GetDynamicFieldRuleSettings(rules, form.form_type == FormType.Modern);
        }

        private int[] DeleteAttachementFromForm(List<SubmissionAttributeData> submissionAttributeDataSet)
        {
            //to remove when user  save draft after editing the save form,
            // put all the attachment_id that not referecnece by anybody to attachmentToRemoveList
            // For user save draft the formdata, AttachmentToRemoveList wouldn't be transfered to the routing process from
            // plugin side. so AttachmentToRemoveList is null
            if (this.AttachmentToRemoveList != null && this.AttachmentToRemoveList.Length > 0)
            {
                List<int> attachmentIdToRemove = this.AttachmentToRemoveList.ToList();
                int maxIdInDeleteList = this.AttachmentToRemoveList.ToList().Min();

                foreach (var data in submissionAttributeDataSet)
                {
                    int currentAttachmentId = int.Parse(data.Value);
                    if (currentAttachmentId > maxIdInDeleteList)
                        attachmentIdToRemove.Add(currentAttachmentId);

                }
                return attachmentIdToRemove.ToArray();
            }
            return this.AttachmentToRemoveList;
        }
        /// <summary>
        /// Returns null when the key has no cached entry. A key that has an entry but lacks key2
        /// throws KeyNotFoundException, which is why time-format companion keys are skipped before
        /// any lookup except "pfv".
        /// </summary>
        private object TryGetValue(Dictionary<string, Dictionary<string, object>> cfd, string key1, string key2)
        {
            Dictionary<string,object> temp_dict;
            if(!cfd.TryGetValue(key1,out temp_dict))
            {
                return null;
            }
            return temp_dict[key2];
        }

        /// <summary>
        /// Turns a stored date format into a .NET parse format. For "MM/dd/yyyy, h:mm a" the parts
        /// are "MM/dd/yyyy" and " h:mm a"; the trailing "a" becomes "tt", giving the converted date
        /// part plus " h:mm tt". A format without a comma is converted whole.
        /// </summary>
        private static string CheckIsDateTimeFormat(string Format)
        {
            if (Format != null)
            {
                string[] formatParts = Format.Split(',');
                if (formatParts.Length > 1 && formatParts[1].Substring(formatParts[1].Length - 1).Equals("a"))
                {
                    // Replace swaps every "a" in the time part, not only the trailing one.
                    formatParts[1] = formatParts[1].Trim().Replace("a", "tt");
                    return DateTimeFormatConverter.ConvertDateTimeToCSVersion(formatParts[0]) + " " + formatParts[1].Trim();
                }
                if (formatParts.Length > 1)
                {
                    return DateTimeFormatConverter.ConvertDateTimeToCSVersion(formatParts[0]) + " " + formatParts[1].Trim();
                }
            }
            return DateTimeFormatConverter.ConvertDateTimeToCSVersion(Format);
        }

        /// <summary>
        /// Reports whether a new value equals what the field's formula would give on the XML the
        /// user saw. A field without a formula, or an evaluation that throws, gives false.
        /// </summary>
        private bool NewValueIsPassiveFormulaValue(Dictionary<string, Dictionary<string, object>> cfd, string itemKey, cf_fields field,
            Dictionary<int, string> passiveFormulaValueCache, XDocument seenByUserXml, int repeatId, IEnumerable<cf_fields> fieldListOfForm, string newValue)
        {
            field_typed_formula formula = TryGetFtf(cfd, itemKey, field);
            if (formula == null)
            {
                return false;
            }
            // The result is cached per formula id for this request, so the first row evaluated
            // sets the value used when later rows of the same formula are compared.
            if (!passiveFormulaValueCache.ContainsKey(formula.id))
            {
                try
                {
                    IFormulaEvaluationService evaluator = new FormulaEvaluatorVisitor(seenByUserXml.ToXmlDocument());
                    EvaluationResult result = evaluator.Evaluate(field, repeatId, fieldListOfForm);
                    // Dates and times are converted without a display format so they compare in
                    // stored form, and other types are compared as plain strings.
                    passiveFormulaValueCache[formula.id] = (field.type == "date")
                        ? FunctionLibrary.Current.TryConvertResultAsDate(result, field.ShowTime, "")
                        : (field.type == "time")
                            ? FunctionLibrary.Current.TryConvertResultAsTime(result, "")
                            : FunctionLibrary.Current.ConvertResultToString(result);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return newValue == passiveFormulaValueCache[formula.id];
        }

        /// <summary>
        /// Returns the cached formula, or null when the cache holds the "null" marker string. When
        /// the key is not cached it falls back to the field's own formula.
        /// </summary>
        private field_typed_formula TryGetFtf(Dictionary<string, Dictionary<string, object>> cfd, string itemKey, cf_fields field)
        {
            object cached = TryGetValue(cfd, itemKey, "ftf");
            if (cached is string)
            {
                return null;
            }
            return (field_typed_formula)(cached ?? field.field_typed_formula);
        }

        /// <summary>
        /// Adds a null value for a repeated member from the latest data unless the post already
        /// supplied it. Members whose attribute is not on the form are left alone unless their
        /// parent is a dataset-group field on the form.
        /// </summary>
        private void NullOutCollectionItem(XElement parentItem, XElement item, List<SubmissionAttributeData> submissionAttributeDataSet, List<UniqueEntry> itemsChanged, List<UniqueEntry> itemsNoChange, int repeatId, IEnumerable<cf_fields> fieldListOfForm)
        {
            if (item.Attribute("a_id") != null &&
                                    item.Value != null)
            {
                //do not clear out not editable data
                bool foundItemInForm = true;
                if (!fieldListOfForm.Any(i =>
                    i.attribute_id.ToString() == item.Attribute("a_id").Value
                ))
                {
                    foundItemInForm = false;
                    if (parentItem != null)
                    {
                        var fieldObj = fieldListOfForm.FirstOrDefault(
                            i =>
                                i.attribute_id.ToString() == parentItem.Attribute("a_id").Value
                        );
                        if (fieldObj != null)
                        {
                            if (DatasetGroup.IsDatasetGroup(fieldObj.type))
                            {
                                foundItemInForm = true;
                            }
                        }
                    }
                }

                // Data the form cannot show is never cleared.
                if (!foundItemInForm)
                {
                    return;
                }

                //do not clear if element already exists
                if (itemsNoChange.Exists(
                    i =>
                        i.Attribute == item.Attribute("a_id").Value
                        && (i.RepeatId == repeatId.ToString()
                        || IsLocked)
                ))
                {
                    // An unchanged entry for the same attribute and repeat keeps the stored value.
                    // When locked, an unchanged entry for any repeat of that attribute does.
                    return;
                }

                this.NullOutDataCheckingFileUpload(item, submissionAttributeDataSet, itemsChanged, repeatId);
            }
        }

        /// <summary>
        /// The member path is read before the attribute id parse, so a missing m_path attribute
        /// throws even when a_id is fine.
        /// </summary>
        private bool RetrieveAttributeData(XElement item, out int attributeId, out string mPath)
        {
            // This is not inside NullOutDataCheckingFileUpload method, because FindCollectionItemInAttributeData also needs access to these values
            mPath = item.Attribute("m_path").Value;

            return Int32.TryParse(item.Attribute("a_id").Value, out attributeId);
        }

        /// <summary>
        /// Records a null value for the member and marks it changed. The attribute type is looked
        /// up from cf_bp_dataset, so the attribute must exist there, or bpd is null.
        /// </summary>
        private void UpdateSubmissionData(List<SubmissionAttributeData> submissionAttributeDataSet, List<UniqueEntry> itemsChanged, int attributeId, int repeatId, string mPath)
        {
            itemsChanged.Add(new UniqueEntry
            {
                RepeatId = repeatId.ToString(),
                MemberPath = mPath,
                Attribute = attributeId.ToString()
            });

            var bpd = AppContext.GetPersistenceContext().cf_bp_dataset.Where(bpd => bpd.attribute_id == attributeId).FirstOrDefault();
            submissionAttributeDataSet.Add(new SubmissionAttributeData
            {
                AttributeId = attributeId,
                RepeatId = repeatId,
                MemberPath = mPath,
                Value = null,
                Type = bpd.attribute_type
            });
        }


        /// <summary>
        /// A non-numeric a_id leaves the member untouched. Members already in the data set for the
        /// same attribute, repeat and path are not added twice.
        /// </summary>
        private void NullOutDataCheckingFileUpload(XElement item, List<SubmissionAttributeData> submissionAttributeDataSet,
            List<UniqueEntry> itemsChanged, int repeatId)
        {
            int attributeId;
            string mPath;

            bool result = RetrieveAttributeData(item, out attributeId, out mPath);

            //something is really wrong return.
            if (result == false)
                return;

            if (!FindCollectionItemInAttributeData(submissionAttributeDataSet, attributeId, repeatId, mPath))
            {
                UpdateSubmissionData(submissionAttributeDataSet, itemsChanged, attributeId, repeatId, mPath);
            }
        }

        private bool FindCollectionItemInAttributeData(List<SubmissionAttributeData> subAttrDataSet, int attributeId,
            int repeatId, string mPath)
        {
            return subAttrDataSet.Any(
                   d =>
                       d.AttributeId == attributeId &&
                       d.RepeatId == repeatId &&
                       d.MemberPath == mPath
               );


        }

        /// <summary>
        /// Stores the choices as JSON on the current draft or on the loaded submission, then
        /// commits. With no record it does nothing.
        /// </summary>
        public void SaveSubmissionChoices(Dictionary<string, SubmissionChoiceData> submissionChoices)
        {

            // Null or empty choices still overwrite a stored choice, as "null" or "{}" through
            // JsonConvert. The write is skipped only when nothing was stored before.
            bool removeChoiceFromDb = submissionChoices == null || submissionChoices.Count == 0;

            if (NewSubmission != null)
            {
                if (removeChoiceFromDb && string.IsNullOrEmpty(NewSubmission.submission_extended_data?.choice))
                    return;
                else if (NewSubmission.submission_extended_data == null)
                    NewSubmission.submission_extended_data = new submission_extended_data { };
                NewSubmission.submission_extended_data.choice = JsonConvert.SerializeObject(submissionChoices);
            }
            else if (ExistingSubmission != null)
            {
                if (removeChoiceFromDb && string.IsNullOrEmpty(ExistingSubmission.submission_extended_data?.choice))
                    return;
                else if (ExistingSubmission.submission_extended_data == null)
                    ExistingSubmission.submission_extended_data = new submission_extended_data { };
                ExistingSubmission.submission_extended_data.choice = JsonConvert.SerializeObject(submissionChoices);
            }
            else
            {
                return;
            }

            // This commit also saves everything else pending in the context, including a new
            // submission added by GetNewSubmission.
            AppContext.Commit();
        }

        /// <summary>
        /// Writes the submission and commits, then records the stored submission id for
        /// notification emails. A locked form writes nothing unless the request is a save action on
        /// a resumed worker instance.
        /// </summary>
        public void CheckToSaveToDB(SubmissionDataSet submissionDataSet)
        {
            // The action comparison ignores case. A save action counts as draft-page only when a
            // worker instance was claimed.
            bool triggerByDraftPage = String.Compare(Action, NoTranslate.STR_XPATH_ACTION_SAVE, true) == 0
                && this.workerInstance != null;

            if (IsLocked && !triggerByDraftPage)
            {
                return; // no changes to the db
            }

            if (triggerByDraftPage)
            {
                WriteSubmissionDraftToDatabase(submissionDataSet);
            }
            else
            {
                WriteToDatabase(submissionDataSet);
            }
            AppContext.Commit();

            // Uses the current record when one exists; otherwise it uses the worker instance's
            // submission, which is set only on the draft-page path.
            if (CurrentSubmission != null)
            {
                SubmissionId = CurrentSubmission.submission_id;
            }
            else
            {
                SubmissionId = workerInstance.cf_submissions.submission_id;
            }
        }


        /// <summary>
        /// Attaches the current submission to the worker instance and stores the whole data set as
        /// serialized JSON in draft_contains, with draft name and email blanked. No attribute rows
        /// are written on this path.
        /// </summary>
        protected void WriteSubmissionDraftToDatabase(SubmissionDataSet SubmissionDataSet)
        {
            var entityContext = EntityModelHelper.GetEntityContext(AppContext);

            // Automatic change tracking is turned off for the batch of changes and turned back on
            // after the attachment cleanup.
            entityContext.DisableAutoChangeTrack();
            workerInstance.cf_submissions = this.CurrentSubmission;

            // An existing previous-submission link is kept, and only a missing one is filled from
            // the request.
            if (!workerInstance.cf_submissions.prev_submission_id.HasValue)
                workerInstance.cf_submissions.prev_submission_id = Prev_SubmissionId;//prevsubmission is not saved yet

            IJsonSerialization jsonSerializer = new DataContractJsonSerialization();
            ((cf_form_submissions)workerInstance.cf_submissions).draft_name = "";
            ((cf_form_submissions)workerInstance.cf_submissions).draft_email = "";
            ((cf_form_submissions)workerInstance.cf_submissions).draft_contains = jsonSerializer.SerializeObject(typeof(SubmissionDataSet), SubmissionDataSet);

            // Removal uses AttachmentToRemoveList and CurrentSubmission, so it must run after the
            // submission is attached.
            CleanUpAttachmentOnSaveDraft();

            entityContext.EnableAutoChangeTrack();
        }

        /// <summary>
        /// Replaces the attribute rows of the submission. Rows already stored for SubmissionId are
        /// removed, then one row is added per attribute data entry. File entries link to their
        /// attachment rows.
        /// </summary>
        protected void WriteToDatabase(SubmissionDataSet SubmissionDataSet)
        {
            var entityContext = EntityModelHelper.GetEntityContext(AppContext);

            entityContext.DisableAutoChangeTrack();
            if (SubmissionId != 0)
            {
                var entityList = cf_bp_data.GetBPDataBySubmissionId(AppContext, SubmissionId).ToList();
                foreach (var existingSubmission in entityList)
                {
                    existingSubmission.Remove(AppContext);
                }
            }

            // A null attribute set writes no rows, but rows removed above stay removed.
            SubmissionAttributeData[] submissionAttributeDataSet = SubmissionDataSet.AttributeDataSet;
            if (submissionAttributeDataSet != null)
            {
                foreach (SubmissionAttributeData data in submissionAttributeDataSet)
                {
                    // The value starts empty and is set below, except for file fields, whose value
                    // is carried by the linked attachments.
                    var dbEntity = new cf_bp_data
                    {
                        attribute_id = data.AttributeId,
                        value = "", member_path = data.MemberPath
                    };
                    dbEntity.Add(AppContext);
                    // Rows are tied to the new draft, or to the loaded submission when there is no
                    // routing instance; in that case its instance link is cleared. When neither
                    // applies, no submission link is set here.
                    if (this.NewSubmission != null) 
                    {
                        dbEntity.cf_submissions = this.NewSubmission;
                    }
                    else if (RoutingInstanceId == 0)
                    {
                        ExistingSubmission.bp_instance_id = null;
                        dbEntity.cf_submissions = ExistingSubmission;
                    }
                    
                    if (data.Type.ToString() != "doc")
                    {
                        dbEntity.value = data.Value;
                    }
                    else
                    {
                        // Each comma-separated id is parsed and the matching attachment row is
                        // linked. Ids with no stored row are skipped without error.
                        string[] attachIDs = data.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string id in attachIDs)
                        {
                            var attachid = int.Parse(id);
                            var cf_data = (from att in entityContext.cf_bp_attachment_data
                                           where att.attachment_id == attachid
                                           select att).FirstOrDefault();
                            if (cf_data != null)
                                dbEntity.cf_bp_attachment_data.Add(cf_data);
                        }
                    }
                }
            }


            CleanUpAttachmentOnSaveDraft();
            entityContext.EnableAutoChangeTrack();
        }

        /// <summary>
        /// Does nothing when no attachments were named for removal. Otherwise it deletes them for
        /// the current submission through the transfer service, or through the attachment helper
        /// when transfer is off.
        /// </summary>
        private void CleanUpAttachmentOnSaveDraft()
        {
            if (this.AttachmentToRemoveList != null)
            {
                if (GlobalVariables.EnableAttachmentTransfer)
                {
                    new AttachmentTransferProxy().DeleteAttachmentsForSubmission(CurrentSubmission.submission_id, this.AttachmentToRemoveList);
                }
                else
                {
                    AttachmentHelper.Instance.ProcessAttachmentToBeRemovedBySubmission(AppContext, this.AttachmentToRemoveList, CurrentSubmission);
                }
            }
        }
        

        /// <summary>
        /// Sends the new-draft email with a link host built from the request plus "//". A
        /// configured override replaces that host entirely, without the suffix.
        /// </summary>
        public void SendNotificationEmails(HttpRequestBase request, string emailAddress, FormDataSet formData)
        {
            var step = new BusinessProcessRepository(AppContext).GetStepByIdMemoize(RoutingProcessId, RoutingStepId);
            string host = GetHostHelper.GetHost(FormsAppContext.Current, request) + "//";
            string formsHostEmailOverride = FormsAppContext.Current.OptionRepository.GetFormsHostEmailOverride();
            if (!string.IsNullOrEmpty(formsHostEmailOverride))
            {
                host = formsHostEmailOverride;
            }
            var userSnapshot = (LogonUser == null) ? null : LogonUser.GetLatestSnapshot();
            new EmailSendService(AppContext).SendEmailForNewDraft(step, FormId, SubmissionId, emailAddress, host, formData.Timezone, userSnapshot);
        }

        /// <summary>
        /// Only demo, non-draft submits check that the routing service responds. An inactive
        /// service is recognised by its error message text; any other failure becomes
        /// RoutingServiceCheckFailed.
        /// </summary>
        public void CheckRoutingService()
        {
            if (IsDemo && !IsDraft)
            {
                try
                {
                    new InstanceProcessingProxy().CheckRouting();
                }
                catch (Exception e)
                {
                    if (e.Message.Contains(new ErrorMessageRetrievalService().GetErrorMessage(FormsErrorCode.FormRoutingServiceInactive)))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(
                            FormsErrorCode.FormRoutingServiceInactive);
                    }
                    else
                    {
                        throw LFFormsExceptionFactory.Current.NewException(
                            FormsErrorCode.RoutingServiceCheckFailed);
                    }
                }
            }
        }

        /// <summary>
        /// A zero routing instance means a trigger form, which must be configured as one or the
        /// request is rejected. Otherwise the request continues the worker instance at the current
        /// step.
        /// </summary>
        public RoutingRequestParameters CreateRoutingRequest(SubmissionDataSet submissionDataSet)
        {
            RoutingRequestParameters eventArgs = null;
            if (RoutingInstanceId == 0)
            {
                cf_forms formEntity = cf_forms.GetFormByIdMemoize(AppContext, FormId);
                if (formEntity == null || formEntity.is_triggerform != 1)
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SubmitTriggerFormConfigInvalid);
                //for trigger form
                eventArgs = new RoutingRequestParameters
                {
                    ProcessWorkerInstanceId = 0,
                    ProcessId = this.RoutingProcessId,
                    ProcessDataSet = submissionDataSet
                };
            }
            else
            {
                //for business process trigger
                eventArgs = new RoutingRequestParameters
                {
                    ProcessWorkerInstanceId = RoutingWorkerInstanceId,
                    ProcessDataSet = submissionDataSet,
                    MainProcessInstanceId = RoutingInstanceId,
                    CurrentStepId = RoutingStepId
                };
            }
            eventArgs.LastSubmissionId = 0;
            eventArgs.FormsHost = FormsHost;

            // The anonymous fallback id is used when nobody is logged on.
            eventArgs.CurrentLogonUser = (LogonUser == null) ? LogonUserFallback : LogonUser.user_id;
            return eventArgs;
        }

        /// <summary>
        /// Drafts are never routed. When routing fails with an access violation, the request is
        /// saved as a submission recovery record and its request file is deleted. The exception is
        /// then rethrown in every case.
        /// </summary>
        public void ProcessRouting(RoutingRequestParameters req)
        {
            if (!IsDraft)
            {
                try
                {
                    new InstanceProcessingProxy().TriggerRouting(req, false, RoutingMode.Standard, 0);
                }
                catch (LFFormsException ex)
                {
                    if ((FormsErrorCode)ex.Data[LogKey.ErrorCode] == FormsErrorCode.RoutingProcessAccessViolation)
                    {
                        var submissionRecoveries = new submission_recovery(req);
                        using (var smRepo = new SubmissionRecoveryRepository(
                            FormsAppContext.Current))
                        {
                            smRepo.InsertOrUpdate(submissionRecoveries);
                            RoutingRequestToFile.DeleteFile(submissionRecoveries.unique_id.ToString(), false);
                        }
                    }
                    throw;
                }
            }
        }

        private void CheckRoutingInstanceToResume()
        {
            // The claim is recorded under the user id, or the anonymous user when nobody is logged
            // on. workerInstance is assigned through the out parameter whatever the result.
            ResumeIdIsLocked = TryClaimWorkerInstanceToResume(AppContext, RoutingResumeId, LogonUser?.user_id ?? BuiltInUsers.ANONYMOUS, out this.workerInstance, locking: false);
        }

        /// <summary>
        /// Releases only a claim this instance holds, and clears the instance so later calls skip
        /// draft-page handling.
        /// </summary>
        public void ReleaseWorkerInstanceToResume()
        {
            if (ResumeIdIsLocked)
            {
                cf_bp_worker_instnc_to_resume.TryUnlockWorkerInstanceToResume(AppContext, RoutingResumeId);
                workerInstance = null;
                ResumeIdIsLocked = false;
            }
        }

        /// <summary>
        /// Recomputes read-only, preserved-data and read-only-section formulas whose inputs
        /// changed, and writes the results into the data set and the read-only value collection.
        /// Results are also written into a working XML copy so later formulas read them. It calls
        /// itself until a pass changes no value.
        /// </summary>
        public void CalculateReadOnlyFormulas(cf_forms form, SubmissionDataSet allFieldDataIncHidden, SubmissionDataSet rfdDataet
            , List<UniqueEntry> modifiedFields, List<UniqueEntry> submittedEntries, HashSet<int> formulaFieldIdsToEvaluate
            , HashSet<int> excludedTriggerFieldIds, HashSet<string> excludedFormulaMemberPaths
            , XDocument latestProcessDataXml, HashSet<int> lookupPopulatedFieldIds,
            IEnumerable<cf_fields> fieldListOfForm, NameValueCollection ReadOnlyFields, bool IsDraft,
            HashSet<int> draftNoChangeAttributeIds
            )
        {
            // Locked submissions never recompute formulas.
            if (formulaFieldIdsToEvaluate == null || IsLocked)
            {
                return;
            }

            XmlDocument passiveCalculationProcessedXml = null;

            IFormulaEvaluationService eval = null;

            DateTime lastUpdatedBP = _BusinessRepo.LastupdatedBPByProcessMemoize(RoutingProcessId).Value;
            List<cf_fields> fieldListForTypedFormula = null;
            // Outside drafts the candidate formula fields are cached per form as "roff", rebuilt
            // when the process was updated later, and the method returns early when there are
            // none. Drafts recompute the list on every call and add preserved-data formulas only
            // for attributes marked unchanged.
            if (!IsDraft)
            {
                if (!SubmissionCache.Cached("_roffCache", FormId.ToString())
                    || lastUpdatedBP > SubmissionCache.Get<DateTime>("_roffCache", FormId.ToString(), "lu"))
                {
                    var roff = form.cf_fields.Where(
                            f => (f.field_typed_formula != null) && (!f.field_typed_formula.HasError())
                                && (f.IsReadOnly || f.IsPreviousDataPreserved || f.IsInReadonlySection()));
                    var emptyRoff = roff.Count() == 0;
                    lock (SubmissionCache._lock)
                    {
                        FormsAppContext.RemoveContextFromBeingFreed();
                        SubmissionCache.Set("_roffCache", FormId.ToString(), "roff", roff);
                        SubmissionCache.Set("_roffCache", FormId.ToString(), "empty", emptyRoff);
                        SubmissionCache.Set("_roffCache", FormId.ToString(), "lu", lastUpdatedBP);
                    }
                }
                fieldListForTypedFormula = SubmissionCache.Get<IEnumerable<cf_fields>>("_roffCache", FormId.ToString(), "roff").ToList();

                if (SubmissionCache.Get<bool>("_roffCache", FormId.ToString(), "empty"))
                {     
                    return;
                }
            }
            else
            {
                fieldListForTypedFormula = form.cf_fields.Where(
                        f => (f.field_typed_formula != null) && (!f.field_typed_formula.HasError())
                            && (f.IsReadOnly || f.IsInReadonlySection()))
                        .ToList();
                foreach (var f in form.cf_fields.Where(
                    f => (f.field_typed_formula != null) && (!f.field_typed_formula.HasError())
                        && f.IsPreviousDataPreserved)
                )
                {
                    if (draftNoChangeAttributeIds.Contains(f.attribute_id.GetValueOrDefault()))
                    {
                        fieldListForTypedFormula.Add(f);
                    }
                }

            }
            // Fields scheduled before this point are passive: they are evaluated only on member
            // paths of their own attribute that are in modifiedFields. A field reached through a
            // changed trigger below becomes active instead.
            var passiveFormulaFieldIds = new HashSet<int>(formulaFieldIdsToEvaluate);
            if ((modifiedFields != null) && (modifiedFields.Count() != 0))
            {
                // Every trigger field of every candidate formula is checked, except ids excluded
                // as triggers. When its attribute appears in modifiedFields, each formula it feeds
                // has its populated field scheduled as active.
                foreach (var field in fieldListForTypedFormula.SelectMany(f => (f.field_typed_formula).GetTypedOperands()
                                                                                                      .OfType<field_typed_operand>())
                                                              .Select(fto => fto.trigger_field)
                                                              .Distinct()
                                                              .Where(f => !excludedTriggerFieldIds.Contains(f.field_id)))
                {
                    if (modifiedFields.Select(ue => ue.Attribute).Contains(field.attribute_id.ToString()))
                    {
                        foreach (var typedFormulaField in field.field_typed_operands.Where(fto => (fto.formula is field_typed_formula)
                                                                                            && (((field_typed_formula)fto.formula).populated_fields.Count != 0))
                                                                                    .Select(fto => fto.formula as field_typed_formula)
                                                                                    .Select(ftf => ftf.populated_fields.FirstOrDefault()))
                        {
                            if (!formulaFieldIdsToEvaluate.Contains(typedFormulaField.field_id))
                            {
                                formulaFieldIdsToEvaluate.Add(typedFormulaField.field_id);
                            }
                            if (passiveFormulaFieldIds.Contains(typedFormulaField.field_id))
                            {
                                passiveFormulaFieldIds.Remove(typedFormulaField.field_id);
                            }
                        }
                    }
                }
                // Formulas without operands that use row rank have no trigger to follow, so they
                // are scheduled whenever any field changed.
                foreach (var field in fieldListForTypedFormula.Where(f => (f.field_typed_formula.operands.Count == 0) && (f.field_typed_formula.parsed_expression != null) && (f.field_typed_formula.parsed_expression.Contains("LF.f.ROW"))))
                {
                    //deals with special cases where row rank is used
                    formulaFieldIdsToEvaluate.Add(field.field_typed_formula.populated_fields.FirstOrDefault().field_id);
                }
            }

            var passiveFormulaMemberPaths = new HashSet<string>();
            foreach (var passiveFormulaField in fieldListForTypedFormula.Where(f => passiveFormulaFieldIds.Contains(f.field_id)))
            {
                var beginningOfThisField = modifiedFields.Where(ue => ue.Attribute == passiveFormulaField.attribute_id.ToString());
                passiveFormulaMemberPaths.UnionWith(beginningOfThisField.Select(ue => ue.MemberPath));

            }
            // The list is reused to collect the values this pass changes. The caller's list is
            // emptied as a result.
            if (modifiedFields != null) modifiedFields.Clear();

            // Scheduled fields are evaluated in ascending formula order. Lookup-populated fields
            // are skipped.
            foreach (var field in fieldListForTypedFormula.Where(f => formulaFieldIdsToEvaluate.Contains(f.field_id)
                                                                    && !lookupPopulatedFieldIds.Contains(f.field_id))
                                                          .OrderBy(f => f.field_typed_formula.order))
            {
                bool isPassiveCalculation = passiveFormulaFieldIds.Contains(field.field_id);

                var bpDSet = field.cf_bp_dataset;
                if (bpDSet?.member == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.BPDSMemberNoExist);
                }

                // The evaluation XML is built once per call: the first pass merges all submitted
                // data into the latest process data. Recursive passes pass a null data set and
                // receive the previous pass's XML as latest data.
                if (passiveCalculationProcessedXml == null)
                {
                    passiveCalculationProcessedXml = _GenerateAndUpdateFormulaXml(allFieldDataIncHidden, latestProcessDataXml);
                }

                if ((eval == null) && (passiveCalculationProcessedXml != null))
                {
                    eval = new FormulaEvaluatorVisitor(passiveCalculationProcessedXml);
                }

                var attrIdStr = field.attribute_id.ToString();

                // Targets are the submitted entries for this field's attribute, minus excluded
                // member paths. They are then split into paths already in the data set and paths
                // that must be added.
                var fieldsRequiringCalculation = submittedEntries.Where(ue => ue.Attribute == attrIdStr
                                                                            && !excludedFormulaMemberPaths.Contains(ue.MemberPath));

                var fieldsRequiringCalculationMemberPaths = fieldsRequiringCalculation.Select(ue => ue.MemberPath).ToHashSet();

                Dictionary<string, string> fieldRequiringCalculationFieldLabels = fieldsRequiringCalculation.ToDictionary(x => x.MemberPath, x => x.FieldLabel);

                var fieldLinesToUpdateDs = rfdDataet.AttributeDataSet.Where(ds => fieldsRequiringCalculationMemberPaths.Contains(ds.MemberPath)).ToList();
                var extendedDs = new List<SubmissionAttributeData>();

                foreach (var path in fieldsRequiringCalculationMemberPaths.Except(fieldLinesToUpdateDs.Select(ds => ds.MemberPath))
                                                                          .Where(path => !isPassiveCalculation || passiveFormulaMemberPaths.Contains(path))
                )
                {
                    // The repeat id is read from the text between the first underscore and the
                    // next dot: "123_2.456" gives 2, and a path without an underscore gives 0.
                    var repeatId = 0;
                    var underscoreIndex = path.IndexOf("_");
                    if (underscoreIndex != -1)
                    {
                        var dotIndex = path.IndexOf(".", underscoreIndex);
                        if (dotIndex != -1)
                            Int32.TryParse(path.Substring(underscoreIndex + 1, dotIndex - underscoreIndex - 1), out repeatId);
                    }
                    extendedDs.Add(new SubmissionAttributeData
                    {
                        AttributeId = bpDSet.attribute_id,
                        MemberId = bpDSet.member_id,
                        MemberPath = path,
                        Type = bpDSet.attribute_type,
                        RepeatId = repeatId,
                        FieldLabel = fieldRequiringCalculationFieldLabels[path],
                    });
                }

                // Added lines make a computed value get stored even when the field itself was not
                // changed.
                if (extendedDs.Count() != 0)
                {
                    var modifiedAttrDataSet = rfdDataet.AttributeDataSet.ToList();
                    modifiedAttrDataSet.AddRange(extendedDs);
                    rfdDataet.AttributeDataSet = modifiedAttrDataSet.ToArray();
                    fieldLinesToUpdateDs.AddRange(extendedDs);
                }

                if (fieldLinesToUpdateDs.Count() != 0)
                {

                    foreach (var ds in fieldLinesToUpdateDs.Where(ds => !isPassiveCalculation || passiveFormulaMemberPaths.Contains(ds.MemberPath))
                                                       .OrderBy(ds => ds.RepeatId))
                    {
                        string newValue = null;
                        try
                        {
                            EvaluationResult result = default(EvaluationResult);
                            try
                            {
                                result = eval.Evaluate(field, ds.RepeatId, fieldListOfForm);
                            }
                            catch (LFFormsException ex)
                            {
                                // Hidden fields that cannot be evaluated are logged and skipped;
                                // other failures are reported as a validation error naming the
                                // field and position.
                                if (ds.IgnoredInsertData)
                                {
                                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                                    continue;  // let it go and then use new value as empty string; we use it when users can't both see empty required and hidden fields
                                }
                                throw LFFormsExceptionFactory.Current.NewException(
                                    FormsErrorCode.FormulaEvalAggregateDenominatorNotMatch,
                                    #pragma warning disable FL0090 // Don't localize exception constructor messages
                                    "<br>" + string.Format(
                                        #pragma warning restore FL0090 // Don't localize exception constructor messages
                                        FormsResource.Properties.Resources.STR_FORMS_VALIDATION_ERROR, field.label, field.position
                                        , LFFormsExceptionFactory.Current.GetErrorMessageFromCode(ex.GetErrorCode()))
                                );
                            }


                            // A blank operand turned into zero gives an empty string rather than
                            // 0, except for number and currency fields.
                            if (result.ConvertedBlanktoZero && (result.DVal == 0 && field.type != "number" && field.type != "currency"))
                            {
                                result = new EvaluationResult
                                {
                                    Type = EvalType.STRING,
                                    SVal = ""
                                };
                            }


                            newValue = (field.type == "date")
                                            ? FunctionLibrary.Current.TryConvertResultAsDate(result, field.ShowTime, field.format)
                                            : (field.type == "time")
                                                ? FunctionLibrary.Current.TryConvertResultAsTime(result, field.format)
                                                : FunctionLibrary.Current.ConvertResultToString(result);

                            if (newValue != null)
                            {
                                // Results are cut to the field length, or to 4000 characters when
                                // it has none. Numbers and currency are converted to database
                                // format before the read-only values are updated.
                                newValue = newValue.Substring(0, Math.Min(field.length ?? 4000, newValue.Length));
                                if ((field.type == "number") || (field.type == "currency"))
                                {
                                    newValue = FormDataProcessor.ConvertFormNumberToDatabaseFormat(newValue, field);
                                }

                                if (ReadOnlyFields[ds.FieldLabel] != null || ReadOnlyFields.AllKeys.Contains(ds.FieldLabel))
                                {
                                    if (string.IsNullOrEmpty(ds.FieldLabel) == false)
                                        ReadOnlyFields[ds.FieldLabel] = newValue;
                                }

                                newValue = StringUtility.GetValidXmlString(newValue);
                            }

                            // A result for a field without a read-only value is kept only when the
                            // line is empty, the result is non-empty and the field preserves
                            // previous data. Such a result is never written to the XML.
                            if ((ReadOnlyFields[ds.FieldLabel] == null && !ReadOnlyFields.AllKeys.Contains(ds.FieldLabel)))
                            {
                                if ((ds.Value == null) && (!string.IsNullOrEmpty(newValue)) && (field.IsPreviousDataPreserved))
                                {
                                    ds.Value = newValue;
                                }
                                continue;
                            }
                            else
                            {
                                // Only real changes are queued for the next pass, which is what
                                // ends the recursion.
                                if (ds.Value != newValue)
                                {
                                    modifiedFields.Add(new UniqueEntry
                                    {
                                        RepeatId = ds.RepeatId.ToString(),
                                        MemberPath = ds.MemberPath,
                                        Attribute = ds.AttributeId.ToString(),
                                        FieldLabel = ds.FieldLabel,
                                    });
                                }
                            }
                            // Writing into the working XML lets formulas later in this pass, and
                            // in the recursive pass, read the new value.
                            ds.Value = newValue;
                            //do not need to write data back to passive formula field, because other active calculatin will pick the value in the new dictionary
                            passiveCalculationProcessedXml.SelectSingleNode(
                                    // latestProcessDataXml not enough, because the onus is on the plugin to modify Readonly/PreviousDataPreserved fields and everything in a read-only section to contain the values seen by the user
                                    "dataset//*[@m_path='" + ds.MemberPath + "']"
                                ).InnerText = newValue;
                        }
                        catch (Exception)
                        {
                            // A failure in a draft removes every line gathered for this field from
                            // the data set, so stored values stay as they were. Non-draft failures
                            // are rethrown.
                            if (IsDraft)
                            {
                                // Do nothing: data on the existing xml is unaltered
                                rfdDataet.AttributeDataSet = rfdDataet.AttributeDataSet.ToList()
                                                                              .Except(fieldLinesToUpdateDs)
                                                                              .ToArray();
                                continue;
                            }
                            throw;
                        }
                    }
                }
            }
            if (modifiedFields != null && modifiedFields.Count > 0)
            {
                // The next pass gets only this pass's changes. The already-grown scheduled set and
                // the updated XML are passed along.
                CalculateReadOnlyFormulas(form, null, rfdDataet, modifiedFields, submittedEntries, formulaFieldIdsToEvaluate, excludedTriggerFieldIds, excludedFormulaMemberPaths, passiveCalculationProcessedXml.ToXDocument(), lookupPopulatedFieldIds, fieldListOfForm, ReadOnlyFields, IsDraft, draftNoChangeAttributeIds);
            }
        }


        /// <summary>
        /// Returns the latest process data as an XmlDocument. When submitted data is given, each
        /// submitted member's existing element is removed first and the submitted XML is merged in,
        /// so submitted values replace stored ones.
        /// </summary>
        private XmlDocument _GenerateAndUpdateFormulaXml(SubmissionDataSet allSubmitData, XDocument latestProcessDataXml)
        {
            if (allSubmitData == null)
            {
                return latestProcessDataXml.ToXmlDocument();
            }

            SubmissionXMLGenerator submissionXMLGenerator = new SubmissionXMLGenerator(FormsAppContext.Current);
            var alldataXml = submissionXMLGenerator.GenerateXmlFromSubmissionData(allSubmitData);
            // With no latest data, the generated submission XML is used on its own.
            if (latestProcessDataXml == null)
            {
                latestProcessDataXml = alldataXml;
            }
            else
            {
                if ((latestProcessDataXml != null) && (alldataXml != null))
                {
                    foreach (SubmissionAttributeData submitData in allSubmitData.AttributeDataSet)
                    {
                        FormDataProcessor.TryRemoveExistingMemberXmlElement(latestProcessDataXml, submitData);
                    }

                    FormDataProcessor.MergeSubmissionXmlIntoLatest(latestProcessDataXml, alldataXml);
                }
            }

            var resultXmlDoc = latestProcessDataXml.ToXmlDocument();
            return resultXmlDoc;
        }


        public bool ValidateRetrievedData(RetrievedFormData ds)
        {
            return true;
        }
    }
}
