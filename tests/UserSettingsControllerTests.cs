using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using E_Forms.Controllers;
using E_Forms.Models.ViewModels;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The user settings page's actions (behind the licence filter), run as MVC runs them once the filter lets them through.</summary>
    public class UserSettingsControllerTests
    {
        private static string Run(string method, Dictionary<string, object> parameters, ObnevioIdentity identity)
        {
            return ((ContentResult)WebRequest.RunAction(r => new UserSettingsController(), method, null, parameters, identity, true)).Content;
        }

        [Fact]
        public void AUserSavesTheSettingsAndSignatureAndReadsThemBack()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = new TestAppContext();
            var user = app.GetPersistenceContext().cf_users.Add(new cf_users { username = "set" + tag, sid = "S-1-13-" + tag, is_activated = 1, user_type = UserType.FormUser });
            app.Commit();
            var identity = new ObnevioIdentity(user.username, null, user.sid, 1, user.user_id);

            // none saved: the signature is the name typed in the first font
            Assert.Contains("\"auto_generated\":true", Run("GetUserSettings", new Dictionary<string, object>(), identity));

            var save = new Dictionary<string, object>
            {
                { "fullName", user.username }, { "friendlyName", " Set " + tag + " " }, { "timeZone", "UTC" }, { "emailAddr", "set" + tag + "@example.test" },
                { "signature", new ESignature { signature_type = SignatureType.TypedSignature, type_name = "S. " + tag, type_font = SignatureFont.Tangerine } }
            };
            Assert.Contains("timeZoneChanged", Run("SaveUserSettings", save, identity));
            string settings = Run("GetUserSettings", new Dictionary<string, object>(), identity);
            Assert.Contains("\"alias\":\"Set " + tag + "\"", settings);
            Assert.Contains("\"timezone\":\"UTC\"", settings);
            Assert.Contains("\"type_name\":\"S. " + tag + "\"", settings);
            Assert.Contains("\"auto_generated\":false", settings);

            // an input left empty is posted as none; the stored password is never sent back
            save["friendlyName"] = null;
            Assert.Contains("timeZoneChanged", Run("SaveUserSettings", save, identity));
            user.password = "stored-hash-" + tag;
            app.Commit();
            Assert.DoesNotContain("stored-hash-", Run("GetUserSettings", new Dictionary<string, object>(), identity));

            // a time zone that is none is refused
            save["timeZone"] = "Nowhere/Zone" + tag;
            var ex = Assert.Throws<LFFormsException>(() => Run("SaveUserSettings", save, identity));
            Assert.Equal(FormsErrorCode.INVALID_TIMEZONE_ID, ex.GetErrorCode());
        }
    }
}
