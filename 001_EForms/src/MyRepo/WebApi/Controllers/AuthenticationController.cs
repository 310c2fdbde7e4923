/*
 * Handles API log-in: the posted username and password are checked through ObnevioMembership, and
 * on success the service version is returned. When validation also yields a session id, it looks
 * up the user's time zone and sets the forms-auth cookie. It then saves the encrypted list of
 * group SIDs on the session record and marks the user's cached roles dirty. Each database change
 * is committed right after it is made. Failed validation throws an AuthenticationException that is
 * logged.
 */
using System;
using System.IdentityModel.Services;
using System.Web.Http;
using System.Web.Security;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using FormsResource;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;
using System.Net.Http;
using QuaraZo.SharedServices.CommonServices;
using E_Forms.Infrastructure.Security;
using E_Forms.Models;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class AuthenticationController : ApiController
    {
        /// <summary>
        /// The empty namespace and lowercase member names set the JSON shape the client must post:
        /// username and password.
        /// </summary>
        [DataContract(Name = "logInUser", Namespace = "")]

        public class LogInUser
        {
            [DataMember(Name = "username")]
            public string username { get; set; }

            [DataMember(Name = "password")]
            public string password { get; set; }

        }

        [DataContract(Name = "formVersion", Namespace = "")]

        public class FormsVersion
        {
            [DataMember(Name = "version")]
            public string version { get; set; }
        }

        public enum Mode
        {
            LogoutLF,
            LogoutOAuth,
            logoutXAuth
        };

        /// <summary>
        /// The context is built from the current application context when the controller instance
        /// is created.
        /// </summary>
        private IWebApiContext _WebApiContext = new WebApiContext(FormsAppContext.Current);

        [ActionName("LogIn")]
        [HttpPost]
        public FormsVersion LogIn([FromBody]LogInUser loginUser)
        {
            LogOnModel logOnModel = new LogOnModel
            {
                UserName = loginUser.username,
                Password = loginUser.password,
            };

            string sessionId;
            if (ObnevioMembership.ValidateUser(FormsAppContext.Current, logOnModel, out sessionId))
            {
                // Valid credentials with no session id still return the version, but no cookie is
                // set and nothing is stored.
                if (sessionId != null)
                {
                    // Update the user's time zone on the server
                    _WebApiContext.UserRepository.TryGetTimeZoneBySID(logOnModel.SID);
                    // The commit saves any change made by the time zone lookup before the cookie
                    // is issued.
                    FormsAppContext.Current.Commit();

                    // The cookie name packs SID|UserId@sessionId, TenantId and _UserName together.
                    // For example, SID "S-1", UserId 7, session "abc", tenant 3 and user "jdoe"
                    // give "S-1|7@abc3_jdoe".
                    FormsAuthentication.SetAuthCookie(logOnModel.SID + "|" + logOnModel.UserId + "@" + sessionId + logOnModel.TenantId + "_" + logOnModel.UserName, logOnModel.RememberMe);
                    if (FormsAppContext.Current.GroupSidList != null)
                    {
                        // The group SID list is serialized to JSON, encrypted, stored on the
                        // session found by its auth code, and then committed.
                        cf_sessions.SetGroupSidByAuthCode(FormsAppContext.Current, sessionId, LFEncryptionProvider.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(FormsAppContext.Current.GroupSidList)));
                        FormsAppContext.Current.Commit();
                    }

                    // Set user cached roles dirty on login.
                    LfFormsRoles.Current.SetDirty(logOnModel.SID + Convert.ToString(logOnModel.TenantId));
                }

                return new FormsVersion { version = LFAssembly.GetAssemblyFileVersion() };
            }

            // This line is reached only when the credentials fail validation.
            throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.AuthenticationException);
        }
    }
}
