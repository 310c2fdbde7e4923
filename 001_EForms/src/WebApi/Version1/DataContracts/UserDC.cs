/*
 * User data contract that fills itself from a user snapshot record. GetDataFromDb returns at once
 * on a null record. If the parameter options carry an ElementSelected list, it passes that list to
 * GetAllDataFromDb; otherwise every field is copied. With a selection, each field is copied only
 * when PropertyHelper.IsSelected reports it selected, and is otherwise set to 0 or an empty
 * string. Drafts is not filled by either method.
 */
using System.Web;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace E_Forms.WebApi.Version1.DataContract
{
    [DataContract(Name = "user", Namespace = "")]
    public class UserDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int ID { get; set; }
        [DataMember(Name = "fullName")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string FullName { get; set; }
        [DataMember(Name = "displayName")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string DisplayName { get; set; }
        [DataMember(Name = "sid")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Sid { get; set; }
        [DataMember(Name = "email")]
        [DefaultValue(WebApi.InternalObjects.ApiConstants.STRING_DEFAULT_VALUE)]
        public string Email { get; set; }

        [DataMember(Name = "drafts")]
        public DraftDCList Drafts { get; set; }

        public UserDC()
            : base()
        {
        }

        public void GetDataFromDb(QuaraZo.EntityModels.cf_user_snapshot cf_u)
        {
            if (cf_u == null)
            {
                return;
            }
            if (HasParameterOptions)
            {
                // Parameter options are expected to be FieldDefinitionOptions here; the as cast
                // gives null for any other type.
                FieldDefinitionOptions options = this.parameterOptions as FieldDefinitionOptions;
                if (options.ElementSelected != null)
                {
                    GetAllDataFromDb(cf_u, options.ElementSelected);
                    return;
                }
            }
            GetAllDataFromDb(cf_u);
        }

        public UserDC GetAllDataFromDb(QuaraZo.EntityModels.cf_user_snapshot cf_u, string[] elementsSelected = null)
        {
            // cf_u is not checked here, so callers must pass a record. Example: a null user_id
            // gives 0 with or without a selection; a selection that omits ID also gives 0, even
            // when user_id has a value.
            ID = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, int>(this, f => f.ID, elementsSelected) ? cf_u.user_id ?? 0 : 0 : cf_u.user_id ?? 0;
            // Unselected text fields become empty strings, not null or the placeholder default.
            FullName = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.FullName, elementsSelected) ? cf_u.username : "" : cf_u.username;
            DisplayName = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.DisplayName, elementsSelected) ? cf_u.GetDisplayName() : "" : cf_u.GetDisplayName();
            Sid = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.Sid, elementsSelected) ? cf_u.sid : "" : cf_u.sid;
            Email = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.Email, elementsSelected) ? cf_u.email : "" : cf_u.email;
            // Returns this, so a new UserDC can be built and filled in one expression.
            return this;
        }

    }
}
