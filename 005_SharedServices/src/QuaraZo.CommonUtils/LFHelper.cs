using System.Globalization;
using Newtonsoft.Json;
using System.Collections.Generic;
using Obnevio.RepositoryAccess;
using QuaraZo.CommonUtils.Exceptions;
using WebCommonCtrls;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Helpers of the query services.
    /// </summary>
    public class LFHelper
    {
        public static LFHelper Current { get; } = new LFHelper();

        /// <summary>
        /// Replaces each item of <paramref name="items"/> equal to <paramref name="oldValue"/> (e.g. "self" in a list of
        /// user SIDs) by <paramref name="newValue"/>, in place.
        /// </summary>
        public static void ReplaceInArray(string[] items, string oldValue, string newValue)
        {
            StringUtility.ReplaceInArray(items, oldValue, newValue);
        }

        /// <summary>
        /// Signs in to the repository <paramref name="repository"/> on <paramref name="server"/> (over SSL when
        /// <paramref name="ssl"/>) as the given user: what a repository profile names. With <paramref name="validateLicense"/>
        /// the repository's licence for forms must be confirmed too, which no licence server here does: the session is
        /// closed and the sign-in refused.
        /// </summary>
        /// <exception cref="RepositoryAccessException">The repository refused the sign-in or could not be reached.</exception>
        public Session CreateSession(string server, string repository, string userName, string password, bool ssl, bool validateLicense = true)
        {
            Session session = Session.Create(new RepositoryRegistration(server, repository), userName, password, ssl);
            if (validateLicense)
            {
                session.Close();
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FailToValidateRepositoryConnection);
            }
            return session;
        }

        /// <summary>
        /// Signs in to the repository as the given user (a named user signing in to forms with the repository's
        /// account); the caller checks the licence the account holds.
        /// </summary>
        /// <exception cref="RepositoryAccessException">The repository refused the sign-in or could not be reached.</exception>
        public static Session CreateSession(string userName, string password, RepositoryRegistration repository)
        {
            return Session.Create(repository, userName, password);
        }

        /// <summary>The repository <paramref name="repositoryName"/> on the server <paramref name="serverName"/>, in the repository's COM library; nothing is asked of the server yet.</summary>
        public static LFSO83Lib.LFDatabase GetLfRepoByServerAndDbName(string serverName, string repositoryName)
        {
            return new LFSO83Lib.LFDatabase(new LFSO83Lib.LFServer(serverName), repositoryName);
        }

        /// <summary>
        /// The translated name of a field or template for the current UI culture, read from its serialized properties
        /// (a JSON object from culture name to name, e.g. {"en-US":"Invoice","fr":"Facture"}): the culture's own, else its
        /// language's; null when the properties hold neither.
        /// </summary>
        public string DeserializeLangFromString(string serializedProperties)
        {
            if (string.IsNullOrWhiteSpace(serializedProperties))
            {
                return null;
            }
            var names = JsonConvert.DeserializeObject<Dictionary<string, string>>(serializedProperties);
            string name;
            for (var culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                if (names != null && names.TryGetValue(culture.Name, out name))
                {
                    return name;
                }
            }
            return null;
        }
    }
}
