/*
 * Data contract for a team: its id, tenant, name and description, a Settings value held as a long,
 * and its creator, members and member count. It also carries its roles, the caller-facing rights
 * values and two task counts. No member sets EmitDefaultValue, so every null member is still
 * written.
 */
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "team", Namespace = "")]
    public class TeamDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "tenantId")]
        public int? TenantId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "settings")]
        public long? Settings { get; set; }

        [DataMember(Name = "dateCreated")]
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// CreatedBy is a full UserDC, and UserDC's own Teams list holds TeamDC objects, so the two
        /// types nest. Whatever depth is filled is what gets serialized.
        /// </summary>
        [DataMember(Name = "createdBy")]
        public UserDC CreatedBy { get; set; }

        /// <summary>
        /// Members and MembersTotalCount are separate members, so the list and its count are filled
        /// and written independently.
        /// </summary>
        [DataMember(Name = "members")]
        public TeamMemberDCList Members { get; set; }

        [DataMember(Name = "membersTotalCount")]
        public int? MembersTotalCount { get; set; }

        [DataMember(Name = "roles")]
        public TeamRoleDCList Roles { get; set; }

        [DataMember(Name = "yourMemberRights")]
        public long? YourMemberRights { get; set; }

        [DataMember(Name = "yourAdminRights")]
        public long? YourAdminRights { get; set; }

        [DataMember(Name = "myTaskOwnedCount")]
        public int? MyTaskOwnedCount { get; set; }

        [DataMember(Name = "myTaskAvailableCount")]
        public int? MyTaskAvailableCount { get; set; }
    }
}
