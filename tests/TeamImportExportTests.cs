/*
 * Saves a team with one member and one role, exports it with DataContractSerializer, changes its
 * name in the XML text, then passes the XML through TeamImport's upgrade-step transform. It reads
 * the XML back into a Team, writes it into a new team row and checks that row: a new id, the test
 * tenant, and the member's admin rights and role.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using E_Forms.Handlers;
using QuaraZo.EntityModels;
using Xunit;
using Team = FormsModel.Api.DataContract.Team;

namespace Tests
{
    /// <summary>A team exported as the team export writes it, then imported as the team import reads it.</summary>
    public class TeamImportExportTests : QueryServicesTestBase
    {
        [Fact]
        public void ExportedTeamImportsAsNewTeamWithItsMembersAndRoles()
        {
            // admin is only the acting user passed to WriteDataToDb; member is the exported team's
            // single member.
            var admin = User("tadmin", "admin", "s");
            var member = User("tmember", "user", "u");
            var source = Team("exported", Tuple.Create(member, TeamAdminRights.Admin));
            // The role is attached both to the team and to its member, and the final assertion
            // reads it back through the member.
            var role = new team_role { name = "Reviewer", description = "reviews", date_updated = DateTime.UtcNow };
            source.team_role.Add(role);
            source.team_member.First().team_role.Add(role);
            app.GetPersistenceContext().SaveChanges();

            var exported = new Team { _AppContext = app };
            exported.GetDataFromDb(source.id);
            var sw = new StringWriter();
            using (var wrt = new XmlTextWriter(sw))
            {
                new DataContractSerializer(typeof(Team)).WriteObject(wrt, exported);
            }
            // Every occurrence of the source name becomes a tagged new name, so the Single lookup
            // below can match only the imported row.
            string xml = sw.ToString().Replace(source.name, "imported" + tag);

            int upgradeStep;
            // The transform hands back an XmlReader over the converted XML, which ReadObject then
            // consumes.
            using (var reader = new TeamImport().TransformCurrentUpgradeStep(new MemoryStream(Encoding.UTF8.GetBytes(xml)), out upgradeStep))
            {
                var team = (Team)new DataContractSerializer(typeof(Team)).ReadObject(reader);
                team._AppContext = app;
                // The empty entity is added to the context before WriteDataToDb fills it, and
                // SaveChanges then gives it an id that must differ from source.id.
                var db = new team();
                app.GetPersistenceContext().team.Add(db);
                team.WriteDataToDb(db, true, admin);
                app.GetPersistenceContext().SaveChanges();
            }

            var imported = app.GetPersistenceContext().team.Single(t => t.name == "imported" + tag);
            Assert.NotEqual(source.id, imported.id);
            Assert.Equal(tenant.tenant_id, imported.tenant_id);
            var m = imported.GetActiveTeamMembers().Single();
            Assert.Equal(member.user_id, m.user_id);
            Assert.Equal(TeamAdminRights.Admin, m.admin_rights);
            Assert.Equal("Reviewer", m.team_role.Single().name);
        }
    }
}
