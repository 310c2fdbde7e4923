/*
 * Handles self-service sign-up, tenant invitations and password setup or reset for hosted forms
 * users. Registering or inviting stores a sign-up record holding a random invitation code. It then
 * emails a link carrying the hex-encoded email and a token derived from that code, salted with the
 * lowercased email. When the link is opened, ValidateUser decodes and checks it. CreatePassword
 * checks it again, creates the user if needed, adds them to the invited tenant and deletes the
 * invitation. Password reset skips the sign-up table and builds its token from the email and the
 * user's stored salt; checks that fail throw RegistrationException with a SignUpStatus.
 */
namespace E_Forms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Classes;
    using Infrastructure;
    using Infrastructure.Security;

    using QuaraZo.CommonUtils;
    using QuaraZo.EntityModels;

    using FormsResource;

    using WebCommonCtrls;
    using Models;

    /// <summary>
    /// Database work goes through AppContext and FormsAppContext.Current, and CurrentTenant scopes
    /// invitations and reminders. Both come from the SecurityContext base.
    /// </summary>
    public class FormsUserRegister : SecurityContext
    {
        /// <summary>
        /// Relative link template for activating an invitation: {0} is the hex-encoded email and
        /// {1} the hex-encoded token, both produced by Encode.
        /// </summary>
        private static string NewUserURL = "Account/CreatePassword?e={0}&t={1}";
        /// <summary>
        /// Same layout as NewUserURL, plus f=1 on the ResetPassword action.
        /// </summary>
        private static string ResetPwdURL = "Account/ResetPassword?e={0}&t={1}&f=1";
        /// <summary>
        /// register a new tenant
        /// </summary>
        /// <param name="account">registration informatioin</param>
        public void RegisterUser(RegistrationModel account)
        {
            // validation
            ValidateRegistration(account);

            // Zero means the step has not run yet, so the catch block only undoes steps that
            // actually produced an id.
            int tenantId = 0;
            int signupId = 0;
            try
            {
                // Create a tenant
                cf_tenants tenant = cf_tenants.CreateTenant(AppContext, account.TenantName
                    , account.TenantName, account.Email);
                // Recorded at once so a failure in any later step, including the email, still
                // deletes this tenant.
                tenantId = tenant.tenant_id;

                // Despite its name, this receives the encrypted out value that goes into the link.
                // The returned random password (initPwd) is what is stored as the invitation code.
                string randomPwd;
                // Create record in sign_up table for
                // 1. record invitation code Pwd.DK
                var initPwd = GenerateRandomPassword(account.Email, out randomPwd);
                // The person who registers a tenant is signed up with the "system administrator"
                // role, while InviteUser uses "creator".
                var adminRoleId = LfFormsRoles.Current.GetRoleIdByName("system administrator");
                // Stores the email, the random password as invitation code, the new tenant and the
                // role. CheckUser later matches a link token against this code.
                cf_users_sign_up sign = cf_users_sign_up.RegisterNewUser(FormsAppContext.Current, account.Email, initPwd, tenant.tenant_id, adminRoleId);
                signupId = sign.signup_id;
                // Save in transaction
                FormsAppContext.Current.Commit();

                // Send activation email
                var body = string.Format(FormsResource.Properties.Resources.STR_SIGNUP_ACTIVATE_EMAIL_BODY, GetActivationUrl(account.Email, randomPwd));
                // SendEmail turns any mail failure into a RegistrationException. That lands in the
                // catch below, so the already committed tenant and sign-up record are removed.
                this.SendEmail(account.Email, FormsResource.Properties.Resources.STR_SIGNUP_ACTIVATE_EMAIL_TITLE, body);
            }
            catch
            {
                // rollback
                if (signupId > 0)
                {
                    // The sign-up row is deleted and committed before the tenant is deleted.
                    cf_users_sign_up.DeleteInvitation(FormsAppContext.Current, signupId);
                    FormsAppContext.Current.Commit();
                }
                if (tenantId > 0)
                {
                    // No Commit follows this delete within this method.
                    cf_tenants.DeleteTenant(FormsAppContext.Current, tenantId);
                }
                // Rethrows the original exception after cleanup so callers still see the
                // validation or email error.
                throw;
            }
        }

        /// <summary>
        /// Checks run in order, and both duplicate cases throw DuplicatedInvitation with different
        /// messages. The mail goes out before the sign-up record is saved, so a failed send leaves
        /// no record behind.
        /// </summary>
        public void InviteUser(cf_v_signup_user_in_role user)
        {
            // 0. Assert that in cf_users of the current tenant, there is no active user with same Email
            bool exist = cf_users.ExistSingleUser(AppContext, r => string.Compare(r.username, user.Email, StringComparison.CurrentCultureIgnoreCase) == 0
               && r.cf_tenant_user_mapping.Any(t => t.tenant_id == CurrentTenant)
               && r.is_activated == (short)EntityStatus.Active);
            // Only an activated user with this email (compared ignoring case) who is mapped to the
            // current tenant blocks the invite. Users in other tenants or inactive users do not.
            if (exist)
            {
                // check whether in current tenant, active user with same email exists
                throw new RegistrationException(SignUpStatus.DuplicatedInvitation, FormsResource.Properties.Resources.ERR_USER_EXISTED);
            }

            // 1. if user isn't found, identify whether tenant invitation letter was sent before by checking cf_users_sign_up
            bool invited = cf_users_sign_up.ExistSingleUser(AppContext, r => string.Compare(r.fullname, user.Email, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                r.tenant_id == CurrentTenant);
            // Sign-up records keep the email in their fullname field. SendReminder also reads
            // record.fullname as the recipient.
            if (invited)
            {
                // duplicate invitation letter
                throw new RegistrationException(SignUpStatus.DuplicatedInvitation, FormsResource.Properties.Resources.ERR_USER_INVITED);
            }


            // generate random password and creat DK
            string randomPwd;
            // dk is the plain random password that becomes the invitation code, and randomPwd is
            // the encrypted value placed in the link.
            var dk = GenerateRandomPassword(user.Email, out randomPwd);
            // send invitation letter
            var body = string.Format(FormsResource.Properties.Resources.STR_INVITATION_LETTER_BODY, GetActivationUrl(user.Email, randomPwd));
            // Sent before the record is written: if delivery throws, RegisterNewUser never runs.
            this.SendEmail(user.Email, FormsResource.Properties.Resources.STR_INVITATION_LETTER_TITLE, body);
            // save sign up record
            var roleId = LfFormsRoles.Current.GetRoleIdByName("creator");
            // No Commit is called here in the shown code.
            cf_users_sign_up.RegisterNewUser(AppContext, user.Email, dk, this.CurrentTenant, roleId);
        }

        /// <summary>
        /// Three checks run in order and the first failure throws. First the sign-up configuration
        /// must permit this registration (NotPermitted). Next the tenant name must be unused, and
        /// the message names that tenant's creator (DuplicateTenant). Last, the email must not
        /// already have created a tenant (Duplicated).
        /// </summary>
        public void ValidateRegistration(RegistrationModel account)
        {
            // check $\hosted\admin mode is supported
            if (!SignUpConfig.GetConfig().ValidateRegistration(account))
            {
                // Rejects before any database lookup when the configured sign-up mode does not
                // allow this registration.
                throw new RegistrationException(SignUpStatus.NotPermitted, FormsResource.Properties.Resources.ERR_SIGNUP_NOT_PERMITTED);
            }

            // check if tenant name is duplicated
            var tenant = cf_tenants.GetTenant(AppContext, account.TenantName);
            if (null != tenant)
            {
                // created_by of the existing tenant is formatted into the message so the user can
                // see who already owns the name.
                throw new RegistrationException(SignUpStatus.DuplicateTenant, string.Format(FormsResource.Properties.Resources.ERR_SIGNUP_DUP_COMPANY, tenant.created_by));
            }

            // check duplicated registration
            if (cf_tenants.ExistTenantByCreator(AppContext, account.Email))
            {
                // One email can create only one tenant.
                throw new RegistrationException(SignUpStatus.Duplicated, FormsResource.Properties.Resources.ERR_SIGNUP_DUPLICATE);
            }
        }

        /// <summary>
        /// Ensure session is valid for new user to go to a tenant
        /// If error exist, RegistrationException will be thrown
        /// </summary>
        /// <param name="model"></param>
        public void ValidateUser(string e, string t, CreatePasswordModel model)
        {
            // Reset decides which link type is being checked, matching the f=1 flag that only
            // reset links carry.
            if (model.Reset)
            {
                // Decodes e and t, verifies the reset token and fills the model's name, SID, email
                // and token.
                this.ValidateResetPwdUser(e, t, model);
            }
            else
            {
                // Decodes e and t, matches the token to a sign-up record and rejects emails that
                // already belong to a hosted user.
                this.ValidateNewUser(e, t, model);
            }
        }

        /// <summary>
        /// create password for account
        /// </summary>
        /// <param name="account">password account</param>
        public void CreatePassword(CreatePasswordModel account)
        {
            // The same Reset flag used in ValidateUser picks the path, so the token is verified
            // again here rather than trusting the earlier check.
            if (account.Reset)
            {
                // Replaces an existing active user's password.
                this.CreatePwdForReset(account);
            }
            else
            {
                // Creates the user if needed and consumes the invitation.
                this.CreatePwdForNewUser(account);
            }
        }

        /// <summary>
        /// No sign-up record is stored for a reset. The emailed token is derived from the user's
        /// current salt, so it is checked against that salt when used.
        /// </summary>
        public void RequestResetPassword(RequestResetPasswordModel request)
        {
            // email account
            var user = cf_users.GetHostedUser(AppContext, request.Email);
            // An account with no tenant mapping is treated the same as a missing one.
            if (user == null || user.cf_tenant_user_mapping.Count == 0)
            {
                throw new RegistrationException(SignUpStatus.NoRegistration, FormsResource.Properties.Resources.ERR_SIGNUP_NOREGISTRATION);
            }

            // create request DK
            var dk = LFEncryptionProvider.PasswordBasedEncrypt(request.Email, user.salt);

            // send email
            var body = string.Format(FormsResource.Properties.Resources.STR_SIGNUP_REQ_RESET_PWD_BODY, GetResetPasswordUrl(request.Email, dk));
            // Sent to the requested email only after the user lookup succeeds.
            this.SendEmail(request.Email, FormsResource.Properties.Resources.STR_PWD_ASSISTANCE, body);
        }

        /// <summary>
        /// Builds host plus exactly one slash plus the formatted ResetPwdURL. The host comes from
        /// the current web request, so this needs an active HttpContext.
        /// </summary>
        private string GetResetPasswordUrl(string email, string token)
        {
            StringBuilder sb = new StringBuilder(64);
            var host = GetHostHelper.GetHost(System.Web.HttpContext.Current.Request);
            sb.Append(host);
            // Prevents both a missing separator and a double slash when the template is appended.
            if (!host.EndsWith("/"))
            {
                sb.Append("/");
            }

            sb.Append(string.Format(ResetPwdURL, this.Encode(email), this.Encode(token)));
            return sb.ToString();
        }

        /// <summary>
        /// The token was built from the email and the user's salt at request time. Because this
        /// method stores a new salt, a token issued earlier is bound to the old salt.
        /// </summary>
        private void CreatePwdForReset(CreatePasswordModel account)
        {
            // Verify input
            var user = cf_users.GetActiveUserByName(FormsAppContext.Current, account.Email);
            // Unlike ValidateResetPwdUser, this path does not require a tenant mapping.
            if (user == null)
            {
                throw new RegistrationException(SignUpStatus.NoRegistration, FormsResource.Properties.Resources.ERR_SIGNUP_NOREGISTRATION);
            }
            if (!LFEncryptionProvider.PasswordBasedVerify(account.Email, user.salt, account.Token))
            {
                throw new RegistrationException(SignUpStatus.InvalidToken, FormsResource.Properties.Resources.ERR_SIGNUP_INVALID_TOKEN);
            }

            // save Encrypted password
            string salt;
            // Generates a fresh salt with the new password hash, and both are saved together in
            // the next commit.
            user.password = LFEncryptionProvider.PasswordBasedEncrypt(account.Password, out salt);
            user.salt = salt;
            FormsAppContext.Current.Commit();
            // Passes the user's SID back through the model for the caller.
            account.SID = user.sid;
        }


        /// <summary>
        /// Verify input against DK in sign_up table, if and only if token is valid, then remove record
        /// </summary>
        /// <param name="account">request input</param>
        private void CreatePwdForNewUser(CreatePasswordModel account)
        {
            // Verify input
            var signup = this.CheckUser(account.Email, account.Token);

            // Matches username exactly, case included, and only among forms users (not domain
            // accounts). If one exists, it is added to the tenant without touching its password.
            cf_users user = cf_users.GetSingleUser(FormsAppContext.Current,
                u => string.Compare(u.username, account.Email, StringComparison.CurrentCulture) == 0 && u.is_domainaccount == (int)UserType.Forms);

            // Creating the user takes two commits. The first inserts the row so user_id is
            // assigned, and the second stores a SID built from that id.
            if (null == user)
            {
                // save Encrypted password
                string salt;
                var passwordEncrypted = LFEncryptionProvider.PasswordBasedEncrypt(account.Password, out salt);

                // create hosted user
                string disName = account.Name ?? signup.Name;
                user = new cf_users()
                {
                    sid = "fakesid",
                    username = account.Email,
                    email = account.Email,
                    displayname = disName,
                    is_domainaccount = (int)UserType.Forms,
                    password = passwordEncrypted,
                    is_lfadmin = (short)ISLFADMIN.No,
                    is_activated = (short)EntityStatus.Active,
                    salt = salt
                };

                // sid starts as "fakesid" and is replaced after this first commit.
                user.Add(FormsAppContext.Current);

                FormsAppContext.Current.Commit();

                // Update sid
                string guid = cf_options.GetFormsOptionsFromCache(FormsAppContext.Current, OptionKeys.Guid);
                // The SID combines the installation Guid read from the forms options with the new
                // user_id. It cannot be built before user_id exists.
                byte[] sid = SidUtils.InitializeObnevioSid(new Guid(guid), user.user_id);
                user.sid = SidUtils.ConvertSidToStringSid(sid);

                // Called after the real SID is set, just before the commit that saves it.
                user.CreateNewSnapshot();
                FormsAppContext.Current.Commit();
            }

            // invited user: add into group per email, tenant
            LfFormsTenant.Current.AddUserToTenant(this.AppContext, user, signup.TenantId, signup.RoleId);

            // The end: remove invitation; prevent changing pwd
            cf_users_sign_up.DeleteInvitation(AppContext, account.Email, signup.TenantId);

            // The success email is sent only after this commit. A mail failure still throws, but
            // the user and tenant membership stay saved.
            FormsAppContext.Current.Commit();

            var body = string.Format(FormsResource.Properties.Resources.STR_SIGNUP_SUCCEED_BODY, account.Email, GetHomeAddress());
            // non-transaction action
            this.SendEmail(account.Email, FormsResource.Properties.Resources.STR_SIGNUP_SUCCEED_TITLE, body);

            // Returns the tenant and SID through the model so the caller can continue as this
            // user.
            account.TenantId = signup.TenantId;
            account.SID = user.sid;
        }

        /// <summary>
        /// Decoded values are written to the model before the checks, so they are already on the
        /// model even if a check throws.
        /// </summary>
        private void ValidateResetPwdUser(string e, string t, CreatePasswordModel model)
        {
            string email = this.Decode(e);
            string token = this.Decode(t);

            // persist to model
            model.Email = email;
            model.Token = token;

            // Verify input
            var user = cf_users.GetActiveUserByName(FormsAppContext.Current, email);
            // Both a missing active user and one with no tenant mapping give NoRegistration.
            if (user == null || user.cf_tenant_user_mapping.Count == 0)
            {
                throw new RegistrationException(SignUpStatus.NoRegistration, FormsResource.Properties.Resources.ERR_SIGNUP_NOREGISTRATION);
            }
            // Verifies that the token equals the email encrypted with this user's current salt, as
            // built in RequestResetPassword.
            if (!LFEncryptionProvider.PasswordBasedVerify(email, user.salt, token))
            {
                throw new RegistrationException(SignUpStatus.InvalidToken, FormsResource.Properties.Resources.ERR_SIGNUP_INVALID_TOKEN);
            }

            model.Name = user.GetDisplayName();
            model.SID = user.sid;
            model.Email = email;
            model.Token = token;
        }

        /// <summary>
        /// Only reads the sign-up table: no record is changed, so the link stays valid until
        /// CreatePwdForNewUser consumes it.
        /// </summary>
        private void ValidateNewUser(string e, string t, CreatePasswordModel model)
        {
            string email = this.Decode(e);
            string token = this.Decode(t);

            // Verify input
            var signup = this.CheckUser(email, token);

            // Keeps a name already on the model and only falls back to signup.Name.
            if (string.IsNullOrEmpty(model.Name))
            {
                model.Name = signup.Name;
            }

            // persist to model
            model.Email = email;
            model.Token = token;

            // check whether user already existed
            if (cf_users.ExistHostedUser(AppContext, email))
            {
                throw new RegistrationException(SignUpStatus.Duplicated, FormsResource.Properties.Resources.ERR_SIGNUP_DUPLICATE);
            }
        }

        /// <summary>
        /// An email can have several sign-up records, for example one per tenant, or an extra one
        /// added by SendReminder. The first record whose invitation code verifies against the token
        /// wins, and if none match the result is InvalidToken.
        /// </summary>
        private RegistrationModel CheckUser(string email, string token)
        {
            var records = cf_users_sign_up.GetRegistrations(AppContext, email);
            foreach (var record in records)
            {
                // Verification salts with the lowercased email, so the email in the link matches
                // regardless of case.
                if (VerifyRandomPassword(email, record.invitation_code, token))
                {
                    // Only Email, RoleId and TenantId are set from the record.
                    return new RegistrationModel() { Email = email, RoleId = record.role_id, TenantId = record.tenant_id };
                }
            }
            throw new RegistrationException(SignUpStatus.InvalidToken, FormsResource.Properties.Resources.ERR_SIGNUP_INVALID_TOKEN);
        }

        /// <summary>
        /// Creates an additional sign-up record with a fresh invitation code and mails a new link.
        /// Earlier records are not removed, so CheckUser accepts the link from any of them.
        /// </summary>
        public string SendReminder(int signupId)
        {
            var record = cf_users_sign_up.GetRegistrationById(AppContext, signupId);
            // A missing record and a record from another tenant both give NoRegistration.
            if (record == null || record.tenant_id != this.CurrentTenant)
            {
                throw new RegistrationException(SignUpStatus.NoRegistration, FormsResource.Properties.Resources.ERR_SIGNUP_NOREGISTRATION);
            }

            string randomPwd;
            // As in RegisterUser, initPwd is the stored invitation code and randomPwd the
            // encrypted link token.
            var initPwd = GenerateRandomPassword(record.fullname, out randomPwd);
            cf_users_sign_up.RegisterNewUser(this.AppContext, record.fullname, initPwd, record.tenant_id, record.role_id);
            FormsAppContext.Current.Commit();

            // Send activation email
            var body = string.Format(FormsResource.Properties.Resources.STR_INVITATION_REMINDER_BODY, GetActivationUrl(record.fullname, randomPwd));
            this.SendEmail(record.fullname, FormsResource.Properties.Resources.STR_INVITATION_REMINDER_TITLE, body);

            // Returns a confirmation message naming the email the reminder went to.
            return string.Format(FormsResource.Properties.Resources.STR_REMINDER_SENT, record.fullname);
        }

        /// <summary>
        /// Same construction as GetResetPasswordUrl but with NewUserURL, so the link has no f=1
        /// flag.
        /// </summary>
        private string GetActivationUrl(string email, string token)
        {
            StringBuilder sb = new StringBuilder(64);
            var host = GetHostHelper.GetHost(System.Web.HttpContext.Current.Request);
            sb.Append(host);
            if (!host.EndsWith("/"))
            {
                sb.Append("/");
            }

            sb.Append(string.Format(NewUserURL, this.Encode(email), this.Encode(token)));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the request host, adding a trailing slash only when one is missing.
        /// </summary>
        private string GetHomeAddress()
        {
            var host = GetHostHelper.GetHost(System.Web.HttpContext.Current.Request);
            if (!host.EndsWith("/"))
            {
                return host + "/";
            }
            return host;
        }

        /// <summary>
        /// Hex-encodes the UTF-8 bytes as two lowercase digits per byte, so the value is URL-safe
        /// without escaping. For example "a@b" gives bytes 0x61 0x40 0x62 and "614062".
        /// </summary>
        private string Encode(string v)
        {
            StringBuilder sb = new StringBuilder(32);
            var bytes = System.Text.Encoding.UTF8.GetBytes(v);
            foreach (var c in bytes)
            {
                sb.Append(c.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses Encode. Null or empty gives an empty string, while an odd length or a non-hex
        /// pair throws InvalidToken. For example "614062" gives "a@b", and "61406" fails the
        /// even-length check.
        /// </summary>
        private string Decode(string hValue)
        {
            if (string.IsNullOrEmpty(hValue))
            {
                return string.Empty;
            }
            try
            {
                // An odd length skips decoding and falls through to the throw below.
                if (hValue.Length % 2 == 0)
                {
                    var l = new List<byte>();
                    for (int i = 0; i < hValue.Length; i = i + 2)
                    {
                        l.Add(byte.Parse(hValue.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    return System.Text.Encoding.UTF8.GetString(l.ToArray());
                }
            }
            catch
            {
            }
            // Reached on an odd length or when hex parsing or UTF-8 decoding threw, because the
            // catch above swallows those errors.
            throw new RegistrationException(SignUpStatus.InvalidToken, FormsResource.Properties.Resources.ERR_SIGNUP_INVALID_TOKEN);
        }

        /// <summary>
        /// Reads mail settings from the stored configuration and sends synchronously to a single
        /// recipient. Any failure, including a settings lookup error, becomes a
        /// RegistrationException with status Unknown and the original message.
        /// </summary>
        private void SendEmail(string recipient, string title, string body)
        {
            try
            {
                cf_settings settings = cf_settings.GetSettingsConfig(AppContext);
                EmailMessage em = EmailParam.GetEmailMessage(settings.setting);
                em.EmailRecipients = new string[] { recipient };
                em.EmailContent = body;
                em.EmailTitle = title;
                EmailDeliver ed = new EmailDeliver();
                ed.DeliverEmailSync(em);
            }
            catch (Exception ex)
            {
                throw new RegistrationException(SignUpStatus.Unknown, ex.Message);
            }
        }

        /// <summary>
        /// 1. Generate Random Password
        /// 2. Encrypt password with UserName as SALT, this is for identify user, and guarantee user password compare will have difference string
        /// </summary>
        /// <param name="email">new used login, salt for Encrypted</param>
        /// <param name="DK">output of Encrypted result</param>
        /// <returns></returns>
        private static string GenerateRandomPassword(string email, out string DK)
        {
            // email here is case insensitive
            var randomPwd = LFEncryptionProvider.CreateRandomPassword();
            // backward compatible
            var salt = PaddingSalt(System.Text.Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
            // The random password is returned and the encrypted result goes out through DK;
            // callers store the former and send the latter in links.
            DK = LFEncryptionProvider.PasswordBasedEncrypt(randomPwd, salt);
            return randomPwd;
        }

        private static bool VerifyRandomPassword(string email, string randomPassword, string DK)
        {
            // backward compatible
            var salt = PaddingSalt(System.Text.Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
            // Uses the same lowercased, padded salt as GenerateRandomPassword, so an email typed
            // with different casing still verifies.
            return LFEncryptionProvider.PasswordBasedVerify(randomPassword, salt, DK);
        }

        private static byte[] PaddingSalt(byte[] salt)
        {
            int size = 8;
            if (salt == null)
            {
                return new byte[size];
            }

            if (salt.Length < size)
            {
                byte[] newSalt = new byte[size];
                Array.Copy(salt, newSalt, salt.Length);
                return newSalt;
            }
            return salt;
        }
    }
}
