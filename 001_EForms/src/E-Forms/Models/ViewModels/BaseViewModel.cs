/*
 * Supplies view models with shared page context: the form, process and business process they
 * concern, the current user, that user's roles, license features and a few global options. FormId,
 * ProcessId and BusinessProcessId depend on one another. Setting FormId resolves the process,
 * business process and trigger-step data through memoized repository calls, while an unset FormId
 * or BusinessProcessId is filled in from the other IDs on first read. User details come from the
 * request identity, cast to ObnevioIdentity, and the friendly and full names are cached in session
 * state. Role checks log any exception and answer false, and license answers come from the global
 * feature set on _MasterController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using E_Forms.Classes;
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using static QuaraZo.CommonUtils.LicenseFeatures;
using QuaraZo.Configuration;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// With an empty namespace, serialized element names carry no namespace. Only members marked
    /// DataMember are serialized, which in this class is BusinessProcessId alone.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class BaseViewModel
    {
        /// <summary>
        /// Zero means no form is set yet, and it lets the FormId getter look up the latest form.
        /// </summary>
        private int _formId;
        private int _BusinessProcessId;
        private string _BusinessName;
        private IEntityContext _AppContext;
        private IAvatarHelper _avatarHelper;
        /// <summary>
        /// These nullable flags are null until the first read, then hold that instance's cached
        /// answer.
        /// </summary>
        private bool? _IsParticipant;
        private bool? _IsDataAdmin;

        private static object maxParticipantsLock = new object();
        /// <summary>
        /// This cache is static, so every instance and request shares it. It maps a SID to its
        /// encrypted form, and entries are added here but never removed.
        /// </summary>
        private static Dictionary<string, string> StoredEncryptedUsers = new Dictionary<string, string>();
        
        public bool Debug
        {
            // Always false, whatever the request or configuration.
            get { return false; }
        }

        public string HostDomain { get; set; }
        protected FormsEntities _DB { get; set; }

        protected IAvatarHelper _AvatarHelper
        {
            get
            {
                if (_avatarHelper == null)
                {
                    // The helper is built once per instance, on first access, from the avatar MIME
                    // type option.
                    var options = new OptionRepository(FormsAppContext.Current)
                        .GetFormsOptions(OptionKeys.AvatarMimeType);

                    _avatarHelper = new AvatarHelper(options);
                }

                return _avatarHelper;
            }
        }

        protected IBusinessProcessRepository _BusinessRepo
        {
            // These repository properties fetch from the current context on each access and do not
            // cache the result.
            get { return FormsAppContext.Current.BusinessProcessRepository; }
        }

        protected IUserRepository _UserRepo
        {
            get { return FormsAppContext.Current.UserRepository; }
        }

        protected IFormRepository _FormRepo
        {
            get { return FormsAppContext.Current.FormRepository; }
        }

        protected IThemeRepository _ThemeRepo
        {
            get { return FormsAppContext.Current.ThemeRepository; }
        }

        /// <summary>
        /// This static object lets callers serialize work on the participant count across all
        /// instances.
        /// </summary>
        protected static object MaxParticipantsLock
        {
            get { return maxParticipantsLock; }
        }

        /// <summary> No. of max participants of a given database. </summary>
        protected static int MaxParticipants
        {
            get { return _MasterController.GlobalLicenseFeatures.MaxParticipants; }
        }

        public IEntityContext AppContext
        {
            // This falls back to FormsAppContext.Current on first read unless a context was
            // assigned. In this class only IsEmailApprovalViaLinkEnabled reads it, and the other
            // members use FormsAppContext.Current directly.
            get { _AppContext = _AppContext ?? FormsAppContext.Current; return _AppContext; }
            set { _AppContext = value; }
        }

        public int FormId
        {
            get
            {
                // if formId is not given, we need to dynamically set formId to latest form of current business process
                if (_formId == 0 && BusinessProcessId != 0)
                {
                    var process = _BusinessRepo.Find(_BusinessProcessId);

                    var loopedProcesses = process?.cf_bp_processes.ToList() ?? new List<cf_bp_processes>();

                    // The newest form is picked by date_updated across every process of the
                    // business process. For example, forms updated on days 3 and 9 yield the day-9
                    // form. If no form exists, _formId stays 0 and the lookup runs again on the
                    // next read.
                    var latestForm = loopedProcesses.SelectMany(r => r.cf_forms)
                        .OrderByDescending(r => r.date_updated)
                        .FirstOrDefault();

                    if (latestForm != null)
                    {
                        _formId = latestForm.form_id;
                    }
                }
                return _formId;
            }
            set
            {
                // The field is assigned before validation, so it keeps the new value even when the
                // lookup below throws.
                _formId = value;

                // Set the info that is related to the given form
                var processDbEntry = _BusinessRepo.GetProcessByFormIdMemoize(_formId);

                var businessDbEntry = _BusinessRepo.FindByFormIdMemoize(_formId);

                // A form ID with no matching process or business process is rejected with
                // InvalidProcessOrFormId.
                if (processDbEntry == null || businessDbEntry == null)
                {
                    throw LFFormsExceptionFactory.Current
                        .NewException(FormsErrorCode.InvalidProcessOrFormId);
                }

                var form = _FormRepo.FindMemoize(_formId);

                // Set the associated step name if the form is a trigger form
                StepIdOfTriggerForm = 0;
                if (form.is_triggerform == (int)FormTypes.Trigger)
                {
                    var message = _BusinessRepo.GetFirstMessageStartEventByTriggerFormIdMemoize(processDbEntry.process_id, _formId);
                    if (message != null)
                    {
                        StepIdOfTriggerForm = message.step_id;
                        StepNameOfTriggerForm = message.name;
                    }
                    else
                    {
                        // A trigger form with no message start event is logged rather than thrown,
                        // so the setter still finishes and sets ProcessId and BusinessProcessId.
                        FormsLoggingService.Current.HandleError(
                            FormsAppContext.Current,
                            LFFormsExceptionFactory.Current
                                .NewExceptionToLog(processDbEntry.bp_id ?? 0, FormsErrorCode.MessageStartEventNotFoundForTriggerForm));
                    }
                }

                ProcessId = processDbEntry.process_id;

                BusinessProcessId = businessDbEntry.bp_id;
            }
        }

        /// <summary>
        /// This function will set the current process ID, business process ID, trigger stop ID, and trigger step name to the parameter values
        /// </summary>
        /// <param name="values"></param>
        public void SetFormId(Dictionary<string, object> values)
        {
            // Unlike the FormId setter, this method runs no lookup and no validation. Each key
            // must be present and hold a boxed value of exactly the cast type, otherwise indexing
            // or unboxing throws.
            _formId = (int)values["formId"];
            StepIdOfTriggerForm = (int)values["stepId"];
            StepNameOfTriggerForm = (string)values["stepName"];
            ProcessId = (int)values["processId"];
            BusinessProcessId = (int)values["bpId"];
        }

        [DataMember(Name = "bpid", EmitDefaultValue = false)]
        public int BusinessProcessId
        {
            get
            {
                // When the field is unset, the ID is derived from ProcessId and cached.
                // Serializing "bpid" can therefore trigger this repository query, and a zero
                // result is left out because EmitDefaultValue is false.
                if (_BusinessProcessId == 0 && ProcessId != 0)
                {
                    _BusinessProcessId = _BusinessRepo.GetProcessById(ProcessId).cf_business_processes.bp_id;
                }

                return _BusinessProcessId;
            }
            set { _BusinessProcessId = value; }
        }

        public string RootProcessIdsSerialiazed
        {
            get
            {
                // MaxJsonLength is raised to its maximum so that a long ID list is not rejected by
                // the serializer's default limit. For example, IDs 3 and 7 serialize to [3,7].
                var jss = new JavaScriptSerializer() {MaxJsonLength = Int32.MaxValue};
                return jss.Serialize(RootProcessIds);
            }
        }

        public int[] RootProcessIds
        {
            get
            {
                // The root processes are queried on every read; nothing is cached.
                return _BusinessRepo.GetRootProcessesByBusinessProcessId(BusinessProcessId).Select(
                    i => i.process_id).ToArray();
            }
        }

        public string BusinessName
        {
            get
            {
                // This reads the backing field rather than the property, so it never triggers the
                // lookup from ProcessId. With no ID set, it returns whatever name was last
                // assigned.
                if (_BusinessProcessId > 0)
                {
                    _BusinessName = _BusinessRepo.GetBusinessProcessByBpId(_BusinessProcessId).name;
                }

                return _BusinessName;
            }
            set { _BusinessName = value; }
        }

        public int ProcessId { get; set; }

        public int StepIdOfTriggerForm { get; set; }

        public string StepNameOfTriggerForm { get; set; }

        /// <summary>
        /// Parameters indicates the instance ID for handling multiple users in different tabs case.
        /// </summary>
        public int InstanceId { get; set; }

        public bool IsParticipant
        {
            get
            {
                if (_IsParticipant == null)
                {
                    // Computed once per instance from the current context, then served from the
                    // cached flag.
                    _IsParticipant = LfFormsRoles.Current.IsParticipant(FormsAppContext.Current);
                }

                return _IsParticipant.Value;
            }
        }

        public bool IsDataAdmin
        {
            get
            {
                if (_IsDataAdmin == null)
                {
                    _IsDataAdmin = HasDataAdminRights();
                }

                return _IsDataAdmin.Value;
            }
        }

        private bool HasDataAdminRights()
        {
            try
            {
                // The cast requires the request identity to be an ObnevioIdentity; any failure in
                // this block, including the cast, lands in the catch.
                var user = (ObnevioIdentity)System.Web.HttpContext.Current.User.Identity;

                // The favourite view list is loaded, and its result discarded, before the
                // authorization check runs.
                cf_user_profile.GetFavViewList(FormsAppContext.Current, user.SID);

                var authService = new AuthorizationServices(FormsAppContext.Current, user);
                return authService.GetMetricsAuthorizations().isAdmin;
            }
            catch (Exception ex)
            {
                // A failure is logged and treated as not admin, and IsDataAdmin caches that false
                // for this instance.
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                return false;
            }
        }

        public bool HasSelectedFeature(FeatureList selectedFeature)
        {
            return _MasterController.GlobalLicenseFeatures.HasFeature(selectedFeature);
        }

        public bool IsDemo()
        {
            return _MasterController.GlobalLicenseFeatures.IsDemo;
        }

        public int DemoSubmissionsAllowed()
        {
            return _MasterController.GlobalLicenseFeatures.DemoSubmissionsAllowed;
        }

        public bool HasSystemAdminRights()
        {
            try
            {
                // Unlike IsDataAdmin, this check and HasCreatorRight are not cached and query the
                // role service on every call.
                return LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.FormsAdmins);
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                return false;
            }
        }

        public bool HasCreatorRight()
        {
            try
            {
                return LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.ProcessCreator);
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                return false;
            }
        }

        public string FriendlyName()
        {
            string SidFromCurrentSession = ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;

            if (HttpContext.Current.Session["FriendlyName"] == null)
            {
                SetFriendlyName();
            }
            else
            {
                // do not use the stored friendly name if the user is different
                if (HttpContext.Current.Session["Sid"] != null && SidFromCurrentSession != HttpContext.Current.Session["Sid"].ToString())
                {
                    SetFriendlyName();
                }
            }

            return HttpContext.Current.Session["FriendlyName"].ToString();
        }

        public string FullName()
        {
            var user = (ObnevioIdentity) System.Web.HttpContext.Current.User.Identity;

            if (HttpContext.Current.Session["FullName"] == null)
            {
                // The full name is stored once per session and, unlike the friendly name, is not
                // checked against the current SID.
                HttpContext.Current.Session["FullName"] = user.Name;
            }

            return HttpContext.Current.Session["FullName"].ToString();
        }

        public string SID()
        {
            return ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;
        }

        public int UserID()
        {
            return ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
        }

        public string Email()
        {
            return cf_users.GetEmailByUID(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId);
        }

        /// <summary> Set the friendly name cookie </summary>
        private void SetFriendlyName()
        {
            var user = (ObnevioIdentity) HttpContext.Current.User.Identity;
            var sid = user.SID;
            var friendlyName = user.Name;

            try
            {
                // Read from database if exists
                cf_users u = null;
                // When the identity has no SID, the user is looked up as the active user with the
                // identity's name, and that user's SID is taken.
                if (!String.IsNullOrEmpty(sid))
                {
                    u = _UserRepo.GetSingleUserBySid(sid);
                }
                else
                {
                    u = _UserRepo.GetActiveUserByName(friendlyName);
                    sid = u.sid;
                }

                if (u != null)
                {
                    // The stored display name replaces the identity name only when a user record
                    // was found.
                    friendlyName = u.GetDisplayName();
                }
            }
            catch (Exception ex)
            {
                // Any lookup error is logged, and the identity's name, together with whatever SID
                // was resolved, is still written to session.
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
            }

            HttpContext.Current.Session["FriendlyName"] = friendlyName;
            HttpContext.Current.Session["Sid"] = sid;
        }

        public string AppVersion()
        {
            // Reports the file version of the assembly that contains MvcApplication.
            var AssemblyHelper = new WebCommonCtrls.AssemblyHelper(typeof(MvcApplication));
            return AssemblyHelper.FileVersion;
        }

        /// <summary>
        /// Builds a JSON fragment of the form "attributeId":{field json}. It returns an empty
        /// string when the attribute is null or has no fields, which lets recursive callers skip
        /// it.
        /// </summary>
        private string GenerateFieldData(cf_bp_processes process, cf_bp_dataset attr)
        {
            if (attr == null)
            {
                return "";
            }

            var f = attr.cf_fields.FirstOrDefault();
            if (f == null)
            {
                return "";
            }

            var field = new Field();
            field.GetDataFromDb(f);
            field.BelongToForms = new List<int>();

            // BelongToForms lists the form_id of every field bound to this attribute, one entry
            // per field.
            foreach (var item in attr.cf_fields)
            {
                field.BelongToForms.Add(item.form_id);
            }

            // Only string-typed members, judged by the member reached through the first field, get
            // the nested "contents" object. Every other type returns the plain fragment.
            if (attr.cf_fields.First().cf_bp_dataset.member.member_type_id != (int)DataMemberType.String)
            {
                return string.Format("\"{0}\":{1}", attr.attribute_id, field.GenerateJsonData());
            }

            var builder = new StringBuilder();

            builder.Append(string.Format("\"{0}\":{1}", attr.attribute_id, field.GenerateJsonData()));

            // Remove last }
            builder.Length--;
            builder.Append(",\"contents\":{");

            // This marks the length just after "contents":{, so a comma is written only once a
            // child has been added.
            var tmp = builder.Length;

            if (attr.member.entity_associated.members.Count > 0)
            {
                foreach (var item in attr.member.entity_associated.members)
                {
                    var path = attr.member_path + "." + item.id;

                    var child = process.cf_bp_dataset.FirstOrDefault(d => d.member_path == path);

                    // Each child dataset entry is found by extending the member path, for example
                    // "a.b" plus "." plus the item id. Children that produce empty text are
                    // skipped without a stray comma.
                    var childStr = GenerateFieldData(process, child);

                    if (builder.Length > tmp && childStr.Length > 0)
                    {
                        builder.Append(",");
                    }

                    builder.Append(childStr);
                }
            }

            // Closes both the contents object and the reopened field object. For example,
            // attribute 5 with children 8 and 9 gives "5":{...,"contents":{"8":{...},"9":{...}}}.
            builder.Append("}}");

            return builder.ToString();
        }

        public string GetEncriptedSid()
        {
            // The lock guards the shared static dictionary, so each SID is encrypted at most once
            // per process, even with concurrent requests.
            lock (StoredEncryptedUsers)
            {
                if (!StoredEncryptedUsers.ContainsKey(SID()))
                {
                    StoredEncryptedUsers[SID()] = SidUtils.GetEncriptedSid(SID());
                }

                return StoredEncryptedUsers[SID()];
            }
        }

        public string GetSerialNumber()
        {
            return _MasterController.GlobalLicenseFeatures.SerialNumber;
        }

        public bool IsProcessAdmin()
        {
            // The role check is scoped to BusinessProcessId, whose getter may first derive the ID
            // from ProcessId.
            return LfFormsRoles.Current.IsUserInRole(
                FormsAppContext.Current,
                FormsBusinessProcessRole.FormsBusinessProcessAdmin,
                BusinessProcessId);
        }

        public DateTimePrecision GetDateTimePrecision()
        {
            return FormsAppContext.Current.OptionRepository.GetDateTimePrecision();
        }

        public DateTimePrecision GetMonitorDateTimePrecision()
        {
            return FormsAppContext.Current.OptionRepository.GetMonitorDateTimePrecision();
        }

        public bool IsIllegalCharacterValidationEnabled()
        {
            return FormGenereatorHelper.IsIllegalCharacterValidationEnabled;
        }

        public bool IsEmailApprovalViaLinkEnabled()
        {
            var optionRepository = new OptionRepository(AppContext);
            // The result is true only when email approval is enabled and its setting is Link.
            return optionRepository.GetEmailApprovalEnabled()
                   && optionRepository.GetEmailApprovalSetting() == EmailApprovalSetting.Link;
        }
    }
}
