/*
 * Sorts six flow objects of different types with the routing engine's internal FlowObjComparer,
 * reached by reflection, and checks which groups come first, second and last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The order in which the routing engine runs the current steps of an instance (FlowObjComparer).</summary>
    public class RoutingStepOrderTests
    {
        /// <summary>
        /// Builds a flow object the way the engine does, by deserializing definition JSON whose
        /// __type picks the FlowObject subclass; the name is set to the type string.
        /// </summary>
        private static FlowObject Step(string type, int stepId)
        {
            var routingStep = new RoutingStep(null);
            routingStep.DeserializeFlowObject("{\"__type\":\"" + type + "\",\"stepId\":" + stepId + ",\"name\":\"" + type + "\"}");
            return routingStep.FlowObject;
        }

        [Fact]
        public void BoundaryAndCatchEventsRunFirstThenEndEventsThenTheOtherSteps()
        {
            // The comparer type is internal, so it is looked up by name in the routing assembly
            // and created through its non-public constructor, which the true argument allows.
            var comparer = (IComparer<FlowObject>)Activator.CreateInstance(
                typeof(RoutingEngineErrorHandler).Assembly.GetType("QuaraZo.Routing.FlowObjComparer"), true);
            var steps = new[] { Step("userTask", 1), Step("endEvent", 2), Step("startEvent", 3), Step("catchEvent", 4), Step("gateway", 5), Step("boundaryEvent", 6) };

            int[] order = steps.OrderBy(step => step, comparer).Select(step => step.StepId).ToArray();

            // The test does not fix the order within a group, so each group is sorted by id before
            // comparing: catch and boundary events, then the end event alone, then the rest.
            Assert.Equal(new[] { 4, 6 }, order.Take(2).OrderBy(id => id));
            Assert.Equal(2, order[2]);
            Assert.Equal(new[] { 1, 3, 5 }, order.Skip(3).OrderBy(id => id));
            // Index 2 holds the step built from "startEvent", so it deserializes to the StartEvent
            // subclass and keeps its name.
            Assert.IsType<StartEvent>(steps[2]);
            Assert.Equal("startEvent", steps[2].Name);
        }
    }
}
