/*
 * Builds role objects from FormsRoleEntry rows and checks the three role queries. A data admin
 * entry on process 5 grants the lower tiers there, but no higher tier and nothing on process 6.
 * Switching the system role to system administrator grants every business process right. A
 * participant is held to submitter rights even with Admin recorded.
 */
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using Xunit;
using RoleObject = E_Forms.Infrastructure.Security.FormsRoleObject;

namespace Tests
{
    /// <summary>
    /// The web application's role object (first commit) over the joined role enums of QuaraZo.CommonUtils: the role rows a user
    /// holds give cumulative tiers, a system administrator holds every business process right, a participant only the submitter's.
    /// </summary>
    public class RoleTiersTests
    {
        [Fact]
        public void TiersAreCumulativeAndSystemAdminAndParticipantRulesHold()
        {
            var dataAdmin = new FormsRoleEntry("ann", 5, "data admin", "b");
            // Only the system role of a plain user entry is copied, so it grants no system rights.
            var roles = new RoleObject { SystemRole = new FormsRoleEntry("ann", "user", "u").SystemRole };
            // The business process role of the data admin entry applies to process 5 only.
            roles.BusinessProcessRoles[5] = dataAdmin.BPRole;

            Assert.True(roles.DoesBusinessProcessHasRole(5, FormsBusinessProcessRole.Submitter));
            Assert.True(roles.DoesBusinessProcessHasRole(5, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE));
            Assert.False(roles.DoesBusinessProcessHasRole(5, FormsBusinessProcessRole.Admin));
            Assert.False(roles.DoesBusinessProcessHasRole(6, FormsBusinessProcessRole.Submitter));
            // Process 5 is the only process listed for DataAdmin.
            Assert.Equal(new[] { 5 }, roles.BusinessProcessesHasRole(FormsBusinessProcessRole.DataAdmin));
            Assert.False(roles.DoesHasRole(FormsSystemRole.ProcessCreator));

            roles.SystemRole = new FormsRoleEntry("ann", "system administrator", "s").SystemRole;
            Assert.True(roles.DoesHasRole(FormsSystemRole.FormsAdmins));
            Assert.True(roles.DoesHasRole(FormsSystemRole.Creator));
            Assert.True(roles.DoesBusinessProcessHasRole(6, FormsBusinessProcessRole.FormsBusinessProcessAdmin));
            // For a system administrator this query gives null rather than a list of processes.
            Assert.Null(roles.BusinessProcessesHasRole(FormsBusinessProcessRole.Admin));

            var participant = new RoleObject { IsParticipant = new FormsRoleEntry("bob", "participant", "p").IsParticipant };
            // Admin is set directly, but the participant flag caps it at submitter, as the next
            // two asserts show.
            participant.BusinessProcessRoles[5] = FormsBusinessProcessRole.Admin;
            Assert.True(participant.DoesBusinessProcessHasRole(5, FormsBusinessProcessRole.Submitter));
            Assert.False(participant.DoesBusinessProcessHasRole(5, FormsBusinessProcessRole.DataAdmin));
        }
    }
}
