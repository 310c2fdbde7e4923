namespace QuaraZo.EntityModels.QueryObjects
{
    public enum ProcessComponents : int
    {
        Steps,
        RoutingObjects,
        RoutingObjectsWithFormMapped,
        Forms,
        Attributes,
        SubProcesses,
        Transition,
        TransitionSequenceFlow,  // the transitions (sequence flows)
        StepVariable,            // the steps' variables: kept on the steps' rows, nothing more to load
        StepVariableField,       // the same, with their fields
        /// <summary>
        /// Alias sharing the value 0 with Steps; either name may print for that value.
        /// </summary>
        Step = Steps
    }
}
