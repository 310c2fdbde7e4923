using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_worker_instnc_to_resume
    {
        /// <summary>
        /// Whether the user of <paramref name="sid"/> may see the task: it owns it, or nobody owns it and the user is one
        /// of its approvers, or a current member of an approving team or of the task's team.
        /// </summary>
        public bool CanViewTaskUsingSid(string sid)
        {
            if (this.task_owner_snapshot != null)
            {
                return this.task_owner_snapshot.sid == sid;
            }
            return this.cf_bp_instance_approvers.Any(a => (a.cf_user_snapshot != null && a.cf_user_snapshot.sid == sid)
                    || (a.team != null && a.team.team_member.Any(m => m.leave_date == null && m.cf_users.sid == sid)))
                || (this.team != null && this.team.team_member.Any(m => m.leave_date == null && m.cf_users.sid == sid));
        }
    }
}
