using FormsModel.SharedContracts;
using Newtonsoft.Json;
using QuaraZo.EntityModels;

namespace FormsModel.DomainServices
{
    /// <summary>Tells a task's owner, on the devices they registered, that a draft of the task's form was saved (a step that goes offline on its own).</summary>
    public class DraftNotificationService
    {
        /// <summary>
        /// Pushes on <paramref name="topic"/> to <paramref name="owner"/> the draft <paramref name="submissionId"/> of form
        /// <paramref name="formId"/> saved for the task <paramref name="resumeId"/>.
        /// </summary>
        public void SendTaskDraftNotification(int submissionId, string resumeId, int formId, string topic, cf_user_snapshot owner)
        {
            if (owner == null || string.IsNullOrEmpty(owner.sid))
            {
                return;
            }
            var message = JsonConvert.SerializeObject(new { submissionId, resumeId, formId });
            new PushNotificationServiceProxy(E_Forms.Infrastructure.FormsAppContext.Current.OptionRepository.GetLogNotifErrors()).Notify(owner.sid, topic, message);
        }
    }
}
