using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Reads a process step (cf_bp_steps) into its flow object: the definition JSON's "__type" member names the kind
    /// of step (as cf_bp_steps.step_type does), the other members are the flow object's data.
    /// </summary>
    public class RoutingStep
    {
        /// <summary>Parsed definitions by their JSON, for the callers that say when the process last changed.</summary>
        private static readonly ConcurrentDictionary<string, JObject> ParsedDefinitions = new ConcurrentDictionary<string, JObject>();

        private readonly IEntityContext _AppContext;

        public RoutingStep(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>The step read last.</summary>
        public FlowObject FlowObject { get; private set; }

        /// <summary>A step read from the database without an application context.</summary>
        public static RoutingStep GetObjectFromDb(cf_bp_steps step)
        {
            RoutingStep routingStep = new RoutingStep(null);
            routingStep.GetDataFromDb(step);
            return routingStep;
        }

        /// <summary>Reads the step's definition; the step's id and name come from its row.</summary>
        public void GetDataFromDb(cf_bp_steps step)
        {
            DeserializeFlowObject(step.definition_json);
            FlowObject.StepId = step.step_id;
            FlowObject.Name = FlowObject.Name ?? step.name;
        }

        /// <summary>
        /// Reads a step definition. The callers that say when the business process last changed read published
        /// definitions over and over: theirs are parsed once and kept (a changed definition is another JSON). Each call
        /// gets a flow object of its own.
        /// </summary>
        public void DeserializeFlowObject(string definitionJson, DateTime? lastUpdated = null)
        {
            JObject definition = lastUpdated.HasValue
                ? ParsedDefinitions.GetOrAdd(definitionJson, JObject.Parse)
                : JObject.Parse(definitionJson);
            FlowObject = (FlowObject)definition.ToObject(GetFlowObjectType((string)definition["__type"]));
            FlowObject._AppContext = _AppContext;
        }

        private static Type GetFlowObjectType(string stepType)
        {
            switch (stepType)
            {
                case "startEvent": return typeof(StartEvent);
                case "userTask": return typeof(UserTask);
                case "serviceTask": return typeof(ServiceTask);
                case "gateway": return typeof(Gateway);
                case "catchEvent": return typeof(IntermediateCatchEvent);
                case "throwEvent": return typeof(IntermediateThrowEvent);
                case "boundaryEvent": return typeof(BoundaryEvent);
                case "endEvent": return typeof(EndEvent);
                default: throw new NotSupportedException(string.Format("The routing engine has no flow object for steps of type \"{0}\".", stepType));
            }
        }
    }
}
