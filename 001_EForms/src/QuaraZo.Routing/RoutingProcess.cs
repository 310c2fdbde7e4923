using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// A process (the main process or a subprocess, cf_bp_processes) of a business process as the process modeler
    /// saves it: the objects of its diagram, its milestones and its swimming lanes. A subprocess the modeler drew anew
    /// has no id yet (0) but a guid; <see cref="CreateNewProcessId"/> gives it its row.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RoutingProcess
    {
        private readonly bool isMainProcess;
        private readonly int parentProcessId;
        private readonly IEntityContext appContext;

        /// <summary>A process of the business process <paramref name="businessProcessId"/> (a subprocess under <paramref name="parentProcessId"/> when not the main one).</summary>
        public RoutingProcess(bool isMainProcess, int businessProcessId, int parentProcessId, IEntityContext appContext)
        {
            this.isMainProcess = isMainProcess;
            this.parentProcessId = parentProcessId;
            this.appContext = appContext;
            BusinessProcessId = businessProcessId;
        }

        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }

        [DataMember(Name = "processGuid", EmitDefaultValue = false)]
        public Guid ProcessGuid { get; set; }

        [DataMember(Name = "bpId", EmitDefaultValue = false)]
        public int BusinessProcessId { get; set; }

        /// <summary>The objects of the process's diagram: steps, sequence flows, associations, annotations.</summary>
        [DataMember(Name = "elements", EmitDefaultValue = false)]
        public List<RoutingObject> RoutingElements { get; set; } = new List<RoutingObject>();

        [DataMember(Name = "milestones", EmitDefaultValue = false)]
        public List<RoutingMilestone> Milestones { get; set; } = new List<RoutingMilestone>();

        [DataMember(Name = "lanes", EmitDefaultValue = false)]
        public List<RoutingSwimmingLane> SwimmingLanes { get; set; } = new List<RoutingSwimmingLane>();

        /// <summary>
        /// Gives the process its id: <paramref name="processId"/> when it names one (above 0), else (-1) a new process
        /// row of the business process, under the parent process, named after it.
        /// </summary>
        public void CreateNewProcessId(int processId)
        {
            if (processId > 0)
            {
                ProcessId = processId;
                return;
            }

            cf_business_processes bp = appContext.GetPersistenceContext().cf_business_processes.Find(BusinessProcessId);
            string parentName = appContext.GetPersistenceContext().cf_bp_processes.Find(parentProcessId)?.process_name;
            cf_bp_processes process = appContext.BusinessProcessRepository.Create(bp, parentName ?? bp?.name, null, isMainProcess, parentProcessId);
            process.unique_id = ProcessGuid == Guid.Empty ? Guid.NewGuid() : ProcessGuid;
            appContext.Commit();
            ProcessId = process.process_id;
        }
    }

    /// <summary>A milestone of a process's diagram (cf_bp_milestones).</summary>
    [DataContract(Name = "milestone", Namespace = "")]
    public class RoutingMilestone
    {
        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }
    }

    /// <summary>A swimming lane of a process's diagram (cf_bp_swimming_lanes).</summary>
    [DataContract(Name = "lane", Namespace = "")]
    public class RoutingSwimmingLane
    {
        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }
    }

    /// <summary>A subprocess step: it runs the process <see cref="SubProcessId"/> (drawn anew: the one of <see cref="SubProcessGuid"/>).</summary>
    [DataContract(Name = "subProcess", Namespace = "")]
    public class SubProcess : FlowObject
    {
        [DataMember(Name = "subProcessId", EmitDefaultValue = false)]
        public int SubProcessId { get; set; }

        [DataMember(Name = "subProcessGuid", EmitDefaultValue = false)]
        public Guid SubProcessGuid { get; set; }
    }

    /// <summary>A sequence flow of a process's diagram: from one step to the next (cf_bp_transitions).</summary>
    [DataContract(Name = "sequenceFlow", Namespace = "")]
    public class ConnectionObject : RoutingObject
    {
        [DataMember(Name = "stepId", EmitDefaultValue = false)]
        public int StepId { get; set; }

        [DataMember(Name = "sourceId", EmitDefaultValue = false)]
        public int SourceFlowObjectId { get; set; }

        [DataMember(Name = "targetId", EmitDefaultValue = false)]
        public int TargetFlowObjectId { get; set; }

        [DataMember(Name = "sourceGuid", EmitDefaultValue = false)]
        public Guid SourceFlowObjectGuid { get; set; }

        [DataMember(Name = "targetGuid", EmitDefaultValue = false)]
        public Guid TargetFlowObjectGuid { get; set; }
    }

    /// <summary>An object of a process's diagram that is not run (an annotation, an association; cf_bp_non_executables).</summary>
    [DataContract(Namespace = "")]
    public abstract class NonExecutableObjects : RoutingObject
    {
        [DataMember(Name = "objectId", EmitDefaultValue = false)]
        public int ObjectId { get; set; }

        [DataMember(Name = "objectGuid", EmitDefaultValue = false)]
        public Guid ObjectGuid { get; set; }
    }

    /// <summary>A line from a diagram object to another (an annotation to the step it is about).</summary>
    [DataContract(Name = "association", Namespace = "")]
    public class Association : NonExecutableObjects
    {
        [DataMember(Name = "sourceObject", EmitDefaultValue = false)]
        public int SourceObject { get; set; }

        [DataMember(Name = "targetObject", EmitDefaultValue = false)]
        public int TargetObject { get; set; }

        [DataMember(Name = "sourceObjectGuid", EmitDefaultValue = false)]
        public Guid SourceObjectGuid { get; set; }

        [DataMember(Name = "targetObjectGuid", EmitDefaultValue = false)]
        public Guid TargetObjectGuid { get; set; }
    }

    /// <summary>A reminder of a user task (cf_bp_task_reminders): <see cref="UniqueId"/> names it until it has its id.</summary>
    [DataContract(Name = "taskReminder", Namespace = "")]
    public class TaskReminder
    {
        [DataMember(Name = "reminderId", EmitDefaultValue = false)]
        public int ReminderId { get; set; }

        [DataMember(Name = "uniqueId", EmitDefaultValue = false)]
        public Guid UniqueId { get; set; }

        /// <summary>The user task it reminds of, its name and its mail (as the process export writes them).</summary>
        [DataMember(Name = "stepId", EmitDefaultValue = false)]
        public int StepId { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "emailDefinition", EmitDefaultValue = false)]
        public string EmailDefinition { get; set; }

        [DataMember(Name = "isDeleted", EmitDefaultValue = false)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Stops the pending reminders (task_reminder_timers) of the tasks of the process <paramref name="processId"/> once its
        /// reminder <paramref name="reminderId"/> is deleted: a timer names only the task it reminds of, so those of every
        /// task of the process go. Saved at once.
        /// </summary>
        public static void UnregisterTaskReminderInBulk(IEntityContext appContext, int processId, int reminderId)
        {
            var db = appContext.GetPersistenceContext();
            var tasks = db.cf_bp_worker_instances.Where(w => w.current_process_id == processId).Select(w => w.instance_id);
            db.task_reminder_timers.RemoveRange(db.task_reminder_timers.Where(t => tasks.Contains(t.worker_instance_id)).ToList());
            db.SaveChanges();
        }
    }
}
