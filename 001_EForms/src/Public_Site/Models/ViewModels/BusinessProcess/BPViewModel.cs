/*
 * Renumbers the processes, steps, non-executable objects and reminders of a routing model, through
 * two interchangeable ICreateNewObjectBehavior strategies. One strategy replaces ids whose stored
 * records are deleted or missing. The other gives ids to objects that still have id 0 and are
 * known only by a guid. Each strategy records old key to new id in dictionaries owned by the
 * caller. The Assign methods for sequence flows, associations and boundary events then rewrite
 * references through those maps, so ids must be assigned before references are remapped. Counters
 * passed by ref carry the last used id across calls.
 */
namespace E_Forms.Models.ViewModels.BusinessProcess
{
    using QuaraZo.EntityModels;
    using QuaraZo.EntityModels.Repositories;
    using QuaraZo.Routing;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Only sets the inherited BusinessProcessId from the given id.
    /// </summary>
    public class BPViewModel : BaseViewModel
    {
        public BPViewModel(int bpid)
        {
            BusinessProcessId = bpid;
        }
    }

    /// <summary>
    /// Gives fresh ids to model items whose id points at a deleted or missing stored record, and
    /// maps each replaced key to its new id so that references can follow.
    /// </summary>
    public class CreatorForObjectWithDeletedId : ICreateNewObjectBehavior
    {
        private IEntityContext appContext;

        public CreatorForObjectWithDeletedId(IEntityContext appContext)
        {
            this.appContext = appContext;
        }

        /// <summary>
        /// Scans every process's elements for a SubProcess whose SubProcessId equals this process's
        /// id, and returns the id of the first process holding it. Returns 0 when no process does,
        /// as for a top-level process.
        /// </summary>
        public int FindParentProcess(RoutingProcess process, List<RoutingProcess> RoutingProcessList)
        {
            foreach (var p in RoutingProcessList)
            {
                foreach (var f in p.RoutingElements)
                {
                    if (f is SubProcess && ((SubProcess)f).SubProcessId == process.ProcessId)
                    {
                        return p.ProcessId;
                    }
                }
            }

            return 0;
        }

        public void CreateSubProcess(RoutingProcess routingProcess, List<RoutingProcess> routingProcessList, ref Dictionary<Object, int> ProcessIdMap)
        {
            // Id 0 means the process was never stored, so there is nothing deleted to replace.
            if (routingProcess.ProcessId != 0)
            {
                cf_bp_processes process = cf_bp_processes.GetProcessByProcessId(appContext,
                    routingProcess.ProcessId, ProcessPreLoading.None);
                // A process with no stored row (null) is left alone; only a stored row flagged
                // deleted gets a new id.
                if (process?.IsDeleted != null && process.IsDeleted == true)
                {
                    int parentProcessId = FindParentProcess(routingProcess, routingProcessList);
                    RoutingProcess subRpProcess = new RoutingProcess(false, routingProcess.BusinessProcessId, parentProcessId, appContext);
                    subRpProcess.CreateNewProcessId(-1);
                    // The old id is kept so that later lookups by the stale id find the
                    // replacement; Dictionary.Add throws if the same old id is mapped twice.
                    int oldId = routingProcess.ProcessId;
                    routingProcess.ProcessId = subRpProcess.ProcessId;
                    // Milestones and swimming lanes carry their own ProcessId, so they must follow
                    // the new id or they would still point at the deleted process.
                    foreach (var m in routingProcess.Milestones)
                    {
                        m.ProcessId = subRpProcess.ProcessId;
                    }

                    foreach (var l in routingProcess.SwimmingLanes)
                    {
                        l.ProcessId = subRpProcess.ProcessId;
                    }

                    ProcessIdMap.Add(oldId, routingProcess.ProcessId);
                }
            }
        }


        /// <summary>
        /// Returns the step row's IsDeleted flag; a step with no matching row counts as not deleted
        /// and keeps its id.
        /// </summary>
        private bool CheckStepIsDeleted(int processId, int stepId)
        {
            cf_bp_steps step = appContext.GetPersistenceContext().cf_bp_steps.FirstOrDefault(bps =>
                 bps.process_id == processId && bps.step_id == stepId);

            return step?.IsDeleted ?? false;
        }

        /// <summary>
        /// Unlike the step and reminder checks, this reports true only when no row exists for the
        /// object, and it reads no deleted flag.
        /// </summary>
        private bool CheckNonExecutableObjectsIsDeleted(int processId, int objectId)
        {
            cf_bp_non_executables cf_Bp_Non_Executable = appContext.GetPersistenceContext().cf_bp_non_executables.FirstOrDefault(obj =>
                 obj.process_id == processId && obj.object_id == objectId);

            return cf_Bp_Non_Executable == null ? true : false;
        }

