/*
 * A slimmer member contract holding only a user's id, full and display names, user type and
 * activation. TeamRoleDC lists these as memberNames beside its full Members list. Unlike in
 * UserDC, IsActivated here is a plain bool.
 */
using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "teammembername", Namespace = "")]
    public class TeamMemberNameDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int ID { get; set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "userType")]
        public UserType UserType { get; set; }

        [DataMember(Name = "isActivated")]
        public bool IsActivated { get; set; }
    }
}
