using Obnevio.RepositoryAccess;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Reads and writes the attributes of repository accounts (a named user's settings are kept on the account).
    /// </summary>
    public static class LFAccountService
    {
        /// <summary>The value of the account's attribute, read through the session.</summary>
        public static string GetAttribute(string userName, string attributeName, Session session)
        {
            return Account.GetAttribute(userName, attributeName, session);
        }

        /// <summary>Sets the account's attribute through the session.</summary>
        public static void SetAttribute(string userName, string attributeName, string value, Session session)
        {
            Account.SetAttribute(userName, attributeName, value, session);
        }
    }
}
