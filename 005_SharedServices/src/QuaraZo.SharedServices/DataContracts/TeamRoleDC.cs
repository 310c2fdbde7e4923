/*
 * Data contract for a role within a team, naming the team by id. It carries members twice: as full
 * TeamMemberDC entries and as TeamMemberNameDC name entries. TeamMemberDC in turn lists its roles,
 * so the two types nest.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "teamrole", Namespace = "")]
    public class TeamRoleDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "teamId")]
        public int? TeamId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "members")]
        public TeamMemberDCList Members { get; set; }

        [DataMember(Name = "memberNames")]
        public List<TeamMemberNameDC> MemberNames { get; set; }
    }
}
