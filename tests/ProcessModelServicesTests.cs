using System.Linq;
using E_Forms.WebApi.Version1.QueryServices;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The routing objects of a process through the Web API's query parameters and services (001).</summary>
    public class ProcessModelServicesTests
    {
        /// <summary>The business-process query parameters as the Web API builds them from its query string.</summary>
        static BusinessProcessQueryParameters Parameters(string routingObjectMode, string stepFields, string transitionFields, string nonExecutableMode)
        {
            return new BusinessProcessQueryParameters("all", "all", "all", "all", routingObjectMode, stepFields, transitionFields,
                "none", null, "none", null, "none", null, "none", "none", "hide", "admin", "both", "none", null,
                "none", null, "none", null, nonExecutableMode, "all", "all");
        }

        [Fact]
        public void ListsTheStepsTransitionsAndObjectsOfAProcessWithTheSelectedFields()
        {
            var steps = new[] { new cf_bp_steps { step_id = 3, process_id = 7, name = "Approve", step_type = "userTask", definition_json = "{}" } };
            var transitions = new[] { new cf_bp_transitions { id = 1, process_id = 7, source_step_id = 2, target_step_id = 3, name = "go", priority = "2" } };
            var objects = new[] { new cf_bp_non_executables { object_id = 9, process_id = 7, definition_json = "{\"text\":\"note\"}" } };
            var reminders = new[] { new cf_bp_task_reminders { reminder_id = 1, process_id = 7 }, new cf_bp_task_reminders { reminder_id = 2, process_id = 7, is_deleted = true } };

            var routing = new RoutingObjectServices(Parameters("all", "id,stepType", "name,priority", "all").ProcessQueryParameters)
                .Get(steps, transitions, objects, reminders);

            var step = routing.StepList.Single();
            Assert.Equal(3, step.Id);
            Assert.Equal("userTask", step.StepType);
            Assert.Equal("__NA", step.DefinitionJson);
            var transition = routing.TransitionList.Single();
            Assert.Equal("go", transition.Name);
            Assert.Equal(2, transition.Priority);
            Assert.Equal(0, transition.TargetStepId);
            Assert.Equal(9, routing.NonExecutableList.Single().ObjectId);
            Assert.Equal(1, routing.TaskReminderList.Single().Id);

            // routing objects "none" lists nothing; "step" lists the steps only
            Assert.Null(new RoutingObjectServices(Parameters("none", "all", "all", "none").ProcessQueryParameters).Get(steps, transitions, objects, reminders));
            var stepsOnly = new RoutingObjectServices(Parameters("step", "all", "all", "none").ProcessQueryParameters).Get(steps, transitions, objects, reminders);
            Assert.Single(stepsOnly.StepList);
            Assert.Empty(stepsOnly.TransitionList);
            Assert.Empty(stepsOnly.NonExecutableList);
        }
    }
}
