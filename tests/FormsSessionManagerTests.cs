/*
 * Signs a forms user in through FormsSessionManager. A wrong password throws, and five sign-ins
 * with the right one leave only the newest four sessions, of which ending one leaves three.
 */
using System;
using System.Linq;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    public class FormsSessionManagerTests
    {
        [Fact]
        public void AFormsUserSignsInWithItsPasswordAndKeepsAtMostFourSessionsTheOldestEnding()
        {
            var app = new TestAppContext();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string salt;
            var user = new cf_users { username = "forms" + tag, sid = "S-1-7-" + tag, is_activated = 1, user_type = UserType.FormUser };
            // The user row holds the password encrypted with a generated salt, and that salt,
            // while CreateConnection is given the plain text.
            user.password = LFEncryptionProvider.PasswordBasedEncrypt("secret", out salt);
            user.salt = salt;
            app.GetPersistenceContext().cf_users.Add(user);
            app.Commit();
            // Each call reads through a new context, so the result shows committed rows and not
            // rows cached in this test's context.
            Func<string[]> sessionsLeft = () => new TestAppContext().GetPersistenceContext().cf_sessions.Where(s => s.user_id == user.user_id).ToList().Select(s => s.auth_code.ToString()).ToArray();

            Assert.Throws<AuthenticationException>(() => FormsSessionManager.Sessions.CreateConnection(user.username, "wrong", ""));
            var codes = Enumerable.Range(0, 5).Select(i => FormsSessionManager.Sessions.CreateConnection(user.username, "secret", "").AuthenticationCode).ToList();

            // With five sign-ins and four kept, the first code is the one gone. Sorting both sides
            // makes the comparison independent of row order.
            Assert.Equal(codes.Skip(1).OrderBy(c => c), sessionsLeft().OrderBy(c => c));
            FormsSessionManager.Sessions.TerminateConnection(codes[4]);
            Assert.Equal(3, sessionsLeft().Length);
        }
    }
}
