/*
 * Data contract for one membership in a team: when the member joined and left, its member and
 * admin rights, and its roles. The member itself is given both as a UserDC and as an AccountDC.
 */
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "teammember", Namespace = "")]
    public class TeamMemberDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "teamId")]
        public int? TeamId { get; set; }

        /// <summary>
        /// JoinDate is a non-nullable DateTime, so a member built without one serializes
        /// DateTime.MinValue, while LeaveDate may be null.
        /// </summary>
        [DataMember(Name = "joinDate")]
        public DateTime JoinDate { get; set; }

        [DataMember(Name = "leaveDate")]
        public DateTime? LeaveDate { get; set; }

        [DataMember(Name = "memberRights")]
        public long? MemberRights { get; set; }

        [DataMember(Name = "adminRights")]
        public long? AdminRights { get; set; }

        [DataMember(Name = "roles")]
        public TeamRoleDCList Roles { get; set; }

        [DataMember(Name = "user")]
        public UserDC User { get; set; }

        /// <summary>The member as an account: a user or a group.</summary>
        [DataMember(Name = "account")]
        public AccountDC Account { get; set; }
    }
}
