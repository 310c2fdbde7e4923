// Stand-in for the forms topics of the maker's push notification service
// (Obnevio.PushNotificationService.SharedContracts.Forms), which cannot be had here: the names of the topics
// that the forms application pushes on, written from their callers in part 001.
namespace Obnevio.PushNotificationService.SharedContracts.Forms
{
    /// <summary>The topics the forms application pushes notifications on.</summary>
    public static class FormsTopic
    {
        /// <summary>Topics about tasks.</summary>
        public static class Task
        {
            /// <summary>A task's form was saved as a draft.</summary>
            public const string SaveDraft = "Forms.Task.SaveDraft";
        }
    }
}
