/*
 * Runs the routing engine's start against a seeded process and checks what it saves. The first
 * test maps a trigger form to the start step and adds a review step, a FullName variable, an
 * attachment and the start-to-review transition. It then backs the request up to a file, routes it
 * synchronously and reads the results through a new context. The second test saves two steps,
 * adding start second, and checks that GetFirstStep picks the one flagged as first. Rows get their
 * ids only from SaveChanges, so saves come between rows and the rows that copy their ids.
 */
using System;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>A trigger form starts its process: the process's start step, and the submission the routing engine keeps.</summary>
    public class FormStartTests : QueryServicesTestBase
    {
        [Fact]
        public void TheRoutingEngineKeepsTheTriggerFormsSubmissionWithItsValuesAsTheInstancesFirst()
        {
            var initiator = User("initiator", "user", "u");
            var db = app.GetPersistenceContext();
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, is_activated = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow } };
            var start = new cf_bp_steps { name = "start", cf_bp_processes = process, step_type = "startEvent", is_firststep = 1, definition_json = "{\"__type\":\"startEvent\"}" };
            var review = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask", definition_json = "{\"__type\":\"userTask\",\"name\":\"Review\"}" };
            var form = new cf_forms { name = "form" + tag, is_triggerform = 1, date_created = DateTime.UtcNow };
            db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = start, cf_forms = form });
            db.cf_bp_steps.Add(review);
            // This save gives the process, steps and form their ids; the variable and the
            // transition copy them.
            db.SaveChanges();
            var variable = new cf_bp_dataset { attribute_name = "FullName", attribute_type = "text", process_id = process.process_id,
                member = new member { name = "FullName", parent_entity = new entity { name = "e" + tag, @namespace = "ns" } } };
            db.cf_bp_dataset.Add(variable);
            // DbSet.Add returns the entity it was given, so receipt gets its attachment_id on the
            // next save.
            var receipt = db.cf_bp_attachment_data.Add(new cf_bp_attachment_data { file_name = "receipt" + tag + ".txt", attachment = new byte[] { 1 } });
            db.SaveChanges();
            db.cf_bp_transitions.Add(new cf_bp_transitions { process_id = process.process_id, source_step_id = start.step_id, target_step_id = review.step_id });
            db.SaveChanges();
            // The unique id links the request, its backup file and the submission the engine
            // saves.
            var uniqueId = Guid.NewGuid();
            // Two values for the same variable: the name at the default repeat id, and the receipt
            // as a doc at repeat 1 whose value is the attachment id as text.
            var request = new RoutingRequestParameters
            {
                ProcessId = process.process_id, CurrentLogonUser = initiator.user_id, FormsHost = "http://forms",
                ProcessDataSet = new SubmissionDataSet
                {
                    HeaderData = new SubmissionHeaderData { Action = "Submit", SubmissionUniqueId = uniqueId.ToString(), UserId = initiator.user_id },
                    AttributeDataSet = new[] { new SubmissionAttributeData { AttributeId = variable.attribute_id, Value = "Ann " + tag },
                        new SubmissionAttributeData { AttributeId = variable.attribute_id, RepeatId = 1, Type = "doc", Value = receipt.attachment_id.ToString() } }
                }
            };
            // the web application's backup of the request, which the engine's start would route again while it is there
            RoutingRequestToFile.WriteRoutingRequestToFile(request, true);

            // Routing runs on a task with the routing engine's app context and is waited for, so
            // its rows exist before the checks.
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() => new RoutingEngineService().StartRouting_Sync(request)).Wait();
            // After the run there is no routing error file for this unique id.
            Assert.False(System.IO.File.Exists(RoutingRequestToFile.GetRoutingErrorFilePath(uniqueId.ToString(), false)));

            using (var check = StandInDatabase.Context())
            {
                // Single requires the start to have made exactly one main instance for the
                // process.
                var instance = check.cf_bp_main_instances.Single(m => m.process_id == process.process_id);
                var submission = check.cf_submissions.OfType<cf_form_submissions>().Single(s => s.unique_id == uniqueId);
                Assert.Equal(instance.bp_instance_id, submission.bp_instance_id);
                Assert.Equal(form.form_id, submission.form_id);
                Assert.Equal(2, submission.status);
                // Ordering by repeat_id puts the name's value first and the receipt, at repeat 1,
                // second.
                var values = check.cf_bp_data.Where(d => d.submission_id == submission.submission_id).OrderBy(d => d.repeat_id).ToList();
                Assert.Equal("Ann " + tag, values[0].value);
                // The receipt's data row links to the attachment row, whose file name identifies
                // it.
                Assert.Equal("receipt" + tag + ".txt", values[1].cf_bp_attachment_data.Single().file_name);
                // the routing data names the initiator by the SID that the form pages read (dataset/_initiator_sid)
                Assert.Equal(initiator.sid, (string)new RoutingXMLGenerator(app).PrepareRoutingXMLString(instance.bp_instance_id, XMLListingMode.Default).Root.Element("_initiator_sid"));
            }
        }

        [Fact]
        public void AProcessFindsItsFirstStepAmongItsSteps()
        {
            int processId;
            using (var db = StandInDatabase.Context())
            {
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                db.cf_bp_processes.Add(process);
                db.SaveChanges();
                // review is added before start, so insertion order alone does not put start first.
                db.cf_bp_steps.Add(new cf_bp_steps { name = "review", process_id = process.process_id, step_type = "userTask" });
                db.cf_bp_steps.Add(new cf_bp_steps { name = "start", process_id = process.process_id, step_type = "startEvent", is_firststep = 1 });
                db.SaveChanges();
                processId = process.process_id;
            }

            // A second context reads the process and its steps as saved.
            using (var db = StandInDatabase.Context())
            {
                Assert.Equal("start", cf_bp_steps.GetFirstStep(db.cf_bp_processes.Single(p => p.process_id == processId)).name);
            }
        }
    }
}
