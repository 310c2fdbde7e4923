using System;
using System.Security.Principal;
using QuaraZo.CommonUtils;
using System.Collections.Concurrent;
using QuaraZo.EntityModels;
using FormsResource;
using WebCommonCtrls;


namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// This class is to manage LF connections used by forms for every kinds of requests.
    /// A authenticationCode is generated when a connection is created and is stored in this class
    /// so that the connection can be retrieved later.
    /// </summary>
    public class LfConnectionManager
    {
        /// <summary>
        /// Key is authenticationCode; Value is the connection.
        /// </summary>
        private static ConcurrentDictionary<String, LFSO83Lib.LFConnection> connectionRepository { get; set; }

        /// <summary>
        /// non-thread safe structure. Use with caution!!
        /// This dictionary stores the mapping between LF repo name and the connection.
        /// This connection is used in static manner and currently it's only used by E-forms to retrieve font names.
        /// </summary>
        private static ConcurrentDictionary<String, LFSO83Lib.LFConnection> formsConnectionRepository { get; set; }

        /// <summary>
        /// Don't overwrite this dictionary in any public method. use atomic operation like TryRemove.
        /// </summary>
        public static ConcurrentDictionary<String, LFSO83Lib.LFConnection> ConnectionRepository
        {
            get
            {
                if (connectionRepository == null)
                {
                    connectionRepository = new ConcurrentDictionary<String, LFSO83Lib.LFConnection>();
                }
                return connectionRepository;
            }
        }
        
        /// <summary>
        /// Don't overwrite this dictionary in any public method. use atomic operation like TryRemove.
        /// </summary>
        public static ConcurrentDictionary<String, LFSO83Lib.LFConnection> FormsConnectionRepository
        {
            get
            {
                if (formsConnectionRepository == null)
                {
                    formsConnectionRepository = new ConcurrentDictionary<String, LFSO83Lib.LFConnection>();
                }
                return formsConnectionRepository;
            }
        }


        private LfConnectionManager()
        {
        }

        /// <summary>
        /// this function should only return IEnumerable~~~~~ instead of LFNamedUserCollection which is from different components on 3 distros
        /// </summary>
        public static System.Collections.IEnumerable GetLfOrDomainNamedUserList(LFSO83Lib.LFServer lfServer, FormsUserCategory userMode)
        {
            // Every failure, including a missing forms agent, is logged and then rethrown as the
            // generic not-connected error, so callers never see the original message.
            try
            {
                //if forms agent does not exist, throw an exception.
                if (cf_users.GetFormsAgent(FormsAppContext.Current) == null)
                {
                    throw new Exception(FormsResource.Properties.Resources.ERR_FORMSAGENT_NOT_SET);
                }

                var con = GetFormsSpecificConnection().Database;
                // Only DomainUser lists all named users. Every other category lists the Obnevio
                // named users.
                if (userMode == FormsUserCategory.DomainUser)
                {
                    return (System.Collections.IEnumerable)con.Server.GetAllNamedUsers();
                }
                else
                {
                    return (System.Collections.IEnumerable)con.Server.GetAllObnevioNamedUsers();
                }
            }
            catch (Exception ex)
            {
                E_Forms.WebCommonCtrlOverrides.FormsLogger.LogException(ex, System.Diagnostics.EventLogEntryType.Error);
                throw new Exception(FormsResource.Properties.Resources.ERR_FORMS_AGENT_NOT_CONNECTED);
            }
        }

        /// <param name="repoName">A LF repo "Server:\\Volume:Database". It's a constant. not required to sanitize the input.</param>
        public static LFSO83Lib.LFConnection GetFormsSpecificConnection(String repoName = null, bool reconnectIfTerminated = true)
        {
            // The default key is lower-cased, but an explicit repoName is used as given, so a
            // caller must pass it lower-cased to share the cached entry.
            string connectionKey = (repoName == null ? LfDataSource.LfRepo.Name.ToLower() : repoName);
            LFSO83Lib.LFConnection connection;
            if (FormsConnectionRepository.TryGetValue(connectionKey, out connection) && connection != null)
            {
                // With reconnectIfTerminated false, a terminated cached connection is returned as
                // is.
                if (!IsConnectionValid(connection) && reconnectIfTerminated)
                {
                    LFSO83Lib.LFConnection temp;
                    FormsConnectionRepository.TryRemove(connectionKey, out temp);

                    // The entry was just removed, so the recursive call normally falls into the
                    // create branch. Passing the key avoids reading LfDataSource again.
                    return GetFormsSpecificConnection(connectionKey, reconnectIfTerminated);
                }
                else
                {
                    return connection;
                }
            }
            else
            {
                // With reconnectIfTerminated false and nothing cached, this returns null rather
                // than connecting.
                if (reconnectIfTerminated)
                {
                    var formsAgent = cf_users.GetFormsAgent(FormsAppContext.Current);
                    if (formsAgent == null)
                    {
                        //the forms agent is not set in the forms UI. This might happen when some third party application is trying to access the forms api. Make sure that the entry in table "cf_miscellaneous" has a valid cf_users
                        throw new Exception(FormsResource.Properties.Resources.ERR_FORMSAGENT_NOT_SET);
                    }

                    
                    // The forms agent password is stored encrypted and is decrypted only for this
                    // login.
                    LFSO83Lib.LFConnection connRenewed = new LFSO83Lib.LFConnection { ApplicationName = "" + FormsResource.Properties.Resources.STR_APPLICATION_NAME + " " + QuaraZo.SharedServices.CommonServices.LFAssembly.GetAssemblyFileVersion() + "", UserName = formsAgent.username, Password = LFEncryptionProvider.Decrypt(formsAgent.password), Secure = LfDataSource.UseSSL };
                    try
                    {
                        // If Create throws, the dictionary is left untouched.
                        connRenewed.Create(LfDataSource.LfRepo);
                        // A connection added concurrently under the same key is replaced, so later
                        // callers all share this one.
                        FormsConnectionRepository.AddOrUpdate(connectionKey, connRenewed,
                            (repo, oldConn) =>
                            {
                                return connRenewed;
                            });
                        return connRenewed;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                else
                {
                    return null;
                }
            }

            
        }


        /// <summary>
        /// Create a connection based on the given login info.
        /// This function will persist/overwrite the login info in the cf_users table in the current repo.
        /// </summary>
        /// <returns>authenticationCode.</returns>
        /// <remarks>assume the client is sending an encrypted password.</remarks>
        public static String CreateNewConnection(LfFormsUser userInfo)
        {

            // Connecting first means bad credentials throw before anything is written to cf_users.
            LFSO83Lib.LFConnection conn = MakeConnection(userInfo);

            userInfo.CreateOrUpdateDataInDb();

            String authenticationCode;

            // Retries on a GUID collision so that an existing session's entry is never
            // overwritten.
            do
            {
                authenticationCode = Guid.NewGuid().ToString();
            }
            while (!ConnectionRepository.TryAdd(authenticationCode, conn));

            return authenticationCode;
        }

        /// <summary>
        /// Reestablish a connection from the login info stored in cf_users table
        /// </summary>
        /// <returns>FormsIdentity.SID</returns>
        public static String RecreateConnection(String authenticationCode, String userName)
        {
            var userInfo = new LfFormsUser(FormsAppContext.Current);
            
            userInfo.GetDataFromDbViaFullName(userName, true);

            // Reconnects with the login stored in cf_users, so the client keeps its existing
            // authentication code.
            var newConn = MakeConnection(userInfo);

            //don't restore the original FullUserName.
            userInfo.CreateOrUpdateDataInDb();
            // Adds the entry if the code was removed, otherwise replaces the old connection under
            // the same code.
            ConnectionRepository.AddOrUpdate(authenticationCode, newConn,
                (authCode, oldConn) =>
                {                    
                    return newConn;
                });
            
            // The SID comes from the fresh connection, which UpdateFormsUserInfo wrote into
            // userInfo.
            return userInfo.SID;
        }

        /// <summary>
        /// It may throw a "No database selected" exception, in that case throw this exception to the caller
        /// </summary>
        public static LFSO83Lib.LFServer GetValidLFServer()
        {
            LFSO83Lib.LFServer lfServer = null;
            LFSO83Lib.LFDatabase conn = LfDataSource.LfRepo;
            try
            {
                // Reading Server or calling GetAllFeatures throws when the server session is
                // unusable, and that exception reaches the caller unchanged.
                lfServer = conn.Server;
                //Test if the user is logged out on server console
                lfServer.GetAllFeatures();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                conn = null;
            }
            return lfServer;
        }

        /// <summary>
        /// it returns a lfconn object which might be terminted, you should check it before using in other places.
        /// </summary>
        private static LFSO83Lib.LFConnection MakeConnection(LfFormsUser userInfo)
        {
            LFSO83Lib.LFConnection lfConn = null;
            // Called only for its exceptions. The returned server is discarded.
            GetValidLFServer();
            //for normal usage
            if (!String.IsNullOrEmpty(userInfo.DomainName))
            {
                // A non-empty DomainName selects the Windows login. A null or empty one uses the
                // LF user name and password.
                lfConn = MakeConnectionForDomainUser(userInfo);
            }
            else
            {
                lfConn = MakeConnectionForLfUser(userInfo);
            }
            return lfConn;
        }

        /// <summary>
        /// userInfo.password should be encrypted!!!!
        /// </summary>
        private static LFSO83Lib.LFConnection MakeConnectionForDomainUser(LfFormsUser userInfo)
        {            
            IntPtr userToken = IntPtr.Zero;
            // The password passed here is the one held in userInfo. A failed logon throws before
            // any handle needs closing.
            if (!WindowsImpersonation.LogonUser(userInfo.UserName, userInfo.DomainName, userInfo.Password, ref userToken))
            {
                throw new Exception(FormsResource.Properties.Resources.STR_INVALID_LOGON_PASSWORD);
            }
            WindowsImpersonationContext impersonateCtx = null;
            try
            {

                // Credentials are left blank and Create runs while impersonating, so the login
                // comes from the Windows identity.
                LFSO83Lib.LFConnection lfConn = new LFSO83Lib.LFConnection { UserName = "", Password = "", Secure = LfDataSource.UseSSL };
                // Impersonation starts only after the connection object is built, so just Create,
                // the license check and the user update run as that user.
                impersonateCtx = WindowsIdentity.Impersonate(userToken);
                
                lfConn.Create(LfDataSource.LfRepo);

                //WEB-8880 check if it is a full user
                License.CheckFullNamedUser(lfConn);

                //WEB-8880 don't check again 
                UpdateFormsUserInfo(userInfo, lfConn, true);
                return lfConn;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Undo runs before the token handle is closed, and both run even when Create or
                // the license check throws.
                if (impersonateCtx != null)
                {
                    impersonateCtx.Undo();
                }
                if (userToken != IntPtr.Zero)
                {
                    WindowsImpersonation.CloseHandle(userToken);
                }
            }
        }

        private static LFSO83Lib.LFConnection MakeConnectionForLfUser(LfFormsUser userInfo)
        {
            try
            {
                LFSO83Lib.LFConnection lfConn = new LFSO83Lib.LFConnection { Secure = LfDataSource.UseSSL, UserName = userInfo.UserName, Password = userInfo.Password };
                lfConn.Create(LfDataSource.LfRepo);

                //WEB-8880 check if it is a full user
                License.CheckFullNamedUser(lfConn);

                UpdateFormsUserInfo(userInfo, lfConn);
                return lfConn;
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        /// <summary>
        /// terminate connection if not.
        /// </summary>
        private static void CheckFullLicense(LFSO83Lib.LFConnection conn)
        {
            // Terminates before throwing, so a rejected user is not left holding a live session.
            if ((int)conn.LicenseType != (int)LFSO83Lib.License_Type.LICENSE_TYPE_FULL_USER)
            {
                conn.Terminate();
                throw new Exception(FormsResource.Properties.Resources.ERR_NOT_FULL_NAMED_USER_C);
            }

        }

        /// <summary>
        /// update userInfo.SID and userinfo.FullUserName
        /// </summary>
        private static void UpdateFormsUserInfo(LfFormsUser userInfo, LFSO83Lib.LFConnection lfConn, bool checkLinkedDomainAccount = false)
        {
            // With checkLinkedDomainAccount set, FullUserName changes only for a domain-account
            // trustee and otherwise keeps its value. SID is always overwritten.
            if (!checkLinkedDomainAccount || lfConn.Trustee is LFSO83Lib.LFDomainAccount)
            {
                userInfo.FullUserName = lfConn.Trustee.Name;
            }
            userInfo.SID = lfConn.SID;
        }



        /// <summary>
        /// check if the user(domain user) input by user is valid. USE NAMEDUSER COLLECTION
        /// </summary>
        private static bool CheckNamedUserForDomailUser(LfFormsUser userInfo, LFSO83Lib.LFServer lfServer)
        {
            LFSO83Lib.LFNamedUserCollection domainUserCollection = (LFSO83Lib.LFNamedUserCollection)GetLfOrDomainNamedUserList(lfServer, FormsUserCategory.DomainUser);
            // The collection is 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= domainUserCollection.Count; i++)
            {
                //WEB-3785: in LF SDK 8.2, all domain users are listed, including those not full named users. We should check that.
                String candidateDomainUser = domainUserCollection[i].Name;
                // Names are matched ordinally, ignoring case. When nothing matches, the method
                // throws, so it never returns false.
                if (userInfo.FullUserName.Equals(candidateDomainUser, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            throw new Exception(FormsResource.Properties.Resources.STR_INVALID_NAMED_USER);
        }

        /// <summary>
        /// check if the user(lf user) input by user is valid. USE LFUSER COLLECTION
        /// </summary>
        private static bool CheckNamedUserForLfUser(LfFormsUser userInfo, LFSO83Lib.LFServer lfServer)
        {          
            LFSO83Lib.LFObnevioNamedUserCollection lfUserCollection = (LFSO83Lib.LFObnevioNamedUserCollection)GetLfOrDomainNamedUserList(lfServer, FormsUserCategory.LFUser);
            // The collection is 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= lfUserCollection.Count; i++)
            {
                var lfUserToTest = lfUserCollection[i];
                
                String candidateDomainUser = lfUserToTest.Name;
                // Names are matched ordinally, ignoring case. When nothing matches, the method
                // throws, so it never returns false.
                if (userInfo.FullUserName.Equals(candidateDomainUser, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            throw new Exception(FormsResource.Properties.Resources.STR_INVALID_NAMED_USER);
        }

        

        /// <summary>
        /// remove the connection from the dictionary and call terminate().
        /// This function should always be called wrapped with a try...catch block.
        /// </summary>
        public static void TerminateConnection(String authenticationCode)
        {
            try
            {
                // An unknown code does nothing.
                if (ConnectionRepository.ContainsKey(authenticationCode))
                {
                    LFSO83Lib.LFConnection currentConn = ConnectionRepository[authenticationCode];
                    if (currentConn != null && !currentConn.IsTerminated)
                    {
                        // A null or already terminated connection skips Terminate, but the entry
                        // is removed either way.
                        currentConn.Terminate();
                    }
                    LFSO83Lib.LFConnection temp;
                    ConnectionRepository.TryRemove(authenticationCode, out temp);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// It doesn't check if the cookie is missing
        /// </summary>
        public static bool IsConnectionValid(String authenticationCode)
        {
            // An unknown code makes the indexer throw KeyNotFoundException rather than return
            // false.
            return IsConnectionValid(ConnectionRepository[authenticationCode]);
        }

        public static bool IsConnectionValid(LFSO83Lib.LFConnection conn)
        {
            try
            {
                // Any exception reading IsTerminated, including one from a null conn, counts as
                // invalid.
                return !conn.IsTerminated;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// get user info in lf connection. If it can't get any info, return null.
        /// </summary>
        public static LfFormsUser GetCurrentUserInfo(String authCode)
        {
            LfFormsUser userInfo = new LfFormsUser(FormsAppContext.Current);
            try
            {
                // An unknown code throws here and yields null. FullUserName is always taken from
                // the trustee, because no domain-account check is requested.
                LFSO83Lib.LFConnection conn = ConnectionRepository[authCode];
                UpdateFormsUserInfo(userInfo, conn);

            }
            catch (Exception ex)
            {
                return null;
            }
            return userInfo;
        }

        /// <summary>
        /// "DomainUser" for listing domain users. only listing the domain user having full_named_user privilege;
        /// "LFUser" for listing obnevio usernames created by forms.
        /// </summary>
        public enum FormsUserCategory
        {
            DomainUser,
            LFUser
        }


    }
}
