/*
 * Handles the current user's settings and the single LDAP configuration, returning JSON strings
 * through JsonContent. The user-settings actions create a UserSettingsViewModel per request and
 * pass trimmed input to it. Signature actions build images through ElectronicSignatureFactory. The
 * time-zone warning flag is read and written by the identity's SID. LDAP actions require the
 * SystemAdmin role. When the audit logger is enabled, each LDAP change records an audit event. A
 * rejected change records a failure. A successful save records the configuration read back from
 * storage. A delete records a snapshot taken before anything else runs.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.Home;
using FormsResource.Properties;
using WebCommonCtrls;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using Forms.Persistence.EntityFramework.Repositories;

namespace E_Forms.Controllers
{
    public class UserSettingsController : _MasterController
    {
        #region User Settings

        public ViewResult UserSettings()
        {
            var model = new UserSettingsViewModel();
            return View(model);
        }

        public ViewResult LdapSettings()
        {
            var model = new LdapConfigViewModel();
            return View(model);
        }

        /// <summary>
        /// NoCache keeps browsers from reusing an older settings response after a save. The model
        /// already returns serialized text, so no serializer is used here.
        /// </summary>
        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult GetUserSettings()
        {
            UserSettingsViewModel model = new UserSettingsViewModel();
            return JsonContent(model.GetUserSettings());
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult SaveUserSettings(string fullName, string friendlyName, string timeZone, string emailAddr,
            ESignature signature)
        {
            // GetTrimedString turns null into an empty string, so the model never receives null
            // for these three fields; timeZone and signature pass through untouched.
            fullName = GetTrimedString(fullName);
            friendlyName = GetTrimedString(friendlyName);
            emailAddr = GetTrimedString(emailAddr);

            var model = new UserSettingsViewModel();
            bool timeZoneChanged, localeChanged;
            try
            {
                // The model reports through out flags whether the time zone or locale changed;
                // both are sent back so the page can react to them.
                model.SaveUserSettings(fullName, friendlyName, timeZone, emailAddr, signature, out timeZoneChanged, out localeChanged);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // MaxJsonLength is raised to int.MaxValue so a large response is not rejected by the
            // serializer's default length limit.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return JsonContent(ser.Serialize(new
            {
                message = Resources.STR_USER_SETTINGS_SAVE_SUCCEEDED,
                timeZoneChanged,
                localeChanged
            }));
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult ResetPassword(string oldPassword, string newPassword)
        {
            // Trimming happens only when both values are present; if either is null, both are
            // passed to the model exactly as received.
            if (oldPassword != null && newPassword != null) { oldPassword = oldPassword.Trim(); newPassword = newPassword.Trim(); }

            var model = new UserSettingsViewModel();

            var succeed = model.ResetPassword(oldPassword, newPassword);
            // A false result from the model becomes an IncorrectPassword error rather than a
            // failed JSON response.
            if (!succeed)
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.IncorrectPassword);

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return JsonContent(ser.Serialize(new { message = Resources.STR_USER_SETTINGS_SAVE_SUCCEEDED }));
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult EditSignature(ESignature sig)
        {
            // Uses the type, font and data URL chosen by the client and returns the full generated
            // signature, not a thumbnail.
            var nSig = ElectronicSignatureFactory.Current.CreateSignature(sig.signature_type, sig.type_name,
                sig.type_font, sig.data_url, null!).GenerateSignature();

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            return JsonContent(ser.Serialize(new { signature = nSig }));
        }

        /// <summary>
        /// Ignores sig.type_font and renders the same input in four fixed fonts. The thumbnails are
        /// returned in the order Allura, Scheherazade, Tangerine, CedarvilleCursive, so the client
        /// can match them by position.
        /// </summary>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult PreviewSignature(ESignature sig)
        {

            var factory = ElectronicSignatureFactory.Current;
            var esigAllura = factory.CreateSignature(sig.signature_type, sig.type_name, SignatureFont.Allura, sig.data_url, null!);
            var esigScheherazade = factory.CreateSignature(sig.signature_type, sig.type_name, SignatureFont.Scheherazade, sig.data_url, null!);
            var esigTangerine = factory.CreateSignature(sig.signature_type, sig.type_name, SignatureFont.Tangerine, sig.data_url, null!);
            var esigCedarvilleCursive = factory.CreateSignature(sig.signature_type, sig.type_name, SignatureFont.CedarvilleCursive, sig.data_url, null!);

            var sigAllura = esigAllura.GenerateThumbnail();
            var sigScheherazade = esigScheherazade.GenerateThumbnail();
            var sigTangerine = esigTangerine.GenerateThumbnail();
            var sigCedarvilleCursive = esigCedarvilleCursive.GenerateThumbnail();

            var previewSigs = new[] { sigAllura, sigScheherazade, sigTangerine, sigCedarvilleCursive };
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            return JsonContent(ser.Serialize(new { previewSigs = previewSigs }));
        }

        [HttpGet]
        public ContentResult GetIsTZWarning()
        {
            FormsAppContext context = FormsAppContext.Current;

            // The cast assumes the request identity is an ObnevioIdentity; any other identity type
            // makes the cast throw InvalidCastException.
            string sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return JsonContent(ser.Serialize(new { isTZWarning = cf_user_profile.GetIsTZWarning(context, sid) }));
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public void SetIsTZWarning(int showWarning)
        {
            FormsAppContext context = FormsAppContext.Current;

            string sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
            // showWarning is stored as given, with no range check here.
            cf_user_profile.SetIsTZWarning(context, sid, showWarning);
        }


        #endregion //User Settings End

        #region Ldap User Settings

        [HttpGet]
        [CacheControl(HttpCacheability.NoCache)]
        public ContentResult GetLdapConfigSettings()
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdmin))
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AdminRequiredUI);

            var model = new LdapConfigViewModel();
            // If no configuration exists, the null-conditional passes null to JsonContent instead
            // of throwing.
            return JsonContent(model.GetLdapConfigSettings()?.GenerateJsonData());
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult SetLdapConfigSettings(string server, string[] distNameList, int type, int authType,
            bool? isSSL, string account, string password, bool authChanged, bool retainADSids)
        {
            // The role check comes before any change, so a non-admin request never reaches the
            // model.
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdmin))
            {
                FormsErrorCode errorCode = FormsErrorCode.AdminRequiredUI;
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    // The failure audit describes what was submitted, not what is stored. The int
                    // codes are cast to the audit enums, and the distinguished names are joined
                    // with semicolons.
                    var oldValue = new AuditLdapServerProfileModel((ConnectionType)type, server,
                        (AuthenticationType)authType, account, string.Join(";", distNameList), retainADSids ? RetainActiveDirectorySIDs.Enabled : RetainActiveDirectorySIDs.Disabled);
                    FormsAuditEventFactory.LDAPServerProfileConfigure(HttpContext.Request.UserAgent, HttpContext.User.Identity, oldValue).RecordFailure(errorCode);
                }
                throw LFFormsExceptionFactory.Current.NewException(errorCode);
            }

            var model = new LdapConfigViewModel();
            // A missing isSSL is treated as false; server, account and password are trimmed, with
            // null becoming empty.
            model.SetLdapConfigSettings(GetTrimedString(server), distNameList, type, authType, isSSL.HasValue ? isSSL.Value : false, GetTrimedString(account), GetTrimedString(password), authChanged, retainADSids);

            ExecuteAuditingAfterSetLdapConfigSettings();

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return JsonContent(ser.Serialize(new { message = Resources.STR_USER_SETTINGS_SAVE_SUCCEEDED }));
        }

        /// <summary>
        /// Records the configuration as stored after the save, not as submitted. Server, SSL, auth
        /// type and account come from the first stored profile. Every profile contributes its
        /// dn_base; for example, profiles with "ou=a" and "ou=b" give "ou=a;ou=b". If no profile
        /// exists, an empty audit model is recorded.
        /// </summary>
        private void ExecuteAuditingAfterSetLdapConfigSettings()
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;

            var profileList = cf_ldap_server_profiles.GetAllLdapSettingsConfig(FormsAppContext.Current);
            cf_ldap_server_profiles? currentConfiguration = profileList.FirstOrDefault();
            AuditLdapServerProfileModel newValue = new AuditLdapServerProfileModel();

            if (currentConfiguration is not null)
            {
                bool retainADSids = false;
                // The repository is disposed right after reading the retain-SIDs option, which is
                // stored apart from the profiles.
                using (OptionRepository repo = new OptionRepository(FormsAppContext.Current))
                {
                     retainADSids = repo.GetRetainADSids();
                }

                newValue = new AuditLdapServerProfileModel()
                {
                    ConnectionType = !currentConfiguration.is_ssl ? ConnectionType.Tcp : ConnectionType.Ssl,
                    LdapServer = currentConfiguration.server_name,
                    AuthenticationType = (AuthenticationType)currentConfiguration.auth_type,
                    LdapAccount = currentConfiguration.username,
                    BaseDistinguishedName = string.Join(";", profileList.Select(profile => profile.dn_base).ToList()),
                    RetainActiveDirectorySIDs = retainADSids ? RetainActiveDirectorySIDs.Enabled : RetainActiveDirectorySIDs.Disabled
                };
            }

            FormsAuditEventFactory.LDAPServerProfileConfigure(HttpContext.Request.UserAgent, HttpContext.User.Identity, newValue).Record();
        }

        /// <summary>
        /// Null or empty input gives string.Empty, and whitespace-only input trims to empty; for
        /// example, "  x " gives "x".
        /// </summary>
        [NonAction]
        private string GetTrimedString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                return str.Trim();
            }
            return string.Empty;
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult DeleteLdapConfig()
        {
            // The snapshot is taken before the role check and the delete. Both the failure audit
            // and the success audit can then report the configuration as it was before the
            // request.
            var oldValue = ExecuteAuditingBeforeDeleteLdapConfig();

            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdmin))
            {
                FormsErrorCode errorCode = FormsErrorCode.AdminRequiredUI;
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    FormsAuditEventFactory.LDAPServerProfileDelete(HttpContext.Request.UserAgent, HttpContext.User.Identity, oldValue).RecordFailure(errorCode);
                }
                throw LFFormsExceptionFactory.Current.NewException(errorCode);
            }

            var model = new LdapConfigViewModel();
            model.DeleteLdapConfig();

            // The success audit is recorded only after DeleteLdapConfig returns, so a delete that
            // throws records nothing here.
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                FormsAuditEventFactory.LDAPServerProfileDelete(HttpContext.Request.UserAgent, HttpContext.User.Identity, oldValue).Record();

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return JsonContent(ser.Serialize(new { message = Resources.STR_LDAP_DELETED }));
        }

        /// <summary>
        /// Returns an empty audit model when auditing is off or no configuration exists. Otherwise
        /// it copies the current view-model settings, joining the distinguished names with
        /// semicolons.
        /// </summary>
        private AuditLdapServerProfileModel ExecuteAuditingBeforeDeleteLdapConfig()
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return new AuditLdapServerProfileModel();

            var model = new LdapConfigViewModel();
            var settings = model.GetLdapConfigSettings();
            if (settings is not null)
            {
                return new AuditLdapServerProfileModel()
                {
                    ConnectionType = !settings.isSSL ? ConnectionType.Tcp : ConnectionType.Ssl,
                    LdapServer = settings.ldapServer,
                    AuthenticationType = (AuthenticationType)settings.authType,
                    LdapAccount = settings.account,
                    BaseDistinguishedName = string.Join(";", settings.distinguishName),
                    RetainActiveDirectorySIDs = settings.retainADSids ? RetainActiveDirectorySIDs.Enabled : RetainActiveDirectorySIDs.Disabled
                };
            }
            else
            {
                return new AuditLdapServerProfileModel();
            }
        }



        #endregion // Ldap User Settings End

    }
}
