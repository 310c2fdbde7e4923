/*
 * Writes through three repositories and checks that the result is visible to a separate context.
 * Each test writes with one context and reads with a new TestAppContext or StandInDatabase
 * context. This shows whether a repository saves by itself or needs an explicit SaveChanges.
 */
using System;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>Tenants, recovery records and e-mail approvals over the stand-in database.</summary>
    public class RecordRepositoriesTests
    {
        private readonly TestAppContext app = new TestAppContext();
        /// <summary>
        /// The tag is the first 8 hex digits of a new GUID. xUnit creates a new class instance for
        /// each test, so each test gets its own tag.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void TenantIsSavedWhenCreatedAndGoneWhenDeleted()
        {
            var repo = new TenantRepository(app);
            var creator = tag + "@example.com";
            Assert.False(repo.ExistTenantByCreator(creator));

            var tenant = repo.CreateTenant("t" + tag, "desc", creator);
            Assert.True(tenant.tenant_id > 0);
            // A different context sees the tenant, which shows that CreateTenant saves without a
            // separate SaveChanges.
            Assert.True(new TenantRepository(new TestAppContext()).ExistTenantByCreator(creator));
            Assert.Equal(tenant.tenant_id, repo.GetTenant("t" + tag).tenant_id);

            repo.DeleteTenant(tenant.tenant_id);
            // The id overload of GetTenant is used here; earlier the tenant was looked up by name.
            Assert.Null(new TenantRepository(new TestAppContext()).GetTenant(tenant.tenant_id));
        }

        [Fact]
        public void RecoveryRecordKeepsItsUniqueIdAndIsSavedAtOnce()
        {
            var id = Guid.NewGuid();
            // There is no SaveChanges here, so the new repository finding the record shows that
            // InsertOrUpdate writes at once.
            new WorkflowRecoveryRepository(app).InsertOrUpdate(new wfcallback_recovery { unique_id = id, submission_id = 42 });

            var repo = new WorkflowRecoveryRepository(new TestAppContext());
            Assert.Equal(42, repo.FindByUniqueId(id).submission_id);
            Assert.Contains(new System.Collections.Generic.KeyValuePair<Guid, int>(id, 42), repo.GetAllSubmissionPair());
            repo.DeleteByUniqueId(id);
            Assert.Null(new WorkflowRecoveryRepository(new TestAppContext()).FindByUniqueId(id));
        }

        [Fact]
        public void EmailApprovalRecordsTheActionOnce()
        {
            var repo = new EmailApprovalRepository(app);
            var resumeId = "r" + tag;
            repo.CreateIfNotFound(resumeId);
            // The second call with the same resume id must not add a row, or Single below would
            // throw.
            repo.CreateIfNotFound(resumeId);
            // This repository only tracks changes, so the test saves explicitly, unlike the two
            // tests above.
            app.GetPersistenceContext().SaveChanges();
            Assert.Null(repo.Find(resumeId).action_name);

            repo.UpdateAction(resumeId, 7, "Approve");
            app.GetPersistenceContext().SaveChanges();
            using (var fresh = StandInDatabase.Context())
            {
                var stored = fresh.email_approval_to_resume.Single(r => r.resume_id == resumeId);
                Assert.Equal("Approve", stored.action_name);
                Assert.Equal(7, stored.action_by);
            }
        }
    }
}
