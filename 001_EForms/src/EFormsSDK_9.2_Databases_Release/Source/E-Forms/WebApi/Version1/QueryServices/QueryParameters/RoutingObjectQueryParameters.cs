/*
 * Parses a routing-object mode. For any mode but NONE, it builds step and transition parameters,
 * each with mode "all" and the caller's field list; with NONE, both stay null. Unlike the sibling
 * classes, it stores no field list of its own.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class RoutingObjectQueryParameters : DCFieldsSelectorBase, IRoutingObjectQueryParameters
    {
        private RoutingObjectListingMode _RoutingObjectPopulationMode;

        public RoutingObjectListingMode RoutingObjectPopulationMode { get { return _RoutingObjectPopulationMode; } }

        public IStepQueryParameters StepQueryParameters { get; set; }
        public ITransitionQueryParameters TransitionQueryParameters { get; set; }

        public RoutingObjectQueryParameters() : base()
        {
        }

        public RoutingObjectQueryParameters(string routingObjectMode, string step_fields, string transition_fields) : this()
        {
            this.Initialize(routingObjectMode, step_fields, transition_fields);
        }

        public void Initialize(string routingObjectMode, string step_fields, string transition_fields) {
            // Case is ignored; a string that can't be parsed gives the enum's default value.
            Enum.TryParse<RoutingObjectListingMode>(routingObjectMode, true, out _RoutingObjectPopulationMode);

            if (_RoutingObjectPopulationMode != RoutingObjectListingMode.NONE)
            {
                // Steps and transitions are always requested with mode "all" here; only their
                // field lists come from the caller.
                this.StepQueryParameters = new StepQueryParameters("all", step_fields);
                this.TransitionQueryParameters = new TransitionQueryParameters("all", transition_fields);
            }

        }
    }
}
