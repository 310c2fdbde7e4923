using System.Linq;
using FormsResource.Properties;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The built-in accounts that stand for no person (the anonymous submitter, everyone, the scheduler, the system and
    /// the workflow), under the reserved user ids they have in the user snapshots: the name stored in the database and
    /// the name shown for it in the user's language.
    /// </summary>
    public class BuiltInUsers
    {
        public const int ANONYMOUS = -1;
        public const int EVERYONE = -2;
        public const int SCHEDULED = -3;
        public const int SYSTEM = -4;
        public const int WORKFLOW = -5;

        private static readonly BuiltInUsers[] All =
        {
            new BuiltInUsers(ANONYMOUS, "Anonymous User"),
            new BuiltInUsers(EVERYONE, "Everyone"),
            new BuiltInUsers(SCHEDULED, "Scheduled"),
            new BuiltInUsers(SYSTEM, "System"),
            new BuiltInUsers(WORKFLOW, "Workflow")
        };

        private BuiltInUsers(int userId, string dbName)
        {
            this.UserId = userId;
            this.dbName = dbName;
        }

        public int UserId { get; private set; }

        /// <summary>The account's name as the database stores it (in titles, for instance).</summary>
        public string dbName { get; private set; }

        /// <summary>The built-in account with that user id, or null when it is a person's.</summary>
        public static BuiltInUsers GetBuiltInUser(int userId)
        {
            return All.FirstOrDefault(u => u.UserId == userId);
        }

        /// <summary>The name shown for the account, in the user's language.</summary>
        public string GetDisplayName()
        {
            switch (UserId)
            {
                case ANONYMOUS: return Resources.STR_ANONYMOUS;
                case EVERYONE: return Resources.STR_EVERYONE;
                case SCHEDULED: return Resources.STR_SCHEDULED;
                case SYSTEM: return Resources.STR_SYSTEM;
                default: return Resources.STR_LF_WORKFLOW_DISPLAY_NAME;
            }
        }

        public override string ToString()
        {
            return GetDisplayName();
        }
    }
}
