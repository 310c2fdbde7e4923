using System;
using System.Collections.Generic;
using Obnevio.AuditTrail.Models;

namespace Forms.Auditing.Model
{
    /// <summary>A task's priority (the values of cf_bp_worker_instnc_to_resume.current_priority).</summary>
    public enum AuditTaskPriority
    {
        None = 0,
        Medium = 1,
        High = 2,
        Urgent = 3
    }

    /// <summary>What a bulk task action (reassign, due date, priority) sets on a task: its team, approvers, due date and priority.</summary>
    public class AuditTaskActionModel
    {
        public AuditTaskActionModel()
        {
        }

        /// <summary>The team and approvers a task is reassigned to.</summary>
        public AuditTaskActionModel(string teamName, List<string> approverNames)
        {
            TeamName = teamName;
            ApproverNames = approverNames;
        }

        /// <summary>A task (by its resume id) as it is: its team and approvers.</summary>
        public AuditTaskActionModel(string resumeId, string teamName, List<string> approverNames) : this(teamName, approverNames)
        {
            ResumeId = resumeId;
        }

        public string ResumeId { get; set; }
        public string TeamName { get; set; }
        public List<string> ApproverNames { get; set; }
        public DateTimeOffset? DueDate { get; set; }
        public AuditTaskPriority Priority { get; set; }
    }

    /// <summary>A task that a bulk task action changed: the task, its instance and step, and the change.</summary>
    public class AuditTaskActionChangesModel
    {
        public Guid ResumeId { get; set; }
        public string TaskName { get; set; }
        public int? InstanceId { get; set; }
        public string InstanceName { get; set; }
        public int? StepId { get; set; }
        public string StepName { get; set; }
        public Change<AuditTaskActionModel> TaskActionChanges { get; set; }
    }
}
