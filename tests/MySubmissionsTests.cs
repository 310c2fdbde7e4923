/*
 * Checks the My Submissions page model against the database from StandInDatabase.Context(). Two
 * submissions share one snapshot, step and process but differ in created_by. Only the one created
 * by the requested user is listed. Its form name comes through the step's form mapping, and it
 * also shows the step name as Status and its comment.
 */
using System;
using System.Linq;
using E_Forms.Models.ViewModels.Form;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>My Submissions: the raw T-SQL of the page's model, evaluated by the database stand-in.</summary>
    public class MySubmissionsTests
    {
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void TheUsersSubmissionsAreListedWithTheirFormAndStep()
        {
            using (var db = StandInDatabase.Context())
            {
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                var step = new cf_bp_steps { name = "Request step " + tag, cf_bp_processes = process, step_type = "startEvent" };
                var form = new cf_forms { name = "Leave " + tag, date_created = DateTime.UtcNow };
                db.cf_bp_step_form_mapping.Add(new cf_bp_step_form_mapping { cf_bp_steps = step, cf_forms = form });
                // Saving first assigns step_id and process_id, which the submissions then copy as
                // plain ids.
                db.SaveChanges();
                var snapshot = new cf_user_snapshot { sid = "S-" + tag, username = "ann" + tag };
                db.cf_submissions.Add(new cf_form_submissions { created_by = "ann" + tag, date_created = DateTime.UtcNow, action = "Submit", comment = "first",
                    cf_user_snapshot = snapshot, step_id = step.step_id, process_id = process.process_id });
                db.cf_submissions.Add(new cf_form_submissions { created_by = "bob" + tag, date_created = DateTime.UtcNow, action = "Submit",
                    cf_user_snapshot = snapshot, step_id = step.step_id, process_id = process.process_id });
                db.SaveChanges();
            }

            // The page is built for one username with sort name_asc, so the submission created
            // under the other name must not be listed.
            var page = new MySubmissions("ann" + tag, "name_asc");

            var listed = Assert.Single(page.ListUS);
            Assert.Equal("Leave " + tag, listed.FormName);
            Assert.Equal("Request step " + tag, listed.Status);
            Assert.Equal("first", listed.Comment);
        }
    }
}
