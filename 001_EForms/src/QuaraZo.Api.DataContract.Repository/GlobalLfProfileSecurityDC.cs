using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// A user or a group that may use a global repository profile. Two are the same account when both id and kind
    /// (user or group) are the same.
    /// </summary>
    [DataContract(Name = "globalLfProfileAccount", Namespace = "")]
    public class GlobalLfProfileSecurityDC
    {
        /// <summary>
        /// The user's (cf_users) or group's (cf_usergroups) id.
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// The account's SID.
        /// </summary>
        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        /// <summary>
        /// The user name, or the group's full name.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The name to display: the user's display name, or the group's friendly name.
        /// </summary>
        [DataMember(Name = "rdName")]
        public string RDName { get; set; }

        /// <summary>
        /// True for a group.
        /// </summary>
        [DataMember(Name = "isGroup")]
        public bool IsGroup { get; set; }

        /// <summary>
        /// Whether the account is activated.
        /// </summary>
        [DataMember(Name = "isActivated")]
        public bool IsActivated { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as GlobalLfProfileSecurityDC;
            return other != null && other.Id == Id && other.IsGroup == IsGroup;
        }

        public override int GetHashCode()
        {
            return Id * 2 + (IsGroup ? 1 : 0);
        }
    }

    /// <summary>
    /// Wrapper class of List for the accounts of a global profile.
    /// </summary>
    [CollectionDataContract(Name = "globalLfProfileAccounts", ItemName = "globalLfProfileAccount", Namespace = "")]
    public class GlobalLfProfileSecurityDCList : List<GlobalLfProfileSecurityDC> { }
}
