/*
 * Form models for account pages: changing a password, logging on, signing up, registering,
 * creating a password and asking for a reset. Their attributes take labels and error messages from
 * the Resources strings, and the values are checked when MVC binds a posted form to one of these
 * classes. Only attributes carry the rules; the classes have no methods.
 */
using FormsResource.Properties;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using CompareAttribute = System.Web.Mvc.CompareAttribute;

namespace E_Forms.Models
{
    public class ChangePasswordModel
    {
        [Required]
        [Display(ResourceType = typeof(Resources), Name = "STR_CURRENT_PWD")]
        [DataType(DataType.Password)]
        public string OldPassword { get; set; }

        [DataType(DataType.Password)]
        [Display(ResourceType = typeof(Resources), Name = "STR_TEMP_PWD")]
        [StringLength(100, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_LENGTH", MinimumLength = 6)]
        [Required]
        public string NewPassword { get; set; }

        [Display(ResourceType = typeof(Resources), Name = "STR_CONFIRM_PASSWORD")]
        [DataType(DataType.Password)]
        [Compare("NewPassword", ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_NOT_MATCH")]
        public string ConfirmPassword { get; set; }
    }

    public class LogOnModel
    {
        [Required(ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "STR_USERNAME_REQUIRED")]
        [Display(ResourceType = typeof(Resources), Name = "STR_USERNAME")]
        public string UserName { get; set; }

        /// <summary>
        /// Has no [Required], so an empty password passes model validation here.
        /// </summary>
        [Display(ResourceType = typeof(Resources), Name = "STR_LABEL_PASSWORD")]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        [Display(ResourceType = typeof(Resources), Name = "STR_LOGIN_REMEMBER_ME")]
        public bool RememberMe { get; set; }
        /// <summary>
        /// The following members carry no validation attributes and are filled or read by code, not
        /// by form rules.
        /// </summary>
        public string SID { get; set; }

        public IEnumerable<SelectListItem> TenantList { get; set; }
        public IEnumerable<SelectListItem> SessionList { get; set; }
        public string InactiveSessionDetails { get; set; }
        public string TenantName { get; set; }
        public string SessionKilled { get; set; }
        public bool ForceKillSession { get; set; }
        public int TenantId { get; set; }
        public int UserId { get; set; }
    }

    public class SignUpModel
    {
        [Display(ResourceType = typeof(Resources), Name = "STR_USERNAME")]
        [Required]
        public string UserName { get; set; }

        [Required]
        [Display(ResourceType = typeof(Resources), Name = "STR_EMAIL")]
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }

        [DataType(DataType.Password)]
        [StringLength(100, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_LENGTH", MinimumLength = 6)]
        [Display(ResourceType = typeof(Resources), Name = "STR_LABEL_PASSWORD")]
        [Required]
        public string Password { get; set; }

        [Compare("Password", ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_NOT_MATCH")]
        [Display(ResourceType = typeof(Resources), Name = "STR_CONFIRM_PASSWORD")]
        [DataType(DataType.Password)]
        public string ConfirmPassword { get; set; }
    }

    public class RegistrationModel
    {
        [DataType(DataType.EmailAddress)]
        [Display(ResourceType = typeof(Resources), Name = "STR_EMAIL")]
        [Required]
        public string Email { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// AcceptTerms is always true, so this check passes only when AgreeTerms is also true,
        /// meaning the box was ticked; otherwise ERR_MUST_AGREETO_TERMS is shown.
        /// </summary>
        [Compare("AcceptTerms", ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_MUST_AGREETO_TERMS")]
        public bool AgreeTerms { get; set; }
        /// <summary>
        /// Expression-bodied and read-only, so binding can't change it and it stays the fixed value
        /// that AgreeTerms is compared against.
        /// </summary>
        public bool AcceptTerms => true;

        public int TenantId { get; set; }

        [Display(ResourceType = typeof(Resources), Name = "STR_COMPANY_NAME")]
        [Required]
        public string TenantName { get; set; }

        public string TenantDescription { get; set; }

        public int RoleId { get; set; }
    }

    public class CreatePasswordModel
    {
        [Display(ResourceType = typeof(Resources), Name = "STR_NAME")]
        [Required]
        public string Name { get; set; }
        /// <summary>
        /// Token, Email and SID have no attributes, so validation doesn't check them.
        /// </summary>
        public string Token { get; set; }
        public string Email { get; set; }
        public string SID { get; set; }

        public bool Reset { get; set; }

        public int TenantId { get; set; }

        [Display(ResourceType = typeof(Resources), Name = "STR_LABEL_PASSWORD")]
        [Required]
        [StringLength(100, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_LENGTH", MinimumLength = 6)]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// A confirmation that differs from Password fails with ERR_PWD_NOT_MATCH.
        /// </summary>
        [Compare("Password", ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = "ERR_PWD_NOT_MATCH")]
        [DataType(DataType.Password)]
        [Display(ResourceType = typeof(Resources), Name = "STR_CONFIRM_PASSWORD")]
        public string ConfirmPassword { get; set; }
    }

    public class RequestResetPasswordModel
    {
        /// <summary>
        /// Only Email is required; Question and Answer may be left empty.
        /// </summary>
        [Required]
        [Display(ResourceType = typeof(Resources), Name = "STR_EMAIL")]
        public string Email { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}
