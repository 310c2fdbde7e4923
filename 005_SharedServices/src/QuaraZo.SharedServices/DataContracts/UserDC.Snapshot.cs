using QuaraZo.Api.InternalObject;

namespace QuaraZo.SharedServices.DataContracts
{
    public partial class UserDC
    {
        /// <summary>
        /// The user as the snapshot recorded it, all fields or those of <paramref name="elementsSelected"/> (the others empty);
        /// as the first commit's older UserDC (001 E_Forms.WebApi.Version1.DataContract) fills it.
        /// </summary>
        public UserDC GetAllDataFromDb(QuaraZo.EntityModels.cf_user_snapshot cf_u, string[] elementsSelected = null)
        {
            // With a selection, an unselected field is blanked: ID to 0, the strings to "" rather
            // than null. A missing user_id also gives 0. Without a selection, every field is
            // copied.
            ID = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, int>(this, f => f.ID, elementsSelected) ? cf_u.user_id ?? 0 : 0 : cf_u.user_id ?? 0;
            FullName = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.FullName, elementsSelected) ? cf_u.username : "" : cf_u.username;
            DisplayName = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.DisplayName, elementsSelected) ? cf_u.GetDisplayName() : "" : cf_u.GetDisplayName();
            Sid = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.Sid, elementsSelected) ? cf_u.sid : "" : cf_u.sid;
            Email = elementsSelected != null ? PropertyHelper.IsSelected<UserDC, string>(this, f => f.Email, elementsSelected) ? cf_u.email : "" : cf_u.email;
            // The filled object itself is returned, so the call can follow a constructor.
            return this;
        }
    }
}
