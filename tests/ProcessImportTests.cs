/*
 * Checks a business process after it has been exported and read back. The checks cover the
 * approvers, teams, webhooks and reports in the file that need attention, the waiting instances
 * that sit in steps the file dropped, and the import handler writing the process either as a new
 * copy or over the existing one. Process builds and saves the process, and ExportedFile
 * round-trips it through the data-contract serializer. Current, Export and Post drive the HTTP
 * handlers by setting HttpContext.Current to a hand-built context for a given user. The two import
 * tests call the handlers inside HostedRequest.Run and check the database through a new
 * LFFormsEntities context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using E_Forms.Handlers;
using E_Forms.Infrastructure;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The import's checks of a process file, as the process export wrote it, against this installation.</summary>
    public class ProcessImportTests : QueryServicesTestBase
    {
        /// <summary>
        /// Builds and saves a business process with one global process. The process holds a user
        /// task per given name, each with an approver sid made from "S-gone" and the tag, an extra
        /// team step when teamId is positive, and a webhook service task. The team step is given no
        /// unique_id.
        /// </summary>
        private cf_business_processes Process(int teamId, params string[] stepNames)
        {
            var process = new cf_bp_processes { process_name = "main" + tag, is_global = 1 };
            var bp = new cf_business_processes { name = "bp" + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow, unique_id = Guid.NewGuid() };
            bp.cf_bp_processes.Add(process);
            foreach (var name in stepNames)
            {
                process.cf_bp_steps.Add(new cf_bp_steps { name = name, step_type = "userTask", unique_id = Guid.NewGuid(),
                    definition_json = "{\"__type\":\"userTask\",\"id\":\"" + name + "\",\"name\":\"" + name + "\",\"approver\":[{\"tp\":\"u\",\"vl\":\"S-gone" + tag + "\",\"dn\":\"gone\"}]}" });
            }
            if (teamId > 0)
            {
                process.cf_bp_steps.Add(new cf_bp_steps { name = "by team", step_type = "userTask",
                    definition_json = "{\"__type\":\"userTask\",\"id\":\"t\",\"name\":\"by team\",\"teamEnabled\":true,\"teamId\":" + teamId + "}" });
            }
            process.cf_bp_steps.Add(new cf_bp_steps { name = "hook", step_type = "serviceTask", step_sub_type = "webhook", unique_id = Guid.NewGuid(),
                definition_json = "{\"__type\":\"serviceTask\",\"id\":\"hook\",\"name\":\"hook\",\"service\":{\"__type\":\"webhookService\",\"url\":\"not an address\"}}" });
            app.GetPersistenceContext().cf_business_processes.Add(bp);
            app.GetPersistenceContext().SaveChanges();
            return bp;
        }

        /// <summary>The process as the export handler writes it to its file and the import reads it back.</summary>
        private BusinessProcess ExportedFile(cf_business_processes bp)
        {
            // GetDataFromDb loads the business process by id, with a dictionary that maps each of
            // its process ids to a null list.
            var exported = new BusinessProcess { _AppContext = app };
            exported.GetDataFromDb(bp.bp_id, true, bp.cf_bp_processes.ToDictionary(p => p.process_id, p => (List<int>)null), false, true);
            var ms = new MemoryStream();
            // Writing and reading back through the serializer means the checks run on the object
            // the file yields, not on the one loaded from the database.
            new DataContractSerializer(typeof(BusinessProcess)).WriteObject(ms, exported);
            ms.Position = 0;
            return (BusinessProcess)new DataContractSerializer(typeof(BusinessProcess)).ReadObject(ms);
        }

        [Fact]
        public void AnExportedProcessIsCheckedForItsUnknownUsersAndWebhooks()
        {
            var team = Team("team");
            // The process gets a team step that uses an existing team's id, plus one user task
            // named review.
            var bp = Process(team.id, "review");
            var viewer = User("viewer", "user", "s");
            // A report on the business process, with a security row for the viewer, is exported
            // with the process, and its users are written by sid.
            var report = new cf_view_profile_by_bp { view_name = "report" + tag, unique_id = Guid.NewGuid() };
            report.cf_business_processes.Add(bp);
            report.cf_view_security.Add(new cf_view_security { user_group_id = viewer.user_id, type = 0 });
            app.GetPersistenceContext().cf_view_profile_by_bp.Add(report);
            app.GetPersistenceContext().SaveChanges();
            var file = ExportedFile(bp);
            // The export keeps the business process's unique id and the webhook step's subtype.
            Assert.Equal(bp.unique_id, file.UniqueId);
            Assert.Equal("webhook", file.Processes.Single().Steps.Single(s => s.Name == "hook").StepSubtype);

            // The approver's sid is listed with the places it is used: the step name, a colon,
            // then the approver label from the resources.
            var users = BusinessProcessValidatorHelper.Instance.GetAllUsersToUpdate(file);
            var gone = users.Item1.Single(u => u.Sid == "S-gone" + tag);
            Assert.Equal("review: " + FormsResource.Properties.Resources.STR_APPROVER, gone.usedPlace.Single());

            // The team exists in this installation, so the first list is empty, the count is 1 and
            // the fourth item holds the team.
            var teams = BusinessProcessValidatorHelper.Instance.GetAllTeamsToUpdate(file);
            Assert.Empty(teams.Item1);
            Assert.Equal(1, teams.Item2);
            Assert.Equal(team.id, teams.Item4.Single().Id);

            // The webhook is reported with its URL exactly as written and the names of the tasks
            // that call it.
            var webhooks = BusinessProcessValidatorHelper.Instance.GetWebHook(file);
            Assert.Equal("not an address", webhooks.Item1.Single().Url);
            Assert.Equal("hook", webhooks.Item1.Single().TaskNames.Single());
            Assert.Equal(0, webhooks.Item2);

            Assert.Equal(viewer.sid, file.Processes.Single().Reports.Single().Users.Single().vl);
            // With null as the second argument, the report is listed by its unique id and has no
            // match.
            var reports = BusinessProcessValidatorHelper.Instance.GetReportListToUpdate(file, null);
            Assert.Equal(report.unique_id, reports.Item2.Single().UniqueId);
            Assert.False(reports.Item2.Single().HasMatch);
        }

        [Fact]
        public void InstancesWaitingInAStepTheFileNoLongerHasAreListed()
        {
            var bp = Process(0, "review", "approve");
            var process = bp.cf_bp_processes.Single();
            var approve = process.cf_bp_steps.Single(s => s.name == "approve");
            // An active main instance is added; a worker instance waiting in approve is added
            // after the save.
            var main = new cf_bp_main_instances { title = "waiting", status = (int)MainInstanceStatus.Active, cf_user_snapshot = new cf_user_snapshot { username = "u" + tag, sid = "u" + tag } };
            process.cf_bp_main_instances.Add(main);
            // The main instance is saved first so that its bp_instance_id exists for the worker
            // instance.
            app.GetPersistenceContext().SaveChanges();
            app.GetPersistenceContext().cf_bp_worker_instances.Add(new cf_bp_worker_instances { bp_instance_id = main.bp_instance_id, current_process_id = process.process_id, current_step_id = approve.step_id, status = RoutingInstanceStatus.Waiting });
            app.GetPersistenceContext().SaveChanges();
            var file = ExportedFile(bp);
            // Approve is dropped from the read-back file, not from the database, so the waiting
            // instance points at a step the file lacks.
            file.Processes.Single().Steps.RemoveAll(s => s.Name == "approve");

            // The request supplies the host and application path that the instance URL is built
            // from, as the asserted URL shows.
            var http = WebRequest.Begin(null, "http://localhost/Forms/Handlers/BusinessProcessValidator.ashx");
            try
            {
                var missing = BusinessProcessValidatorHelper.Instance.GetMissingSteps(http.Request, bp, file);
                var step = missing.Item1.Single();
                Assert.Equal(main.bp_instance_id, step.InstanceId);
                Assert.Equal("approve", step.StepName);
                Assert.Equal(approve.unique_id, step.StepGuid);
                Assert.Equal("http://localhost/Forms/Home/ProcessMonitoring#/monitoring/instances/all/" + main.bp_instance_id, step.InstanceUrl);
            }
            finally
            {
                // HttpContext.Current is static, so it is cleared even when an assertion fails;
                // this keeps the request away from later tests.
                HttpContext.Current = null;
            }
        }

        /// <summary>The current request of <paramref name="user"/> to the handler's page, as ASP.NET makes it for the handler.</summary>
        private HttpContext Current(cf_users user, string page, string query, TextWriter output, string contentType = null, byte[] body = null)
        {
            var context = new HttpContext(new HostedRequest(page, query, output, contentType, body));
            // The identity carries the user's name, a new random string, the sid, the tenant and
            // the user id, with no roles.
            context.User = new System.Security.Principal.GenericPrincipal(new ObnevioIdentity(user.username, Guid.NewGuid().ToString(), user.sid, tenant.tenant_id, user.user_id), new string[0]);
            context.ApplicationInstance = new HttpApplication();
            // The context is also made HttpContext.Current, so handler code that reads the static
            // sees this user.
            return HttpContext.Current = context;
        }

        /// <summary>The database's upgrade step, as a new installation has it (the export writes it, the import reads it).</summary>
        private void UpgradeStep()
        {
            var db = app.GetPersistenceContext();
            // The option is added only when no tenant-0 row exists, so repeated runs add at most
            // one row. It is only added to the context here, not saved.
            if (!db.cf_options.Any(o => o.option_name == "FORMS_UPGRADE_STEP" && o.tenant_id == 0))
            {
                db.cf_options.Add(new cf_options { option_name = "FORMS_UPGRADE_STEP", option_value = "659", tenant_id = 0 });
            }
        }

        /// <summary>The process file the export handler gives the user for the business process.</summary>
        private string Export(cf_users user, cf_business_processes bp)
        {
            var output = new StringWriter();
            HttpContext download = Current(user, "Handlers/BusinessProcessExport.ashx", "BusinessProcessId=" + bp.bp_id + "&IncludeBP=true", output);
            // The handler writes its file into the StringWriter.
            new BusinessProcessExport().ProcessRequest(download);
            // Flush pushes the buffered response into the writer before it is read.
            download.Response.Flush();
            return output.ToString();
        }

        /// <summary>Posts the file to the handler (with the anti-forgery tokens of the user's page); its answer.</summary>
        private string Post(cf_users user, IHttpHandler handler, string page, byte[] file, string query = "")
        {
            // This first context for the user lets AntiForgery make a cookie and form token pair
            // before the posting context exists.
            Current(user, page, "", new StringWriter());
            string cookieToken, formToken;
            System.Web.Helpers.AntiForgery.GetTokens(null, out cookieToken, out formToken);
            const string boundary = "----import";
            var body = new MemoryStream();
            // The multipart body has the form token as a field, the file as an upload named
            // process.xml, and ends with the closing boundary with its two trailing dashes.
            var head = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"__RequestVerificationToken\"\r\n\r\n" + formToken
                + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"process.xml\"\r\nContent-Type: text/xml\r\n\r\n");
            body.Write(head, 0, head.Length);
            body.Write(file, 0, file.Length);
            var tail = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(tail, 0, tail.Length);
            var output = new StringWriter();
            // The second context carries the body, with the boundary named in its content type.
            HttpContext post = Current(user, page, query, output, "multipart/form-data; boundary=" + boundary, body.ToArray());
            // The cookie token goes in as the anti-forgery cookie, so it pairs with the form token
            // in the body.
            post.Request.Cookies.Add(new HttpCookie(System.Web.Helpers.AntiForgeryConfig.CookieName, cookieToken));
            handler.ProcessRequest(post);
            post.Response.Flush();
            return output.ToString();
        }

        [Fact]
        public void AnExportedProcessIsImportedAsANewProcessWithItsStepsTransitionsAndForm()
        {
            var admin = User("importer", "system administrator", "s");
            var db0 = app.GetPersistenceContext();
            // Makes sure the upgrade option and an admin role of type "b" exist, adding each only
            // when it is missing.
            UpgradeStep();
            if (!db0.cf_roles.Any(r => r.lowered_role_name == "admin" && r.role_type == "b"))
            {
                db0.cf_roles.Add(new cf_roles { role_name = "Admin", lowered_role_name = "admin", role_type = "b" });
            }
            var bp = Process(0, "review");
            var process = bp.cf_bp_processes.Single();
            var review = process.cf_bp_steps.Single(s => s.name == "review");
            // A start event marked as first step, which a transition later links to review.
            var start = new cf_bp_steps { name = "start", step_type = "startEvent", unique_id = Guid.NewGuid(), is_firststep = 1, definition_json = "{\"__type\":\"startEvent\",\"id\":\"start\"}" };
            process.cf_bp_steps.Add(start);
            var form = new cf_forms { name = "form" + tag, date_created = DateTime.UtcNow, unique_id = Guid.NewGuid() };
            // its fields bound to variables: members of the process's starting entity
            process.starting_entity = new entity { name = "", @namespace = tenant.tenant_id.ToString(), type = entity_type.ProcessDefault, tenant = tenant, top_level_process = process };
            // Adds two fields, text and number, each bound through a section attribute to a new
            // member. Position is Count + 1, so 1 and then 2. Date range, currency and extension
            // settings are filled so that their copying can be checked.
            foreach (var variable in new[] { Tuple.Create("Employee", "text", primitive_type.text), Tuple.Create("Amount", "number", primitive_type.@int) })
            {
                var member = new member { name = variable.Item1, display_name = variable.Item1, member_type_id = (int)variable.Item3, parent_entity = process.starting_entity };
                form.cf_fields.Add(new cf_fields { label = variable.Item1, type = variable.Item2, position = form.cf_fields.Count + 1, range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow, currency_format = "EUR", file_extensions = "pdf",
                    cf_bp_dataset = new cf_bp_section_attributes { attribute_name = "attr" + variable.Item1, attribute_type = variable.Item2, process_id = process.process_id, member = member } });
            }
            process.cf_forms.Add(form);
            review.cf_bp_step_form_mapping = new cf_bp_step_form_mapping { cf_forms = form };
            app.GetPersistenceContext().SaveChanges();
            // Steps get their ids on the save above, and the transition needs those ids, so it is
            // added only after that save.
            process.cf_bp_transitions.Add(new cf_bp_transitions { source_step_id = start.step_id, target_step_id = review.step_id, name = "go" });
            app.GetPersistenceContext().SaveChanges();

            HostedRequest.Run(() =>
            {
                string exported = Export(admin, bp);
                byte[] file = System.Text.Encoding.UTF8.GetBytes(exported);
                Assert.Contains("<businessprocess", exported);

                // the process is still here: the importer offers to overwrite it; as a new process (keepguids off) it is written anew
                string offer = Post(admin, new BusinessProcessImporter(), "Handlers/BusinessProcessImporter.ashx", file);
                // The first answer is checked only for the existingBpFound flag; the second
                // answer's id is the new business process's.
                Assert.Contains("\"existingBpFound\":true", offer);
                string answer = Post(admin, new BusinessProcessImporter(), "Handlers/BusinessProcessImporter.ashx", file, "keepguids=false");
                int newId = (int)Newtonsoft.Json.Linq.JObject.Parse(answer)["id"];

                // A new context reads the stored rows, not the objects the handler's context
                // holds.
                using (var db = new LFFormsEntities())
                {
                    var copy = db.cf_business_processes.Single(b => b.bp_id == newId);
                    // The business process gets a new id and unique id. The review step gets a new
                    // step id but keeps its unique id.
                    Assert.NotEqual(bp.bp_id, copy.bp_id);
                    Assert.NotEqual(bp.unique_id, copy.unique_id);
                    var newProcess = copy.cf_bp_processes.Single(p => p.is_deleted == 0);
                    var newReview = newProcess.cf_bp_steps.Single(s => s.name == "review");
                    var newStart = newProcess.cf_bp_steps.Single(s => s.name == "start");
                    Assert.NotEqual(review.step_id, newReview.step_id);
                    Assert.Equal(review.unique_id, newReview.unique_id);
                    // The single transition points at the new start and review steps, so the step
                    // ids were remapped.
                    var transition = newProcess.cf_bp_transitions.Single();
                    Assert.Equal(newStart.step_id, transition.source_step_id);
                    Assert.Equal(newReview.step_id, transition.target_step_id);
                    // The form is copied under a new id and keeps its fields' labels.
                    var newForm = newReview.cf_bp_step_form_mapping.cf_forms;
                    Assert.NotEqual(form.form_id, newForm.form_id);
                    Assert.Equal("Amount", newForm.cf_fields.Single(f => f.type == "number").label);
                    // its variables, members of its own starting entity, and its fields' settings after the variable
                    var fields = newForm.cf_fields.Where(f => f.type != "pagebreak").OrderBy(f => f.position).ToList();
                    var variables = fields.Select(f => f.cf_bp_dataset).ToList();
                    Assert.All(fields, f => Assert.Equal("EUR/pdf", f.currency_format + "/" + f.file_extensions));
                    Assert.Equal(new[] { "attrEmployee", "attrAmount" }, variables.Select(d => d.attribute_name));
                    Assert.Equal(new[] { "Employee", "Amount" }, variables.Select(d => d.member.name));
                    // Each field's MemberPath is its variable's member id written as a string.
                    Assert.Equal(variables.Select(d => d.member_id.ToString()), fields.Select(f => f.MemberPath));
                    Assert.Equal(new[] { (int)primitive_type.text, (int)primitive_type.@int }, variables.Select(d => d.member.member_type_id));
                    Assert.All(variables, d => Assert.Same(newProcess.starting_entity, d.member.parent_entity));
                    Assert.Equal(newProcess.process_id, newProcess.starting_entity.top_level_process.process_id);
                    // The copy has its own starting entity, whose top-level process is the new
                    // process.
                    Assert.NotEqual(process.start_entity_id, newProcess.start_entity_id);
                    // The importing user gets a role row applied to the new business process.
                    Assert.Contains(db.cf_users_in_role.ToList(), r => r.user_id == admin.user_id && r.bizprocess_applied == newId);
                }

                // a file that is no process file is refused
                Assert.Contains("FORM_FILE_UPLOAD_FAIL",
                    Post(admin, new BusinessProcessValidator(), "Handlers/BusinessProcessValidator.ashx", System.Text.Encoding.UTF8.GetBytes("<businessprocess xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"/>")));
            });
        }

        [Fact]
        public void AFileMarkedToOverrideReplacesTheProcessAndMovesItsRunningTaskToTheStepThatReplacedItsStep()
        {
            var admin = User("overrider", "system administrator", "s");
            var db = app.GetPersistenceContext();
            UpgradeStep();
            // Two user tasks; review gets a form that is also added to the process's forms.
            var bp = Process(0, "review", "approve");
            var process = bp.cf_bp_processes.Single();
            var review = process.cf_bp_steps.Single(s => s.name == "review");
            review.cf_bp_step_form_mapping = new cf_bp_step_form_mapping { cf_forms = new cf_forms { name = "form" + tag, date_created = DateTime.UtcNow, unique_id = Guid.NewGuid() } };
            process.cf_forms.Add(review.cf_bp_step_form_mapping.cf_forms);
            var main = new cf_bp_main_instances { title = "running", status = (int)MainInstanceStatus.Active, cf_user_snapshot = new cf_user_snapshot { username = "u" + tag, sid = "u" + tag } };
            process.cf_bp_main_instances.Add(main);
            // Saving before the task is created gives it the instance and step ids it refers to.
            db.SaveChanges();
            var task = new cf_bp_worker_instances { bp_instance_id = main.bp_instance_id, current_process_id = process.process_id, current_step_id = review.step_id, status = RoutingInstanceStatus.Waiting };
            db.cf_bp_worker_instances.Add(task);
            db.SaveChanges();

            HostedRequest.Run(() =>
            {
                // Adding override="true" to the root element marks the file to replace the
                // process, and the answer carries the same business process id.
                byte[] file = System.Text.Encoding.UTF8.GetBytes(Export(admin, bp).Replace("<businessprocess ", "<businessprocess override=\"true\" "));

                string answer = Post(admin, new BusinessProcessImporter(), "Handlers/BusinessProcessImporter.ashx", file);
                Assert.Equal(bp.bp_id, (int)Newtonsoft.Json.Linq.JObject.Parse(answer)["id"]);
            });

            // The check runs after Run, with its own context, so it reads the stored rows.
            using (var check = new LFFormsEntities())
            {
                var processes = check.cf_bp_processes.Where(p => p.bp_id == bp.bp_id).ToList();
                // The old process and its review step are marked deleted, not removed. The one
                // undeleted process holds a new review step with the same unique id and form.
                Assert.Equal(1, processes.Single(p => p.process_id == process.process_id).is_deleted);
                var newReview = processes.Single(p => p.is_deleted == 0).cf_bp_steps.Single(s => s.name == "review");
                Assert.Equal(review.unique_id, newReview.unique_id);
                Assert.Equal("form" + tag, newReview.cf_bp_step_form_mapping.cf_forms.name);
                Assert.Equal(1, check.cf_bp_steps.Single(s => s.step_id == review.step_id).is_deleted);
                // The waiting task and its main instance now point at the new review step and its
                // process.
                var moved = check.cf_bp_worker_instances.Single(w => w.instance_id == task.instance_id);
                Assert.Equal(newReview.step_id, moved.current_step_id);
                Assert.Equal(newReview.process_id, check.cf_bp_main_instances.Single(m => m.bp_instance_id == main.bp_instance_id).process_id);
                // the business process's global process, whose start event its friendly name opens, is the written one
                Assert.Equal(newReview.process_id, check.cf_business_processes.Single(b => b.bp_id == bp.bp_id).cf_bp_processes.First(p => p.is_global == 1).process_id);
            }
        }
    }
}