        /// <summary>
        /// Returns the reminder row's is_deleted value; a missing row counts as not deleted.
        /// </summary>
        private bool CheckReminderIsDeleted(int processId, int reminderId)
        {
            cf_bp_task_reminders cf_Bp_Task_Reminders = appContext.GetPersistenceContext().cf_bp_task_reminders.FirstOrDefault(r =>
                 r.process_id == processId && r.reminder_id == reminderId);

            return cf_Bp_Task_Reminders?.is_deleted ?? false;
        }

        /// <summary>
        /// Flow objects and non-executable objects share one counter, so ids stay unique across
        /// both. For example, lastStepId 12 and deleted step 5 give step 13 with map entry 5→13,
        /// and the next replaced object gets 14.
        /// </summary>
        public void AssignStepId(RoutingObject routingObject, ref int lastStepId, ref Dictionary<Object, int> StepIdMap)
        {
            if (routingObject is FlowObject && (((FlowObject)routingObject).StepId != 0
                && CheckStepIsDeleted(routingObject.ProcessId, ((FlowObject)routingObject).StepId)))
            {
                FlowObject flowObject = (FlowObject)routingObject;
                StepIdMap.Add(flowObject.StepId, ++lastStepId);
                flowObject.StepId = lastStepId;
            }
            else if (routingObject is NonExecutableObjects && (((NonExecutableObjects)routingObject).ObjectId != 0
                && CheckNonExecutableObjectsIsDeleted(routingObject.ProcessId, ((NonExecutableObjects)routingObject).ObjectId)))
            {
                NonExecutableObjects nonExecutableObject = (NonExecutableObjects)routingObject;
                StepIdMap.Add(nonExecutableObject.ObjectId, ++lastStepId);
                nonExecutableObject.ObjectId = lastStepId;
            }
        }

        /// <summary>
        /// Only endpoints found in the map are rewritten, so references to untouched objects keep
        /// their ids; AssignStepId must already have run for every object.
        /// </summary>
        public void AssignSequenceFlow(ConnectionObject seq, ref Dictionary<Object, int> StepIdMap)
        {
            if (StepIdMap.ContainsKey(seq.SourceFlowObjectId))
            {
                seq.SourceFlowObjectId = StepIdMap[seq.SourceFlowObjectId];
            }

            if (StepIdMap.ContainsKey(seq.TargetFlowObjectId))
            {
                seq.TargetFlowObjectId = StepIdMap[seq.TargetFlowObjectId];
            }
        }

        public void AssginAssociation(Association asso, ref Dictionary<Object, int> StepIdMap)
        {
            if (StepIdMap.ContainsKey(asso.SourceObject))
            {
                asso.SourceObject = StepIdMap[asso.SourceObject];
            }

            if (StepIdMap.ContainsKey(asso.TargetObject))
            {
                asso.TargetObject = StepIdMap[asso.TargetObject];
            }
        }

        /// <summary>
        /// Points the event at the replacement id when the step it is attached to was renumbered.
        /// </summary>
        public void AssignBoundaryEvent(BoundaryEvent be, ref Dictionary<Object, int> StepIdMap)
        {
            if (StepIdMap.ContainsKey(be.StepIdAttachedTo))
            {
                be.StepIdAttachedTo = StepIdMap[be.StepIdAttachedTo];
            }
        }

        public void AssignReminderId(TaskReminder reminder, int processId, ref int lastReminderId, ref Dictionary<Object, int> reminderIdMap)
        {
            // Unlike step ids, this map is keyed by the reminder's UniqueId, not by its old
            // ReminderId.
            if (reminder.ReminderId != 0 && CheckReminderIsDeleted(processId, reminder.ReminderId))
            {
                reminder.ReminderId = ++lastReminderId;
                reminderIdMap.Add(reminder.UniqueId, reminder.ReminderId);
            }
        }
    }

    /// <summary>
    /// Gives ids to new model items that still carry id 0, keying the maps by their guids so that
    /// references held as guids can be turned into ids.
    /// </summary>
    public class CreatorForObjectWithGuid : ICreateNewObjectBehavior
    {
        private IEntityContext appContext;

        public CreatorForObjectWithGuid(IEntityContext appContext)
        {
            this.appContext = appContext;
        }
        /// <summary>
        /// Runs the same search as the deleted-id strategy but matches on SubProcessGuid, since a
        /// new process has no id yet; returns 0 when no process holds it.
        /// </summary>
        public int FindParentProcess(RoutingProcess process, List<RoutingProcess> RoutingProcessList)
        {
            foreach (var p in RoutingProcessList)
            {
                foreach (var f in p.RoutingElements)
                {
                    if (f is SubProcess && ((SubProcess)f).SubProcessGuid == process.ProcessGuid)
                    {
                        return p.ProcessId;
                    }
                }
            }

            return 0;
        }

