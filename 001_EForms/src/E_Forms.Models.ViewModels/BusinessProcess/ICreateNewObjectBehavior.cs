/*
 * Declares the steps for placing routing processes and objects: locating a parent process,
 * creating sub-processes, and assigning ids to steps, sequence flows, associations, boundary
 * events and reminders. The counters and maps passed by ref let one id sequence and one
 * object-to-id lookup carry over from one call to the next.
 */
namespace E_Forms.Models.ViewModels.BusinessProcess
{
    using QuaraZo.Routing;
    using System.Collections.Generic;

    /// <summary>
    /// Defines methods for how to process and move routing process objects
    /// in different behavior contexts.
    /// </summary>
    public interface ICreateNewObjectBehavior
    {
        int FindParentProcess(RoutingProcess process, List<RoutingProcess> routingProcessList);

        void CreateSubProcess(RoutingProcess routingProcess, List<RoutingProcess> routingProcessList, ref Dictionary<object, int> ProcessIdMap);

        void AssignStepId(RoutingObject routingObject, ref int lastStepId, ref Dictionary<object, int> StepIdMap);

        void AssignSequenceFlow(ConnectionObject seq, ref Dictionary<object, int> StepIdMap);

        void AssginAssociation(Association asso, ref Dictionary<object, int> StepIdMap);

        void AssignBoundaryEvent(BoundaryEvent be, ref Dictionary<object, int> StepIdMap);

        void AssignReminderId(TaskReminder reminder, int processId, ref int lastReminderId, ref Dictionary<object, int> reminderIdMap);
    }
}
