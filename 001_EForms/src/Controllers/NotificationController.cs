/*
 * Registers the logged-on user with a push notification service and returns the registration
 * response. Post always sends a fresh registration stamped with the caller's SID, the Forms
 * application and a group name. GetPushNotificationTokenGeneral keeps the response in the user's
 * forms session under "LFPushRegistration" and reuses it until it expires, unless forceNew asks
 * for a new registration. GetPushNotificationToken is the same call with no request body. Both
 * paths build the group name as "Application-Sid", so a user's registrations share one group.
 */
using DevTrends.MvcDonutCaching;
using E_Forms.Infrastructure.Security;
using E_Forms.WebApi.InternalObjects;
using E_Forms.WebApi.InternalObjects.Authentication;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Helpers;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Obnevio.PushNotificationService.SharedContracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls;
using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.Controllers
{
    [ApiAuthentication]
    public class NotificationController : MainController
    {
        #region POST APIs

        [ActionName("DefaultWebApiAction")]
        public PushServiceRegisterResponse Post([FromBody] PushServiceRegisterRequest registerRequest)
        {
            IPushNotificationServiceProxy proxy = new PushNotificationServiceProxy(_WebApiContext.OptionRepository.GetLogNotifErrors());

            // Whatever identity the body carries, the registration is stamped with the logged-on
            // user's SID and the Forms application.
            registerRequest.Sid = _WebApiContext.CurrentLogonUserStub.SID;
            registerRequest.Application = RegisteredApplication.Forms;
            // The enum formats by name, so the group becomes "Forms-" followed by the SID.
            registerRequest.GroupName = string.Format("{0}-{1}", registerRequest.Application, registerRequest.Sid);

            return proxy.Register(registerRequest);
        }

        #endregion POST APIs

        #region GET APIs

        // /api/V1/Notification/GetPushNotificationToken
        // Optional 'forceNew' bool parameter, default set to false; will re-register the user and devices for push updates
        [HttpGet]
        public PushServiceRegisterResponse GetPushNotificationToken(bool forceNew = false)
        {
            // With no request body, the general method builds the device details itself and caches
            // the response directly.
            return GetPushNotificationTokenGeneral(null, forceNew);
        }

        [HttpPost]
        public PushServiceRegisterResponse GetPushNotificationTokenGeneral(PushServiceRegisterRequest registerReq, bool forceNew = false)
        {
            var samlUser = _WebApiContext.UserRepository.GetUserBySID(_WebApiContext.CurrentLogonUserStub.SID);
            // The auth code identifies the user's forms-cookie session. It is later reused as the
            // device id, and also as the key for storing the registration.
            var authCode = FormsSessionManager.Sessions.GetAuthCode(_WebApiContext.AppContext, samlUser.user_id, (int)LfAuthSession.TargetFormsCookie);
            // The null-conditional leaves sessionVars null when no session matches the auth code,
            // which then forces a new registration below.
            var sessionVars = FormsSessionManager.Sessions[_WebApiContext.AppContext, authCode]?.Variables;

            // The cached value counts only when the key exists and holds a
            // PushServiceRegisterResponse; anything else becomes null.
            PushServiceRegisterResponse registerResponse = sessionVars != null && sessionVars.Keys.Contains("LFPushRegistration")
            ? sessionVars["LFPushRegistration"] as PushServiceRegisterResponse
            : null;

            // Send a new registration if:
            //    We were just passed true for forceNew (from UI to reregister)
            //    We're registering for the first time
            //    The registration has expired
            if (forceNew || registerResponse == null || registerResponse.ExpirationDate.CompareTo(DateTime.Now) < 0)
            {
                IPushNotificationServiceProxy pushService = new PushNotificationServiceProxy(_WebApiContext.OptionRepository.GetLogNotifErrors());

                PushServiceRegisterRequest registerRequest;
                if (registerReq == null)
                {
                    // The device name falls back to an empty string when the request has no
                    // User-Agent header.
                    registerRequest = new PushServiceRegisterRequest()
                    {
                        Sid = _WebApiContext.CurrentLogonUserStub.SID,
                        UserName = _WebApiContext.CurrentLogonUserStub.UserName,
                        ClientType = ClientType.QuaraZo,
                        DeviceId = authCode,
                        DeviceName = HttpContext.Current.Request.Headers["User-Agent"] ?? "",
                        Application = RegisteredApplication.Forms
                    };
                }
                else
                {
                    // A supplied request keeps its own device fields, but its identity and
                    // application are overwritten with the logged-on user's values.
                    registerReq.Sid = _WebApiContext.CurrentLogonUserStub.SID;
                    registerReq.UserName = _WebApiContext.CurrentLogonUserStub.UserName;
                    registerReq.Application = RegisteredApplication.Forms;

                    registerRequest = registerReq;
                }

                // Register User's Sid and this device
                if (forceNew)
                {
                    // Failures to unregister are ignored, so a forced refresh still goes on to
                    // register again.
                    CommonUtility.IgnoreExceptions(() =>
                   {
                       pushService.Unregister(registerRequest);
                   });
                }

                registerRequest.GroupName = string.Format("{0}-{1}", registerRequest.Application, registerRequest.Sid);
                registerResponse = pushService.Register(registerRequest);

                // Caching runs inside IgnoreExceptions, so failing to store the result does not
                // fail the request.
                CommonUtility.IgnoreExceptions(() =>
                {
                    if (registerReq == null)
                    {
                        sessionVars["LFPushRegistration"] = registerResponse;
                    }
                    else
                    {
                        // When a request body was supplied, the request itself, not the response,
                        // is serialized to JSON under key 1. It is saved through
                        // SetSessionVariables, and MaxJsonLength is raised so large requests still
                        // serialize.
                        ObjectRef objRef = new ObjectRef();
                        var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                        objRef.dic_long_s = new Dictionary<long, string>() { { 1, serializer.Serialize(registerRequest) } };
                        FormsSessionManager.Sessions.SetSessionVariables(_WebApiContext.AppContext, authCode, (int)LfAuthSession.TargetFormsCookie, 0, "LFPushRegistration", objRef);
                    }
                });
            }

            // This is reached only if Register returned null, and it surfaces as an
            // AuthenticationTypeIsNotAllowed error.
            if (registerResponse == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AuthenticationTypeIsNotAllowed);
            }

            return registerResponse;
        }

        #endregion GET APIs
    }
}
