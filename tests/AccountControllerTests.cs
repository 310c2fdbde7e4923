/*
 * Drives the account controller's sign-in and sign-out actions through the same action call MVC
 * makes, each test on a forms user of its own. FormsUser adds a repository row if the table has
 * none, then adds an activated forms user with a random suffix, an encrypted password and its
 * salt, and commits. Run builds the controller with a UrlHelper over the app's registered routes
 * and hands it to WebRequest.RunAction with a session. LogIn wraps Run with a login model and a
 * null return URL. The tests then check the action's result and read the sessions table through a
 * new context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using E_Forms;
using E_Forms.Controllers;
using E_Forms.Models;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The MVC sign-in (account/login, posted) and sign-out (account/logoff), run as MVC runs their actions.</summary>
    public class AccountControllerTests
    {
        private static cf_users FormsUser(string password)
        {
            var app = new TestAppContext();
            var db = app.GetPersistenceContext();
            // The repository row is added only when the table is empty, so repeated tests add at
            // most one.
            if (!db.cf_lfdb.Any())
            {
                db.cf_lfdb.Add(new cf_lfdb { lf_datasource = 1, lf_server = "localhost", lf_repo = "Repository" });
            }
            // The "N" format gives 32 hex digits with no dashes; the first 8, such as "3f9a0c1b",
            // make the name "signin3f9a0c1b" and the sid "S-1-10-3f9a0c1b", so tests sharing one
            // database never collide.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8), salt;
            var user = new cf_users { username = "signin" + tag, sid = "S-1-10-" + tag, is_activated = 1, user_type = UserType.FormUser };
            // The salt comes back through the out parameter and is stored on the user beside the
            // encrypted password.
            user.password = LFEncryptionProvider.PasswordBasedEncrypt(password, out salt);
            user.salt = salt;
            db.cf_users.Add(user);
            // The user is committed before returning, so the sign-in action can find the user.
            app.Commit();
            return user;
        }

        /// <summary>Runs the controller's action <paramref name="method"/> for a request (with its session) signed in as <paramref name="identity"/>.</summary>
        private static object Run(string method, Type[] types, Dictionary<string, object> parameters, System.Security.Principal.IIdentity identity = null)
        {
            return WebRequest.RunAction(r =>
            {
                var routes = new RouteCollection();
                RouteConfig.RegisterRoutes(routes);
                // The UrlHelper is built inside the callback from the request context r it is
                // given, over the app's own routes.
                return new AccountController { Url = new UrlHelper(r, routes) };
            }, method, types, parameters, identity, true);
        }

        private static object LogIn(string userName, string password)
        {
            return Run("LogIn", new[] { typeof(LogOnModel), typeof(string) },
                new Dictionary<string, object> { { "model", new LogOnModel { UserName = userName, Password = password } }, { "returnUrl", null } });
        }

        [Fact]
        public void TheRightPasswordSignsInToTheInboxAndSignOutEndsTheSession()
        {
            var user = FormsUser("secret");

            var signedIn = Assert.IsType<RedirectToRouteResult>(LogIn(user.username, "secret"));
            Assert.Equal("Inbox", signedIn.RouteValues["action"]);
            // A new context sees what the action committed; Single fails if the sign-in made no
            // session or more than one.
            var session = new TestAppContext().GetPersistenceContext().cf_sessions.Single(s => s.user_id == user.user_id);

            // The sign-out request is signed in with the session's auth code, which ties it to the
            // session just made.
            var identity = new ObnevioIdentity(user.username, session.auth_code.ToString(), user.sid, 0, user.user_id);
            Assert.IsType<RedirectToRouteResult>(Run("LogOff", Type.EmptyTypes, new Dictionary<string, object>(), identity));
            Assert.False(new TestAppContext().GetPersistenceContext().cf_sessions.Any(s => s.user_id == user.user_id));
        }

        [Fact]
        public void AWrongPasswordShowsTheSignInPageAgainWithTheErrorAndNoSession()
        {
            var user = FormsUser("secret");

            var page = Assert.IsType<ViewResult>(LogIn(user.username, "wrong"));

            // A failed sign-in keeps the typed user name in the model and puts the generic error
            // under the model-level key "".
            Assert.Equal(user.username, ((LogOnModel)page.Model).UserName);
            Assert.Contains(page.ViewData.ModelState[""].Errors, e => e.ErrorMessage == FormsResource.Properties.Resources.ERR_LOGIN_GENERIC);
            Assert.False(new TestAppContext().GetPersistenceContext().cf_sessions.Any(s => s.user_id == user.user_id));
        }
    }
}
