/*
 * Builds the routing-object contract for a process: its steps, transitions, non-executables and
 * task reminders. The constructor takes the whole process parameters and keeps their
 * routing-object part. Sub-services are created from flags of RoutingObjectPopulationMode: Stage1
 * enables steps, Stage2 transitions, and All task reminders, while non-executables depend on the
 * process-level parameters. Get returns null in None mode; otherwise it returns a contract whose
 * four lists are always non-null and are filled only by the sub-services that exist.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.EntityModels;

using WebCommonCtrls;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using QuaraZo.Api.DataContract;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class RoutingObjectServices : ApiQueryServices
    {
        IJsonSerialization jsonSerializer;
        IRoutingObjectQueryParameters _RoutingObjectQueryParameters;
        /// <summary>
        /// Kept because the non-executable parameters live on the process parameters, not on the
        /// routing-object parameters.
        /// </summary>
        IProcessQueryParameters _ProcessQueryParameters; //added this since references in stage 2 is global within process listing context.
        StepServices _StepServices;
        TransitionServices _TransitionServices;
        NonExecutableServices _NonExecutableServices;
        TaskReminderService _TaskReminderService;

        public RoutingObjectServices()
        {
            jsonSerializer = new DataContractJsonSerialization();
        }

        /// <summary>
        /// The argument is the full process parameters and must be non-null, since its
        /// RoutingObjectQueryParameters is read immediately. Both fields are assigned before
        /// IntializeSubServices, which reads them.
        /// </summary>
        public RoutingObjectServices(IProcessQueryParameters routingObjectQueryParameters)
            : this()
        {
            _ProcessQueryParameters = routingObjectQueryParameters;
            _RoutingObjectQueryParameters = routingObjectQueryParameters.RoutingObjectQueryParameters;
            IntializeSubServices();
        }

        public override bool IsPopulationNone
        {
            get { return _RoutingObjectQueryParameters.RoutingObjectPopulationMode == RoutingObjectListingMode.None; }
        }

        protected void IntializeSubServices()
        {
            if (_RoutingObjectQueryParameters != null)
            {
                // HasFlag is true when every bit of the given value is set in the mode, so a
                // combined mode can enable several sub-services at once.
                if (_RoutingObjectQueryParameters.RoutingObjectPopulationMode.HasFlag(RoutingObjectListingMode.Stage1))
                {
                    _StepServices = new StepServices(_RoutingObjectQueryParameters.StepQueryParameters);
                }

                if (_RoutingObjectQueryParameters.RoutingObjectPopulationMode.HasFlag(RoutingObjectListingMode.Stage2))
                {
                    _TransitionServices = new TransitionServices(_RoutingObjectQueryParameters.TransitionQueryParameters);
                }

                if (_RoutingObjectQueryParameters.RoutingObjectPopulationMode.HasFlag(RoutingObjectListingMode.All))
                {
                    _TaskReminderService = new TaskReminderService();
                }

                // This check depends only on the process-level parameters, not on any routing mode
                // flag.
                if (_ProcessQueryParameters.NonExecutableQueryParameters != null)
                {
                    _NonExecutableServices = new NonExecutableServices(_ProcessQueryParameters.NonExecutableQueryParameters);
                }
            }
        }

        /// <summary>
        /// Returns null in None mode. Otherwise it fills each list only when its sub-service exists
        /// and leaves the other lists empty.
        /// </summary>
        public RoutingObjectDC Get(IEnumerable<cf_bp_steps> stepList, IEnumerable<cf_bp_transitions> transitionList, IEnumerable<cf_bp_non_executables> nonExecutableList, IEnumerable<cf_bp_task_reminders> taskReminderList)
        {
            if (_RoutingObjectQueryParameters.RoutingObjectPopulationMode == RoutingObjectListingMode.None)
            {
                return null;
            }

            RoutingObjectDC routingObject = new RoutingObjectDC();
            // All four lists start empty, so callers receive empty lists rather than null for any
            // part that is not populated.
            routingObject.StepList = new List<StepDC>();
            routingObject.TransitionList = new List<TransitionDC>();
            routingObject.NonExecutableList = new NonExecutableDCList();
            routingObject.TaskReminderList = new TaskReminderDCList();

            if (_StepServices != null)
            {
                foreach (cf_bp_steps step in stepList)
                {
                    // Steps with a negative step_id are skipped; an id of 0 is kept.
                    if (step.step_id >= 0)
                    {
                        routingObject.StepList.Add(_StepServices.Get(null, step));
                    }
                }
            }

            if (_TransitionServices != null)
            {
                foreach (cf_bp_transitions transition in transitionList)
                {
                    routingObject.TransitionList.Add(_TransitionServices.Get(null, transition));
                }
            }

            if (_NonExecutableServices != null)
            {
                var nonExecutables = _NonExecutableServices.Get(nonExecutableList);
                // A null result from the sub-service leaves the list empty instead of failing in
                // AddRange.
                if (nonExecutables != null)
                {
                    routingObject.NonExecutableList.AddRange(nonExecutables);
                }
            }

            if (_TaskReminderService != null)
            {
                // The reminders come from GetNotDeleted, and a null result is skipped in the same
                // way as for non-executables.
                var taskReminders = _TaskReminderService.GetNotDeleted(null, taskReminderList);
                if (taskReminders != null)
                {
                    routingObject.TaskReminderList.AddRange(taskReminders);
                }
            }             

            return routingObject;
        }
    }
}
