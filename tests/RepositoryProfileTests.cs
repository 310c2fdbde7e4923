/*
 * Seeds two profile rows directly, then reads and creates profiles through LfProfileServices. One
 * row belongs to a process and one to a schedule, and both use the same number. Listing by parent
 * type separates them even though their ids match. Creating against a repository that refuses the
 * sign-in returns an error with ID 0 and saves nothing, and a blank name throws.
 */
using System;
using System.Linq;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The repository profiles of a process or a scheduled report (LfProfileServices): each parent lists its own, without
    /// their passwords; a new profile is saved only once its repository accepts the sign-in.
    /// </summary>
    public class RepositoryProfileTests
    {
        [Fact]
        public void ListsTheParentsProfilesAndSavesNoneItsRepositoryRefuses()
        {
            // Random.Next excludes its upper bound, so the id falls between 100000 and 899999,
            // keeping it apart from most existing rows.
            int processId = new Random().Next(100000, 900000);
            using (var db = StandInDatabase.Context())
            {
                // The password is stored encrypted, and the listing must not return it.
                db.cf_bp_lfrepo_profiles.Add(new cf_bp_lfrepo_profiles { name = "Archive", process_id = processId, server = "repo1", repository = "R1", username = "clerk", password = LFEncryptionProvider.Encrypt("secret"), ssl = true });
                // Process id 0 with the same number as scheduling_id means only the Schedule
                // lookup lists this row.
                db.cf_bp_lfrepo_profiles.Add(new cf_bp_lfrepo_profiles { name = "Reports", process_id = 0, scheduling_id = processId, server = "repo2", repository = "R2", username = "clerk", password = "x" });
                db.SaveChanges();
            }
            var services = new LfProfileServices();

            var profiles = services.GetProfile(FormsAppContext.Current, processId, LfProfileParentType.Process);
            var profile = Assert.Single(profiles);
            Assert.Equal("Archive", profile.Name);
            Assert.Equal(true, profile.Ssl);
            Assert.Null(profile.Password);
            Assert.Equal("Reports", Assert.Single(services.GetProfile(FormsAppContext.Current, processId, LfProfileParentType.Schedule)).Name);

            var refused = services.CreateProfile(new LfProfileDC { Name = "Invoices", ProcessID = processId, ParentId = processId, ParentType = LfProfileParentType.Process,
                Server = "repo1", Repository = "R1", UserName = "clerk", Password = "wrong", Ssl = false });
            // A refused sign-in returns ID 0 and a message naming the missing repository server.
            Assert.Equal(0, refused.ID);
            Assert.Contains("no Obnevio repository server", refused.errMsg);
            // The refused profile was not saved; there is still only the seeded one.
            Assert.Single(services.GetProfile(FormsAppContext.Current, processId, LfProfileParentType.Process));

            // A name of a single space counts as empty and throws with its own error code.
            var nameless = Assert.Throws<LFFormsException>(() => services.CreateProfile(new LfProfileDC { Name = " ", ParentId = processId, Ssl = false }));
            Assert.Equal(FormsErrorCode.LF_PROFILE_NAME_EMPTY, nameless.GetErrorCode());
        }
    }
}
