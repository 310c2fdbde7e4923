namespace E_Forms.Infrastructure.Security
{
    using E_Forms.Models;
    using QuaraZo.EntityModels;
    using System;

    public static partial class ObnevioMembership
    {
        /// <summary>
        /// Signs the account in as <see cref="ValidateUser(LogOnModel, out string)"/> does, on the request's application
        /// context <paramref name="appContext"/> (FormsAppContext.Current, which the session manager reads and writes and
        /// which then holds the user's group SIDs): the new session's authentication code comes back in <paramref name="sessionId"/>.
        /// </summary>
        public static bool ValidateUser(IEntityContext appContext, LogOnModel account, out String sessionId)
        {
            return ValidateUser(account, out sessionId);
        }
    }
}
