/*
 * Registers an outside database with one table allowed offline and reads that table through
 * ExternalDatabaseServices, both with its rows and as a definition only. The same table is then
 * listed through ExternalDatabaseController by a system administrator, by a plain user before and
 * after a security row grants access, and its offline rows are asked for. The controller subclass
 * takes the signed-in Web API context through its constructor.
 */
using System;
using System.Linq;
using System.Web;
using E_Forms.WebApi.Version1.Controllers;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The registered tables of an outside database (ExternalDatabaseController) and an offline data source's rows and definition.</summary>
    public class ExternalDatabaseTests : QueryServicesTestBase
    {
        /// <summary>The controller as a request of the signed-in user makes it.</summary>
        private class SignedInController : ExternalDatabaseController
        {
            /// <summary>
            /// Puts the signed-in user's context where the base controller reads it from.
            /// </summary>
            public SignedInController(QuaraZo.SharedServices.QueryServices.IWebApiContext context) { _WebApiContext = context; }
        }

        [Fact]
        public void AnOfflineTableIsReadWithItsColumnsAndRowsAndItsTablesOnlyByWhoMayUseTheDatabase()
        {
            var db = app.GetPersistenceContext();
            var database = new cf_external_databases { sql_server = "outside" + tag, sql_database = "sales", user_account = "reader" };
            // allow_offline is 1, so the services below return the table's contents and not only
            // its shape.
            var table = new cf_external_dbtables { cf_external_databases = database, table_name = "dbo.cf_tenants", allow_offline = 1 };
            db.cf_external_datasources.Add(table);
            db.SaveChanges();

            var rows = new ExternalDatabaseServices("all").Get(app, table.datasource_id);
            Assert.Equal("dbo.cf_tenants", rows.Definition.TableName);
            int nameColumn = rows.Columns.FindIndex(c => c.Name == "name");
            // The name column is found by its name, not its position, and must include the current
            // tenant's name.
            Assert.Contains(rows.Rows, r => (string)r[nameColumn] == tenant.name);
            var definition = new ExternalDatabaseServices("id").GetDefinition(app, table.datasource_id);
            // The "id" field list gives a definition with no rows but with the same column names,
            // in the same order, as the full read.
            Assert.Null(definition.Rows);
            Assert.Equal(rows.Columns.Select(c => c.Name), definition.Columns.Select(c => c.Name));

            var admin = User("dbadmin", "system administrator", "s");
            var user = User("dbuser", "user", "s");
            try
            {
                // The system administrator may list the database's tables without any security
                // row.
                Assert.Equal(new[] { "dbo.cf_tenants" }, new SignedInController(SignIn(admin)).GetTablesById(database.database_id, 0));
                var asUser = new SignedInController(SignIn(user));
                var refused = Assert.Throws<LFFormsException>(() => asUser.GetTablesById(database.database_id, 0));
                Assert.Equal(FormsErrorCode.NO_PRIVILEGE, refused.GetErrorCode());
                // a user the data source lists (its Users of the Web API) may use it
                db.cf_external_database_security.Add(new cf_external_database_security { database_id = database.database_id, user_group_id = user.user_id, type = (int)SecurityAccountType.User });
                db.SaveChanges();
                Assert.Equal(new[] { "dbo.cf_tenants" }, asUser.GetTablesById(database.database_id, 0));
                // the rows a form reads offline are behind the licence, which this installation does not have
                var unlicensed = Assert.Throws<LFFormsException>(() => asUser.Get(table.datasource_id, 0));
                // Reading rows through the controller is refused with BUSINESS_APP_GENERIC even
                // after access was granted.
                Assert.Equal(FormsErrorCode.BUSINESS_APP_GENERIC, unlicensed.GetErrorCode());
            }
            finally
            {
                // Clears the ambient HTTP context so later tests do not run with this signed-in
                // user.
                HttpContext.Current = null;
            }
        }
    }
}
