using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    public abstract partial class FlowObject
    {
        /// <summary>The worker instance's tasks are done: they go, with their approvers.</summary>
        protected void RemoveTasks(cf_bp_worker_instances procInst)
        {
            var db = Context.GetPersistenceContext();
            foreach (cf_bp_worker_instnc_to_resume task in procInst.cf_bp_worker_instnc_to_resume.ToList())
            {
                db.cf_bp_instance_approvers.RemoveRange(task.cf_bp_instance_approvers.ToList());
                db.cf_bp_worker_instnc_to_resume.Remove(task);
            }
        }
    }

    /// <summary>Who a user task goes to, and what its participants may do with it, as the process designer set it.</summary>
    public partial class UserTask
    {
        /// <summary>The task's approvers: users ("u", by SID) and teams ("t", by id).</summary>
        [DataMember(Name = "approver", EmitDefaultValue = false)]
        public List<RoutingParticipant> Approvers { get; set; }

        /// <summary>Whether the task goes to the team <see cref="TeamId"/>.</summary>
        [DataMember(Name = "teamEnabled", EmitDefaultValue = false)]
        public bool TeamEnabled { get; set; }

        [DataMember(Name = "teamId", EmitDefaultValue = false)]
        public int? TeamId { get; set; }

        /// <summary>Whether the task's owner may hand the task to others.</summary>
        [DataMember(Name = "reassignEnabled", EmitDefaultValue = false)]
        public bool IsReassignEnabled { get; set; }

        /// <summary>Whether the approvers are mailed when the task reaches them (<see cref="EmailNotification"/>).</summary>
        [DataMember(Name = "notifyApprover", EmitDefaultValue = false)]
        public bool NotifyApprover { get; set; }

        /// <summary>The mail to the approvers: {"from", "cc", "bcc", "subject", "body"}.</summary>
        [DataMember(Name = "emailNotification", EmitDefaultValue = false)]
        public JObject EmailNotification { get; set; }

        /// <summary>The texts of the buttons the task shows (<see cref="GetEnabledValidButtons"/>).</summary>
        public List<string> GetEnabledValidButtonLabels()
        {
            return GetEnabledValidButtons().Select(b => b.Label).ToList();
        }

        /// <summary>Gives the new task its approvers: the users and teams the definition names that exist, and its team.</summary>
        private void AssignApprovers(cf_bp_worker_instnc_to_resume task)
        {
            var db = Context.GetPersistenceContext();
            foreach (RoutingParticipant approver in Approvers ?? new List<RoutingParticipant>())
            {
                int teamId;
                if (approver.Type == "u")
                {
                    string sid = approver.Value ?? approver.Sid;
                    cf_users user = db.cf_users.FirstOrDefault(u => u.sid == sid);
                    if (user != null)
                    {
                        task.cf_bp_instance_approvers.Add(new cf_bp_instance_approvers { cf_user_snapshot = user.GetLatestSnapshot() });
                    }
                }
                else if (approver.Type == "t" && int.TryParse(approver.Value, out teamId))
                {
                    AddTeam(task, db.team.FirstOrDefault(t => t.id == teamId && !t.is_deleted));
                }
            }
            if (TeamEnabled && TeamId.HasValue)
            {
                AddTeam(task, db.team.FirstOrDefault(t => t.id == TeamId.Value && !t.is_deleted));
            }
        }

        private static void AddTeam(cf_bp_worker_instnc_to_resume task, team team)
        {
            if (team != null && !task.cf_bp_instance_approvers.Any(a => a.team == team && a.cf_user_snapshot == null))
            {
                task.cf_bp_instance_approvers.Add(new cf_bp_instance_approvers { team = team });
                task.team = task.team ?? team;
            }
        }
    }
}
