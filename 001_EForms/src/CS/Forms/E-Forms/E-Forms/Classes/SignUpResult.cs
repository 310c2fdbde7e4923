/*
 * Carries the outcome of a sign-up attempt as a SignUpStatus plus optional format arguments. The
 * constructors are private, so results come only from the static Create methods. ToStatusString
 * maps the status to a resource message and fills in any arguments. The class is marked
 * Serializable so that instances can be serialized.
 */
using System;
namespace E_Forms.Classes
{
    [Serializable()]
    public class SignUpResult
    {
        /// <summary>
        /// This field can hold null. The Parameters property hides that from callers.
        /// </summary>
        private String[] paramters = null;

        public SignUpStatus Status { get; set; }
        public String[] Parameters
        {
            get
            {
                // When the field is null, each read returns a new empty array, so callers never
                // get null back.
                if (this.paramters == null) return new String[0];
                return this.paramters;
            }
            set { this.paramters = value; }
        }

        /// <summary>
        /// Only Success counts as OK. ReminderSent and every other status return false.
        /// </summary>
        public bool IsOK()
        {
            return this.Status == SignUpStatus.Success;
        }

        private SignUpResult(SignUpStatus status)
        {
            this.Status = status;
        }

        private SignUpResult(SignUpStatus status, String[] args)
            : this(status)
        {
            this.paramters = args;
        }

        /// <summary>
        /// Get status message signed-in user
        /// </summary>
        public String ToStatusString()
        {
            String message; 
            // Any status without its own case falls through to the unknown-error text.
            switch (this.Status)
            {
                case SignUpStatus.Duplicated:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_DUPLICATE;
                    break;
                case SignUpStatus.ExpiredToken:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_EXPIRED_TOKEN;
                    break;
                case SignUpStatus.InvalidToken:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_INVALID_TOKEN;
                    break;
                case SignUpStatus.NotPermitted:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_NOT_PERMITTED;
                    break;
                case SignUpStatus.NoRegistration:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_NOREGISTRATION;
                    break;
                case SignUpStatus.DuplicateTenant:
                    message = FormsResource.Properties.Resources.ERR_SIGNUP_DUP_COMPANY;
                    break;
                case SignUpStatus.ReminderSent:
                    message = FormsResource.Properties.Resources.STR_REMINDER_SENT;
                    break;
                case SignUpStatus.DuplicatedInvitation:
                    message = FormsResource.Properties.Resources.ERR_USER_INVITED;
                    break;
                default:
                    message = FormsResource.Properties.Resources.STR_UNKNOWN_ERROR;
                    break;
            }
            // When there are no parameters the resource text is returned unchanged, so braces in
            // it never reach String.Format.
            if (this.Parameters.Length == 0) return message;
            // The string array binds to String.Format's params object[], so each element is a
            // separate argument. CreateReminderSent(x), for example, supplies one value for a {0}
            // placeholder.
            return String.Format(message, this.Parameters);
        }

        public static SignUpResult CreateNotPermitted()
        {
            return new SignUpResult(SignUpStatus.NotPermitted);
        }

        public static SignUpResult CreateSuccess()
        {
            return new SignUpResult(SignUpStatus.Success);
        }

        public static SignUpResult CreateExpiredToken()
        {
            return new SignUpResult(SignUpStatus.ExpiredToken);
        }

        public static SignUpResult CreateInvalidToken()
        {
            return new SignUpResult(SignUpStatus.InvalidToken);
        }

        public static SignUpResult CreateDuplicated()
        {
            return new SignUpResult(SignUpStatus.Duplicated);
        }

        public static SignUpResult CreateNoRegistation()
        {
            return new SignUpResult(SignUpStatus.NoRegistration);
        }

        /// <summary>
        /// A null creator becomes an empty string, so the result still carries exactly one format
        /// argument.
        /// </summary>
        public static SignUpResult CreateDupTenant(String creator)
        {
            return new SignUpResult(SignUpStatus.DuplicateTenant, new String[] { creator ?? String.Empty });
        }

        /// <summary>
        /// A null email becomes an empty string here too, which keeps the single format argument in
        /// place.
        /// </summary>
        public static SignUpResult CreateReminderSent(String email)
        {
            return new SignUpResult(SignUpStatus.ReminderSent, new String[] { email ?? String.Empty });
        }

        public static SignUpResult CreateDuplicateInvitation()
        {
            return new SignUpResult(SignUpStatus.DuplicatedInvitation);
        }
    }
}
