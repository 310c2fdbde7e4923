/*
 * Holds registration input, with validation attributes that make user name, email and password
 * required and take every label and error message from the shared resource strings.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Web;
using System.Web.Security;
using System.ComponentModel.DataAnnotations;

namespace E_Forms.Models
{
    public class RegisterModel
    {
        [Required]
        [Display(ResourceType = typeof(FormsResource.Properties.Resources), Name = "STR_USERNAME")]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.EmailAddress)]
        [Display(ResourceType = typeof(FormsResource.Properties.Resources), Name = "STR_EMAIL")]
        public string Email { get; set; }

        /// <summary>
        /// Passwords must be from 6 to 100 characters long.
        /// </summary>
        [Required]
        [StringLength(100, ErrorMessageResourceType = typeof(FormsResource.Properties.Resources), ErrorMessageResourceName = "ERR_PWD_LENGTH", MinimumLength = 6)]
        [DataType(DataType.Password)]
        [Display(ResourceType = typeof(FormsResource.Properties.Resources), Name = "STR_PASSWORD")]
        public string Password { get; set; }

        /// <summary>
        /// This field is not marked required itself, but the MVC Compare check fails unless it
        /// equals Password.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(ResourceType = typeof(FormsResource.Properties.Resources), Name = "STR_CONFIRM_NEW_PWD")]
        [System.Web.Mvc.Compare("Password", ErrorMessageResourceType = typeof(FormsResource.Properties.Resources), ErrorMessageResourceName = "ERR_PWD_NOT_MATCH")]
        public string ConfirmPassword { get; set; }
    }
   
}
