/*
 * Exposes user endpoints under webapi/v{version}/user: lookups of one or many users, a user's
 * drafts, the signed-in user's signature, and profile settings. The query endpoints pass their
 * string options straight to UserServices or DraftServices and return whatever those produce. The
 * signature endpoints read the signed-in user through HttpContext, while the settings endpoints
 * use the current logon user's SID from the Web API context. Settings updates change the loaded
 * settings object in place and then commit.
 */
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using EntityModels = QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.Controllers
{   
    using SharedServices = QuaraZo.SharedServices;

    public class UserController : MainController
    {
        /// <summary>
        /// Single-user lookup; it always passes "hide" in the constructor position where the list
        /// endpoint passes its totalCount argument.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user/{id}")]
        public object Get(
            string id,
            string mode = "all",
            string user_fields = "all",
            string draftMode = "none",
            string draft_fields = "all",
            string draft_sort = "date_des",
            string teamMode = "none",
            string team_fields = "all", 
            string workerResumeMode = "none",
            string workerResume_fields = "resumeId,workerInstanceId")
        {
            SharedServices.QueryServices.UserServices wservice = new SharedServices.QueryServices.UserServices(_WebApiContext, mode, user_fields, draftMode, draft_fields, teamMode, team_fields, workerResumeMode, workerResume_fields, "hide");
            // The route id goes through TryParseSid first, and only the string it returns reaches
            // Get.
            string s = wservice.TryParseSid(id);
            return wservice.Get(s, draft_sort);
        }


        /// <summary>
        /// Defaults: limit -1, offset 0, sort by display name ascending, and total count hidden
        /// unless totalCount is given.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user")]
        public object Get(
            string mode = "all",
            string user_fields = "all",
            string draftMode = "none",
            string draft_fields = "all",
            string draft_sort = "date_des",
            string teamMode = "none",
            string team_fields = "all", 
            string filter = "",
            string userTypeFilter = "",
            string idFilter = "",
            string workerResumeMode = "none",
            string workerResume_fields = "resumeId,workerInstanceId",
            string teamFilter = "",
            int limit = -1,
            int offset = 0,
            string sort = "displayname_asc",
            string totalCount = "hide"
            )
        {
            // A null or empty idFilter gives an empty list; "a,b" gives ["a","b"]. The parts are
            // not trimmed, so "a, b" yields " b".
            var idfilters = string.IsNullOrEmpty(idFilter) ? new List<string>() : idFilter.Split(',').ToList();
            return new SharedServices.QueryServices.UserServices(_WebApiContext, mode, user_fields, draftMode, draft_fields, teamMode, team_fields, workerResumeMode, workerResume_fields, totalCount).Get(filter, userTypeFilter, teamFilter, draft_sort, limit, offset, sort, idfilters, true);
        }

        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user/current/signature/thumbnail")]
        public SignatureDC GetSignatureThumbnail()
        {
            // Returns null both when the caller is not signed in and when the user has no
            // signature, so a client cannot tell the two apart.
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                // The cast throws InvalidCastException if the authenticated identity is not an
                // ObnevioIdentity.
                var userEntity = EntityModels.cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId);
                if (userEntity.HasSignature())
                {
                    return new SignatureDC()
                    {
                        Thumbnail = userEntity.GetDefaultSignatureThumbnail(),
                        IsAuthenticated = true
                    };
                }
                else
                {
                    // No signature uploaded
                    return null;
                }
            }
            else
            {
                // Not signed in
                return null;
            }
        }

        /// <summary>
        /// Unlike the thumbnail endpoint, this always returns an object; for anonymous callers it
        /// carries only IsAuthenticated = false.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user/current/signature")]
        public SignatureDC GetSignatureConfiguration()
        {
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                var userEntity = EntityModels.cf_users.GetSingleUserById(FormsAppContext.Current, ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId);
                // The default signature is read even when none was saved; NeverSaved reports that
                // case to the client.
                var signature = userEntity.GetDefaultSignature();
                var result = new SignatureDC()
                {
                    SignatureType = signature.signature_type,
                    DataUrl = signature.data_url,
                    NeverSaved = !userEntity.HasSignature(),
                    IsAuthenticated = true
                };
                // Type name and font are sent only for typed signatures; other types carry the
                // data URL alone.
                if (signature.signature_type == SignatureType.TypedSignature)
                {
                    result.TypeName = signature.type_name;
                    result.TypeFont = signature.type_font;
                }
                return result;
            }
            else
            {
                // Not signed in, don't send any info except that it is not authenticated
                return new SignatureDC()
                {
                    IsAuthenticated = false
                };
            }
        }

        /// <summary>
        /// Sets the UserProfile settings for the Console and Web Portal.
        /// </summary>
        /// <param name="settingDC">The user's profile settings.</param>
        /// <remarks>
        /// <example><code lang="json">
        /// {
        ///     "processMetricsInfo":"{}",
        ///     "inboxSettingsJson": "{}",
        ///     "approvalSettingsJson": "{}",
        ///     "manageInfo": "{}"
        /// }
        /// </code></example>
        /// </remarks>
        [System.Web.Http.HttpPost]
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("webapi/v{version}/user/settings/update")]
        public void UpdateUserSetting(UserSettingsDC settingDC)
        {
            // Loads the stored settings of the current logon user by SID, and the assignments
            // below change that object.
            var userSettings = _WebApiContext.UserRepository.GetUserProfileSettings(_WebApiContext.CurrentLogonUserStub.SID);
            // Each null field leaves its stored value unchanged, so a client can update one
            // setting at a time; an empty string still overwrites.
            if (settingDC.ProcessMetricsInfo != null)
                userSettings.process_metrics_info = settingDC.ProcessMetricsInfo;
            if (settingDC.InboxSettingsJson != null)
                userSettings.inbox_settings_json = settingDC.InboxSettingsJson;
            if (settingDC.ApprovalSettingsJson != null)
                userSettings.approval_settings_json = settingDC.ApprovalSettingsJson;
            // ManageInfo is stored in the manage_sortby column.
            if (settingDC.ManageInfo != null)
                userSettings.manage_sortby = settingDC.ManageInfo;
            if (settingDC.MobileInboxSettings != null)
                userSettings.mobile_inbox_settings = settingDC.MobileInboxSettings;
            // Persists the assignments above through the app context's Commit.
            _WebApiContext.AppContext.Commit(0);
        }

        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user/settings/get")]
        public UserSettingsDC GetUserSettings()
        {
            // Reads the same settings record the update endpoint writes and copies it into a
            // UserSettingsDC through ConvertToDataContract.
            var userSettings = _WebApiContext.UserRepository.GetUserProfileSettings(_WebApiContext.CurrentLogonUserStub.SID);
            var result = new UserSettingsDC();
            result.ConvertToDataContract(userSettings, null);
            return result;
        }

        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("webapi/v{version}/user/settings/SetSplitReportNotification")]
        public void SetSplitReportNotification(bool showSplitReportNotification)
        {
            // The flag is stored for the current logon user's SID, not for a user chosen by the
            // caller.
            _WebApiContext.UserRepository.SetSplitReportNotification(FormsAppContext.Current, _WebApiContext.CurrentLogonUserStub.SID, showSplitReportNotification);
        }

        /// <summary>
        /// Paging, sort options, the three name filters and filterOr go to DraftServices.Get; the
        /// mode and field options go to its constructor.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("webapi/v{version}/user/{id}/drafts")]
        public object GetDrafts(
            string id,
            int limit = -1,
            int offset = 0,
            string sortColumn = "date_des",
            bool sortDesending = true,
            string draftMode = "none",
            string draft_fields = "all",
            string filterByStepName = "",
            string filterByBPName = "",
            string filterByInstanceName = "",
            bool filterOr = true,
            string workerResumeMode = "none",
            string workerResume_fields = "resumeId,workerInstanceId",
            string team_fields = "")
        {
            return new SharedServices.QueryServices.DraftServices(_WebApiContext, draftMode, draft_fields, workerResumeMode, workerResume_fields, team_fields)
                .Get(limit, offset, sortColumn, sortDesending, filterByStepName, filterByBPName, filterByInstanceName, filterOr);
        }
    }
}
