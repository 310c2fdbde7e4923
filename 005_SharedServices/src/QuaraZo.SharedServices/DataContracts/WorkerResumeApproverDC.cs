/*
 * Each constructor sets only one of User and Team. With EmitDefaultValue = false the other member
 * is left out of the output, so an approver is written as either a user or a team element.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// One approver of a task: a user or a team.
    /// </summary>
    [DataContract(Name = "approver", Namespace = "")]
    public class WorkerResumeApproverDC : BaseModel
    {
        [DataMember(Name = "user", EmitDefaultValue = false)]
        public UserDC User { get; set; }

        [DataMember(Name = "team", EmitDefaultValue = false)]
        public TeamDC Team { get; set; }

        public WorkerResumeApproverDC(UserDC user)
        {
            User = user;
        }

        public WorkerResumeApproverDC(TeamDC team)
        {
            Team = team;
        }
    }
}
