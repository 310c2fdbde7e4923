using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace FormsModel.DomainServices
{
    /// <summary>Whether the users of tasks can be told of changes to them.</summary>
    public class NotificationService
    {
        /// <summary>
        /// Whether the server's mail settings are set (they name a sender), so that the owners of tasks can be mailed
        /// when others change their tasks.
        /// </summary>
        public bool CheckNotificationService()
        {
            cf_settings settings = cf_settings.GetEmailConfig(FormsAppContext.Current);
            return settings != null && !string.IsNullOrEmpty(settings.setting)
                && !string.IsNullOrEmpty(EmailParam.Deserialize(settings.setting).EmailSender);
        }
    }
}