        public void CreateSubProcess(RoutingProcess routingProcess, List<RoutingProcess> routingProcessList, ref Dictionary<Object, int> ProcessIdMap)
        {
            // Only processes not yet stored (id 0) get a new id, and the map key is the process
            // guid.
            if (routingProcess.ProcessId == 0)
            {
                int parentProcessId = FindParentProcess(routingProcess, routingProcessList);
                RoutingProcess subRpProcess = new RoutingProcess(false, routingProcess.BusinessProcessId, parentProcessId, appContext);
                subRpProcess.CreateNewProcessId(-1);
                routingProcess.ProcessId = subRpProcess.ProcessId;
                foreach (var m in routingProcess.Milestones)
                {
                    m.ProcessId = subRpProcess.ProcessId;
                }

                foreach (var l in routingProcess.SwimmingLanes)
                {
                    l.ProcessId = subRpProcess.ProcessId;
                }

                ProcessIdMap.Add(routingProcess.ProcessGuid, routingProcess.ProcessId);
            }
        }

        /// <summary>
        /// Flow objects, non-executable objects and connections all draw from lastStepId, but only
        /// the first two are added to the map, keyed by guid.
        /// </summary>
        public void AssignStepId(RoutingObject routingObject, ref int lastStepId, ref Dictionary<Object, int> StepIdMap)
        {
            if (routingObject is FlowObject && ((FlowObject)routingObject).StepId == 0)
            {
                FlowObject flowObject = (FlowObject)routingObject;
                flowObject.StepId = ++lastStepId;
                StepIdMap.Add(flowObject.StepGuid, flowObject.StepId);
            }
            else if (routingObject is NonExecutableObjects && ((NonExecutableObjects)routingObject).ObjectId == 0)
            {
                NonExecutableObjects nonExecutableObject = (NonExecutableObjects)routingObject;
                nonExecutableObject.ObjectId = ++lastStepId;
                if (nonExecutableObject is Association)
                {
                    // Associations are offset after the increment. For example, lastStepId 7 gives
                    // an association id 1000008 while lastStepId becomes 8, so the next object
                    // gets 9.
                    nonExecutableObject.ObjectId += 1000000;
                }

                StepIdMap.Add(nonExecutableObject.ObjectGuid, nonExecutableObject.ObjectId);
            }
            else if (routingObject is ConnectionObject && ((ConnectionObject)routingObject).StepId == 0)
            {
                ConnectionObject sequence = (ConnectionObject)routingObject;
                sequence.StepId = ++lastStepId;
            }
        }

        public void AssignSequenceFlow(ConnectionObject seq, ref Dictionary<Object, int> StepIdMap)
        {
            // Only endpoints still at 0 are resolved, through the guid. The indexer throws
            // KeyNotFoundException if AssignStepId never mapped that guid, so run AssignStepId
            // first for every object.
            if (seq.SourceFlowObjectId == 0)
            {
                seq.SourceFlowObjectId = StepIdMap[seq.SourceFlowObjectGuid];
            }

            if (seq.TargetFlowObjectId == 0)
            {
                seq.TargetFlowObjectId = StepIdMap[seq.TargetFlowObjectGuid];
            }
        }

        public void AssginAssociation(Association asso, ref Dictionary<Object, int> StepIdMap)
        {
            if (asso.SourceObject == 0)
            {
                asso.SourceObject = StepIdMap[asso.SourceObjectGuid];
            }

            if (asso.TargetObject == 0)
            {
                asso.TargetObject = StepIdMap[asso.TargetObjectGuid];
            }
        }

        public void AssignBoundaryEvent(BoundaryEvent be, ref Dictionary<Object, int> StepIdMap)
        {
            // Resolves the attached step from its guid when no id is set; a guid that was never
            // mapped throws.
            if (be.StepIdAttachedTo == 0)
            {
                be.StepIdAttachedTo = StepIdMap[be.StepGuidAttachedTo];
            }
        }

        public void AssignReminderId(TaskReminder reminder, int processId, ref int lastReminderId, ref Dictionary<Object, int> reminderIdMap)
        {
            // Reminder ids come from their own counter, separate from step ids; UniqueId keys the
            // map.
            if (reminder.ReminderId == 0)
            {
                reminder.ReminderId = ++lastReminderId;
                reminderIdMap.Add(reminder.UniqueId, reminder.ReminderId);
            }
        }
    }
}
