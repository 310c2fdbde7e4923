/*
 * Runs the Web API's query services over entity objects built in memory and checks what they list
 * for each selected mode and field set. Each service takes its mode and field selections as
 * strings. "None" yields null, and a field list limits which values are filled. Unselected values
 * come back as "__NA", 0 or null, depending on the service and the type. Only the field test saves
 * to the database, because the formula listing returns ids that exist only after the save.
 */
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
            // Only the routing-object mode, the step and transition field lists and the
            // non-executable mode vary. The other positional arguments are the same for every
            // test.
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

            // Step fields id,stepType leave DefinitionJson as "__NA".
            var step = routing.StepList.Single();
            Assert.Equal(3, step.Id);
            Assert.Equal("userTask", step.StepType);
            Assert.Equal("__NA", step.DefinitionJson);
            // Transition fields name,priority turn the priority string "2" into the number 2 and
            // leave TargetStepId at 0.
            var transition = routing.TransitionList.Single();
            Assert.Equal("go", transition.Name);
            Assert.Equal(2, transition.Priority);
            Assert.Equal(0, transition.TargetStepId);
            // The reminder marked deleted, id 2, is left out.
            Assert.Equal(9, routing.NonExecutableList.Single().ObjectId);
            Assert.Equal(1, routing.TaskReminderList.Single().Id);

            // routing objects "none" lists nothing; "step" lists the steps only
            Assert.Null(new RoutingObjectServices(Parameters("none", "all", "all", "none").ProcessQueryParameters).Get(steps, transitions, objects, reminders));
            // Mode "step" still gives transition and object lists, but empty ones rather than
            // null.
            var stepsOnly = new RoutingObjectServices(Parameters("step", "all", "all", "none").ProcessQueryParameters).Get(steps, transitions, objects, reminders);
            Assert.Single(stepsOnly.StepList);
            Assert.Empty(stepsOnly.TransitionList);
            Assert.Empty(stepsOnly.NonExecutableList);
        }

        [Fact]
        public void ListsTheRulesOfAFormWithTheirTargetsCriteriaAndValidationRequirement()
        {
            var rule = new cf_rules { rule_id = 4, num = 2, @operator = "all", criteria_expression = "1 and 2", is_disabled = true };
            rule.cf_rule_target.Add(new cf_rule_target { field_id = 8, action = "validate", position = 1, validation_type = "range", validation_requirement = "{\"min\":1,\"max\":9}" });
            rule.cf_rule_target.Add(new cf_rule_target { field_id = 9, action = "show", position = 2, validation_requirement = "not json" });
            rule.cf_rule_criterion.Add(new cf_rule_criterion { field_id = 7, @operator = "is", answer = "yes", position = 1, type = "field" });

            // The rule's num becomes its Position.
            var listed = new FieldRuleServices("all").Get(new[] { rule }).Single();

            Assert.Equal(4, listed.Id);
            Assert.Equal(2, listed.Position);
            Assert.Equal("1 and 2", listed.CriteriaExpression);
            Assert.True(listed.IsDisabled);
            // The range target's requirement JSON is parsed, so max comes back as the long 9. The
            // "not json" requirement gives null rather than an error.
            var validated = listed.RuleTargets.Single(t => t.TargetFieldId == 8);
            Assert.Equal(9L, validated.ValidationRequirement["max"]);
            Assert.Null(listed.RuleTargets.Single(t => t.TargetFieldId == 9).ValidationRequirement);
            // The criterion's answer is exposed as Condition.
            Assert.Equal("yes", listed.RuleCriteria.Single().Condition);
            Assert.Null(new FieldRuleServices("none").Get(new[] { rule }));
        }

        [Fact]
        public void ListsTheLookupRulesOfAFormWithTheirDataSourceAndTokens()
        {
            var table = new cf_external_dbtables { datasource_id = 3, table_name = "Customers", allow_offline = 1,
                cf_external_databases = new cf_external_databases { sql_server = "db.example", sql_database = "crm", user_account = "reader" } };
            var rule = new cf_lookup_rules { lookup_rule_id = 5, position = 1, sort_by = "Name", IsSortAscending = true, cf_external_datasources = table };
            rule.cf_lookup_tokens.Add(new cf_lookup_tokens { token_type = "F", external_datasource_column = "Name", position = 1 });
            rule.cf_lookup_tokens.Add(new cf_lookup_tokens { token_type = "S", external_datasource_column = "Id", position = 2 });

            // Rule fields id,sortBy leave IsSortAscending null, though it is true. Database fields
            // tableName,database leave Server null.
            var listed = new LookupRuleServices("all", "id,sortBy", "tableName,database", "externalColumn", "all").Get(new[] { rule }).Single();

            Assert.Equal(5, listed.LookupRuleID);
            Assert.Equal("Name", listed.SortBy);
            Assert.Null(listed.IsSortAscending);
            Assert.Equal("Customers", listed.ExternalDatabase.TableName);
            Assert.Equal("crm", listed.ExternalDatabase.Database);
            Assert.Null(listed.ExternalDatabase.Server);
            // Of the two tokens, only the "F" one is listed, with its external column.
            Assert.Equal("Name", listed.TokenMatches.Single().ExternalColumn);
            Assert.Null(new LookupRuleServices("none", "all", "all", "all", "all").Get(new[] { rule }));
        }

        [Fact]
        public void ListsTheFieldsOfAFormWithTheSelectedFieldsAndTheirFormulas()
        {
            var form = new cf_forms { name = "order", date_created = System.DateTime.UtcNow };
            var process = new cf_bp_processes { process_name = "order", is_global = 1, cf_business_processes = new cf_business_processes { name = "order", pm_date_updated = System.DateTime.UtcNow } };
            process.cf_forms.Add(form);
            var entity = new entity { name = "Order" };
            // Local helpers: each field's dataset is also added to the process, and its
            // member_path is the variable's name.
            member Variable(string name) => new member { name = name, parent_entity = entity };
            cf_fields Field(string label, int position, member variable)
            {
                var dataset = new cf_bp_dataset { member = variable, member_path = variable.name };
                process.cf_bp_dataset.Add(dataset);
                return new cf_fields { label = label, position = position, type = "number", cf_forms = form, cf_bp_dataset = dataset };
            }
            member qty = Variable("Qty"), price = Variable("Price"), rate = Variable("Rate");
            cf_fields qtyField = Field("Quantity", 2, qty), priceField = Field("Price", 1, price), totalField = Field("Total", 3, Variable("Total"));
            // The formula's operands are Qty, Price and Rate; only the first two are bound to
            // fields.
            var formula = new field_typed_formula { expression = "=Qty * Price * Rate", parsed_expression = "x", order = "0000" };
            formula.operands.Add(qty); formula.operands.Add(price); formula.operands.Add(rate);
            totalField.field_typed_formula = formula;
            var app = E_Forms.Infrastructure.FormsAppContext.Current;
            var db = app.GetPersistenceContext();
            db.cf_bp_processes.Add(process);
            db.cf_fields.Add(qtyField); db.cf_fields.Add(priceField); db.cf_fields.Add(totalField);
            // Saving gives the field and member ids that the formula listing returns.
            db.SaveChanges();
            var fields = new[] { qtyField, priceField, totalField };

            var listed = new FieldServices("all", "id,label,attributeMapped").Get(fields);

            // Fields are listed by position: Price 1, Quantity 2, Total 3. Helptext is not
            // selected, so it is "__NA". attributeMapped fills the member's name and its parent
            // entity's name.
            Assert.Equal(new[] { "Price", "Quantity", "Total" }, listed.Select(f => f.Label));
            Assert.Equal("__NA", listed[0].Helptext);
            Assert.Equal("Price", listed[0].MemberName);
            Assert.Equal("Order", listed[0].MemberParentName);
            Assert.Null(new FieldServices("none", "all").Get(fields));

            // Operands bound to fields become trigger fields. Rate is bound to none, so it is
            // listed as a dataset operand by member id, and no error type is set.
            var total = new FieldServices("all", "all").GetFormulas(fields).Single();
            Assert.Equal(totalField.field_id, total.PopulatedField);
            Assert.Equal(new[] { qtyField.field_id, priceField.field_id }.OrderBy(i => i), total.TriggerFields.OrderBy(i => i));
            Assert.Equal(new[] { rate.id }, total.DatasetOperands);
            Assert.Null(total.ErrorType);
        }
    }
}
