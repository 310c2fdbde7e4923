/*
 * Data contract for a user as the API serializes it: id, full and display names, security
 * identifier, email, user type and activation. It also holds optional drafts, teams, and counts of
 * tasks owned and available. No member sets EmitDefaultValue, so null members are still written.
 */
using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "user", Namespace = "")]
    public partial class UserDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int ID { get; set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "userType")]
        public UserType UserType { get; set; }

        /// <summary>
        /// Nullable, so activation can be left unset as well as true or false.
        /// </summary>
        [DataMember(Name = "isActivated")]
        public bool? IsActivated { get; set; }

        [DataMember(Name = "drafts")]
        public DraftDCList Drafts { get; set; }

        /// <summary>
        /// Each TeamDC here holds UserDC creators and members in turn, so the two types nest;
        /// whatever depth is filled gets written.
        /// </summary>
        [DataMember(Name = "teams")]
        public TeamDCList Teams { get; set; }

        [DataMember(Name = "myTaskOwnedCount")]
        public int? MyTaskOwnedCount { get; set; }

        [DataMember(Name = "myTaskAvailableCount")]
        public int? MyTaskAvailableCount { get; set; }
    }
}
