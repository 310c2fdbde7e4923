using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;
using QuaraZo.Api.DataContract;
using System;
using System.Linq.Expressions;
using System.Web;
using Forms.Persistence.EntityFramework.Repositories;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.EntityModels.Repositories;

namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// View model for user setting page
    /// </summary>
    public class UserSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// These start empty rather than null, so the Contains("@") checks are safe even when no
        /// user is found.
        /// </summary>
        private string sid = string.Empty;
        private string userName = string.Empty;
        private UserType type;

        /// <summary>
        /// Initializes the <see cref="UserSettingsViewModel"/> class.
        /// </summary>
        public UserSettingsViewModel()
        {
            // The identity must be an ObnevioIdentity, because the direct cast throws otherwise.
            sid = ((ObnevioIdentity)HttpContext.Current.User.Identity).SID;
            var user = cf_users.GetSingleUserBySid(FormsAppContext.Current, sid);

            // Without a matching user, type keeps its default value and userName stays empty.
            if (user != null)
            {
                this.type = user.UserType;
                userName = user.username;
            }
        }

        /// <summary>
        /// Disables the editing of full name.
        /// </summary>
        public bool DisableFullName()
        {
            // Disable the editing of full name
            return true;
        }

        /// <summary>
        /// Disables the editing of friendly name.
        /// </summary>
        public bool DisableFriendlyName()
        {
            // External and other managed user types, and windows authentic user cannot change name
            return type == UserType.ExternalAccount ||
                   type == UserType.RepositoryUser ||
                   type == UserType.SsoUser ||
                   type == UserType.V2ExternalUsers ||
                   type == UserType.V2FormsUsers ||
                   type == UserType.ExternalBuiltIn ||
                   type == UserType.EnforcedDomainUsers ||
                   (type == UserType.DomainUsers && userName.Contains("@"));
        }

        /// <summary>
        /// Disables the editing of email.
        /// </summary>
        public bool DisableEmail()
        {
            // External and other managed user types, and windows authentic user cannot change email
            return type == UserType.ExternalAccount ||
                   type == UserType.RepositoryUser ||
                   type == UserType.SsoUser ||
                   type == UserType.V2ExternalUsers ||
                   type == UserType.V2FormsUsers ||
                   type == UserType.ExternalBuiltIn ||
                   type == UserType.EnforcedDomainUsers ||
                   (type == UserType.DomainUsers && userName.Contains("@"));
        }

        /// <summary>
        /// Enables the reset password.
        /// </summary>
        public bool EnableResetPassword()
        {
            // Display Reset password textbox
            return type == UserType.BuiltIn;
        }

        /// <summary>
        /// Displays the email as login name.
        /// </summary>
        public bool DisplayEmailAsLoginName()
        {
            // Display email as login name
            return type == UserType.HostedUser;
        }

        /// <summary>
        /// Gets the user settings.
        /// </summary>
        public string GetUserSettings()
        {
            UserSettings userSettings = new UserSettings();

            // fetch user time zone from the database to display
            FormsAppContext.Current.Commit();
            string timeZone = cf_user_profile.TryGetTimeZoneBySID(FormsAppContext.Current, this.sid);
            // When no time zone is stored, timezone keeps the UserSettings default.
            if (timeZone != null)
            {
                userSettings.timezone = timeZone;
            }
            cf_users user = FormsAppContext.Current.UserRepository.Find((HttpContext.Current.User.Identity as ObnevioIdentity).UserId);
            AvatarHelper avatarHelper = new AvatarHelper(new OptionRepository(FormsAppContext.Current).GetFormsOptions(OptionKeys.ForceAvatarSize));
            if (user != null)
            {
                userSettings.name = user.username;
                // A missing display name or email is sent as an empty string rather than null.
                userSettings.alias = user.GetRawDisplayName() ?? "";
                // The stored password is never returned, so this is always blank.
                userSettings.password = "";
                userSettings.email = user.email ?? "";
                userSettings.avatarOriginal = avatarHelper.GetAvatarPath(user, AvatarSizes.Original);
                userSettings.sid = user.sid;
                var signature = new ESignature(user.GetDefaultSignature());
                // auto_generated is true only when the user has no stored signature. The default
                // signature is still returned either way.
                if (!user.HasSignature())
                {
                    signature.auto_generated = true;
                }
                else
                {
                    signature.auto_generated = false;
                }
                userSettings.signature = signature;
            }

            return userSettings.GenerateJsonData();
        }

        private bool UpdateFriendlyNameInSession(String friendlyName)
        {
            // This is an ordinal comparison. The session is written only when the value differs,
            // and the return value tells the caller whether it did.
            if (!string.Equals(HttpContext.Current.Session["FriendlyName"] as string, friendlyName, StringComparison.Ordinal))
            {
                // An empty friendly name falls back to the identity's Name.
                if (!string.IsNullOrEmpty(friendlyName))
                {
                    HttpContext.Current.Session["FriendlyName"] = friendlyName;
                }
                else
                {
                    string username = (HttpContext.Current.User.Identity as ObnevioIdentity).Name;
                    HttpContext.Current.Session["FriendlyName"] = username;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save user settings
        /// </summary>
        /// <param name="fullName">cf_users.username</param>
        /// <param name="friendlyName">cf_users.display_name if {is_update_value} is true</param>
        /// <param name="timeZone">cf_user_profile</param>
        /// <param name="emailAddr">cf_users.email</param>
        /// <param name="needLogOff">the return value</param>
        public void SaveUserSettings(string fullName, string friendlyName, string timeZone, string emailAddr, ESignature signature, out bool needLogOff, out bool friendlyNameChanged)
        {
            var repo = FormsAppContext.Current.UserRepository;

            needLogOff = false;
            friendlyNameChanged = false;

            // The uniqueness checks all run before any write, so a duplicate name or email leaves
            // everything unchanged.
            if (type == UserType.HostedUser)
            {
                // Server logic to make sure no change email to other hosted user
                if (repo.ExistHostedUser(sid, emailAddr))
                {
                    throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.USERNAME_EXIST);
                }
            }
            else if (type == UserType.BuiltIn)
            {
                // Server logic to make sure no duplicated name for built-in user
                Expression<Func<cf_users, bool>> filter = u => String.Compare(u.username, fullName) == 0 && u.sid != sid && u.is_activated == 1;
                // The match excludes the current sid and counts only activated users, so users may
                // keep their own name.
                if (repo.ExistSingleUser(filter))
                {
                    throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.USERNAME_EXIST);
                }
            }

            // Do not allow to use domain user's name
            if (cf_users.ExistParticipantUser(FormsAppContext.Current, sid, fullName))
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.USERNAME_EXIST);
            }

            // Loaded by the identity's UserId, while the other lookups use sid.
            cf_users user = FormsAppContext.Current.UserRepository.Find((HttpContext.Current.User.Identity as ObnevioIdentity).UserId);
            if (user == null)
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.AUTH_FAILED_USER_NOT_FOUND);
            }
            // FindSystemTimeZoneById throws on a null, unknown or corrupt id, and all of these are
            // reported as INVALID_TIMEZONE_ID.
            try
            {
                // Check valid time zone ID
                TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            }
            catch (Exception)
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.INVALID_TIMEZONE_ID);
            }

            // Update time zone for current user
            cf_user_profile.AddTimeZoneBySID(FormsAppContext.Current, sid, timeZone);
            // A null signature clears the user's default signature.
            if (signature != null)
            {
                var formSig = QuaraZo.EntityModels.Factories.ElectronicSignatureFactory.Current.CreateSignature(signature.signature_type, signature.type_name, signature.type_font, signature.data_url);
                user.SetDefaultSignature(formSig);
            }
            else
            {
                user.SetDefaultSignature(null);
            }



            // Captured before the update so it can be compared afterwards and restored if the
            // session update fails.
            var oldEmail = user.email;
            // DisableFullName always returns true, so is_update_alias is always false.
            bool is_update_alias = !DisableFullName();
            bool is_update_display_name = !DisableFriendlyName();
            bool is_update_email = !DisableEmail();

            // One call applies all the fields. The display name and email are written only when
            // their flags allow editing.
            cf_users.UpdateUserBySid(FormsAppContext.Current, sid, fullName,
                                     is_update_alias, friendlyName, is_update_display_name, emailAddr, is_update_email);

            // The commit happens before the session is touched. A later session failure undoes
            // only the email, by hand.
            FormsAppContext.Current.Commit();

            if (!DisableFriendlyName())
            {
                // An empty friendly name falls back to fullName in the session.
                friendlyNameChanged = UpdateFriendlyNameInSession(string.IsNullOrEmpty(friendlyName) ? fullName : friendlyName);
            }
            // for UserType.DomainUsers  && Email login mode && Changing Email
            // - update email for the current session
            if (type == UserType.DomainUsers
                && !userName.Contains("@")
                && emailAddr != oldEmail)
            {
                var authCode = (HttpContext.Current.User.Identity as ObnevioIdentity).AuthenticationCode;
                try
                {
                    // The session is looked up by the identity's authentication code. A failure
                    // here restores oldEmail and commits, while the time zone, signature and name
                    // changes stay saved.
                    FormsSessionManager.Sessions[FormsAppContext.Current, authCode].SetUserAttribute("[FORMS]Email", emailAddr);
                }
                catch (Exception e)
                {
                    // revert the changes if modifying session fails

                    cf_users currentUser = FormsAppContext.Current.UserRepository.Find((HttpContext.Current.User.Identity as ObnevioIdentity).UserId);
                    currentUser.email = oldEmail;
                    FormsAppContext.Current.Commit();

                    throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewExceptionToLog(e, QuaraZo.CommonUtils.Exceptions.FormsErrorCode.CANNOT_UPDATE_USER_SETTING);
                }
            }
        }

        /// <summary>
        /// Resets the password.
        /// </summary>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public bool ResetPassword(string oldPassword, string newPassword)
        {
            //Only Built-in user can change his password
            if (!EnableResetPassword())
            {
                // Only BuiltIn users may reset their password, and everyone else gets
                // NotSupportedException.
                throw new NotSupportedException();
            }

            // in order to check it's valid
            if (newPassword == null)
            {
                // A null new password is hashed as an empty string.
                newPassword = "";
            }

            cf_users user = cf_users.GetSingleUserBySid(FormsAppContext.Current, sid, UserPreLoading.None);
            // Validate the oldpassword
            if (!LFEncryptionProvider.PasswordBasedVerify(oldPassword, user.salt, user.password))
            {
                // A wrong old password returns false and changes nothing.
                return false;
            }

            string newSalt;
            // Each reset generates a fresh salt, and the salt is stored together with the new
            // hash.
            string newPasswordEncrypt = LFEncryptionProvider.PasswordBasedEncrypt(newPassword, out newSalt);

            cf_users.ResetPassword(FormsAppContext.Current, sid, newPasswordEncrypt, newSalt);

            return true;
        }
    }

}
