/*
 * Runs the form, theme, main-instance and custom-error repositories against the database through a
 * TestAppContext and checks their queries and deletes. Process saves a business process with one
 * global process, and Form adds an unsaved form to a process. A random eight-character tag in
 * every name keeps each test's rows apart. Deletes are checked through a fresh StandInDatabase
 * context, so the stored rows are read rather than tracked objects.
 */
using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The repositories of processes, their instances, forms and error events over the stand-in database.</summary>
    public class ProcessRepositoriesTests
    {
        private readonly TestAppContext app = new TestAppContext();
        private FormsEntities Db => app.GetPersistenceContext();
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own tag.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        private cf_bp_processes Process(out cf_business_processes bp)
        {
            bp = new cf_business_processes { name = "bp " + tag, pm_date_updated = DateTime.UtcNow };
            var main = new cf_bp_processes { process_name = "main " + tag, is_global = 1, cf_business_processes = bp };
            Db.cf_bp_processes.Add(main);
            Db.SaveChanges();
            return main;
        }

        private cf_forms Form(string name, cf_bp_processes process, bool trigger, int? themeId = null)
        {
            // The form is only added to the process; the caller saves it.
            var form = new cf_forms { name = name + tag, is_triggerform = trigger ? 1 : 0, theme_id = themeId, date_created = DateTime.UtcNow };
            process.cf_forms.Add(form);
            return form;
        }

        [Fact]
        public void StartingFormIsTheTriggerFormOfTheMainProcessAndThemeUseIsListedByProcess()
        {
            var main = Process(out var bp);
            // A non-global sub process also has a trigger form. Only the global process's trigger
            // form counts as the starting form, and an unknown id gives 0.
            var sub = new cf_bp_processes { process_name = "sub " + tag, is_global = 0, cf_business_processes = bp };
            Db.cf_bp_processes.Add(sub);
            var theme = new cf_theme { name = "theme " + tag, type = "user" };
            Db.cf_theme.Add(theme);
            Db.SaveChanges();
            Form("review", main, trigger: false, themeId: theme.id);
            var start = Form("start", main, trigger: true, themeId: theme.id);
            Form("subtrigger", sub, trigger: true);
            Db.SaveChanges();

            var forms = new FormRepository(app);
            Assert.Equal(start.form_id, forms.GetStartingForm(bp.bp_id).form_id);
            Assert.Equal(start.form_id, forms.GetStartingFormId(bp.bp_id));
            Assert.Equal(0, forms.GetStartingFormId(-1));

            // Theme use is keyed by business process name and lists the forms that use the theme;
            // the subtrigger form has no theme.
            var used = new ThemeRepository(app).findInUsedFormByTheme(theme.id);
            Assert.Equal(new[] { bp.name }, used.Keys.ToArray());
            Assert.Equal(new[] { "review" + tag, "start" + tag }, used[bp.name].OrderBy(n => n).ToArray());
        }

        [Fact]
        public void PurgingInstancesKeepsWhatItIsToldToKeep()
        {
            var main = Process(out var bp);
            var initiator = new cf_user_snapshot { username = "initiator " + tag };
            cf_bp_main_instances Instance(int status)
            {
                // Each instance gets one submission by the same initiator.
                var instance = new cf_bp_main_instances { cf_bp_processes = main, cf_user_snapshot = initiator, status = status, bp_name = bp.name };
                instance.cf_submissions.Add(new cf_submissions { date_created = DateTime.UtcNow, cf_user_snapshot = initiator });
                Db.cf_bp_main_instances.Add(instance);
                return instance;
            }
            var running = Instance(1);
            var kept = Instance(3);
            var purged = Instance(3);
            Db.SaveChanges();

            var repo = new MainInstanceRepository(app);
            // Only the status-1 instance is listed as running, while all three are listed by
            // business process. GetFirstMainInstance returns running, the first one added.
            Assert.Equal(new[] { running.bp_instance_id }, repo.GetRunningInstanceIdsByBPIds(new[] { bp.bp_id }));
            Assert.Equal(3, repo.GetMainInstanceIdsByBPIds(new[] { bp.bp_id }).Length);
            Assert.Equal(running.bp_instance_id, repo.GetFirstMainInstance(bp.bp_id).bp_instance_id);

            // Keeping analytics data keeps the instance row, marks its submission data removed and
            // its stats kept, and deletes its submissions. Keeping neither deletes the row.
            repo.DeleteMainInstances(new[] { kept.bp_instance_id }, keepAnalyticsData: true, keepSubmissionData: false);
            repo.DeleteMainInstances(new[] { purged.bp_instance_id }, false, false);

            using (var fresh = StandInDatabase.Context())
            {
                var stored = fresh.cf_bp_main_instances.Single(i => i.bp_instance_id == kept.bp_instance_id);
                Assert.True(stored.submission_data_removed);
                Assert.False(stored.stats_removed);
                Assert.False(fresh.cf_submissions.Any(s => s.bp_instance_id == kept.bp_instance_id));
                Assert.False(fresh.cf_bp_main_instances.Any(i => i.bp_instance_id == purged.bp_instance_id));
                // Another instance's submissions are untouched.
                Assert.True(fresh.cf_submissions.Any(s => s.bp_instance_id == running.bp_instance_id));
            }
        }

        [Fact]
        public void ErrorEventsAreFoundAndDeletedWithinTheirProcessOnly()
        {
            Process(out var bp);
            Process(out var other);
            var repo = new CustomErrorEventRepository(app);
            repo.InsertGraph(new cf_bp_custom_errors { bp_id = bp.bp_id, error_name = "Late" });
            repo.InsertGraph(new cf_bp_custom_errors { bp_id = other.bp_id, error_name = "Late" });
            Db.SaveChanges();

            // Lookup by name is limited to the given process, so the other process's "Late" is not
            // returned, and an unknown name gives null.
            var late = repo.GetErrorByBpIdAndName(bp.bp_id, "Late");
            Assert.Equal(bp.bp_id, late.bp_id);
            Assert.Null(repo.GetErrorByBpIdAndName(bp.bp_id, "Early"));

            // A delete that gives the other process's id leaves the error in place, because the
            // error belongs to bp.
            repo.Delete(other.bp_id, late.error_id);
            Db.SaveChanges();
            Assert.NotNull(repo.GetErrorByBpIdAndErrorId(bp.bp_id, late.error_id));

            repo.Delete(bp.bp_id, late.error_id);
            Db.SaveChanges();
            // Deleting under its own process removes the error, and the other process keeps its
            // own.
            Assert.Empty(repo.GetErrorsByBpId(bp.bp_id));
            Assert.Single(repo.GetErrorsByBpId(other.bp_id));
        }
    }
}
