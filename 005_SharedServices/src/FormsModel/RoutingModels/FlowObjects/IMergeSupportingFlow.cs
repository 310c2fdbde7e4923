using QuaraZo.Routing;

namespace FormsModel.RoutingModels.FlowObjects
{
    /// <summary>A flow object where the paths of a process can join (a gateway): the routing tells it which step a path came from.</summary>
    public interface IMergeSupportingFlow
    {
        /// <summary>Whether the paths split or join at the step.</summary>
        GatewayDirection GatewayDirection { get; }

        /// <summary>The step the worker instance that reached the join came from.</summary>
        int PreviousStepId { get; set; }
    }
}
