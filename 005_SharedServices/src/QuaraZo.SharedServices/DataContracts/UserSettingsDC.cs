using System.Runtime.Serialization;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The signed-in user's profile settings of the console and the web portal (webapi/v1/user/settings): the process
    /// metrics, inbox, approval, manage page and mobile inbox settings, each as the page saved it (JSON).
    /// </summary>
    [DataContract(Name = "userSettings", Namespace = "")]
    public class UserSettingsDC : BaseModel
    {
        [DataMember(Name = "processMetricsInfo")]
        public string ProcessMetricsInfo { get; set; }

        [DataMember(Name = "inboxSettingsJson")]
        public string InboxSettingsJson { get; set; }

        [DataMember(Name = "approvalSettingsJson")]
        public string ApprovalSettingsJson { get; set; }

        [DataMember(Name = "manageInfo")]
        public string ManageInfo { get; set; }

        [DataMember(Name = "mobileInboxSettings")]
        public string MobileInboxSettings { get; set; }

        /// <summary>Fills the settings of <paramref name="userSettings"/> (none where the user has no profile) that <paramref name="fieldsSelector"/> selects (null: all).</summary>
        public void ConvertToDataContract(cf_user_profile userSettings, IFieldsSelector fieldsSelector)
        {
            if (userSettings == null)
            {
                return;
            }
            if (fieldsSelector == null || fieldsSelector.IsSelected(() => ProcessMetricsInfo))
            {
                ProcessMetricsInfo = userSettings.process_metrics_info;
            }
            if (fieldsSelector == null || fieldsSelector.IsSelected(() => InboxSettingsJson))
            {
                InboxSettingsJson = userSettings.inbox_settings_json;
            }
            if (fieldsSelector == null || fieldsSelector.IsSelected(() => ApprovalSettingsJson))
            {
                ApprovalSettingsJson = userSettings.approval_settings_json;
            }
            if (fieldsSelector == null || fieldsSelector.IsSelected(() => ManageInfo))
            {
                ManageInfo = userSettings.manage_sortby;
            }
            if (fieldsSelector == null || fieldsSelector.IsSelected(() => MobileInboxSettings))
            {
                MobileInboxSettings = userSettings.mobile_inbox_settings;
            }
        }
    }
}
