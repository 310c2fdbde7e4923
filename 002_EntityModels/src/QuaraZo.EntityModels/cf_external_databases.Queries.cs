/*
 * Reads, registers and removes external databases in the persistence context.
 * CreateExternalDatabase adds the row and commits at once, so the new row gets its id.
 * DeleteExternalDatabase looks the database up through GetExternalDb, unlinks each of its tables
 * and stored procedures from business processes and removes them, then removes the database,
 * leaving the commit to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_external_databases
    {
        /// <summary>
        /// First throws when no database has the id instead of returning null, so
        /// DeleteExternalDatabase also throws for an unknown id.
        /// </summary>
        public static cf_external_databases GetExternalDb(IEntityContext appContext, int databaseId)
        {
            return appContext.GetPersistenceContext().cf_external_databases.First(d => d.database_id == databaseId);
        }

        /// <summary>
        /// All registered databases, smallest id first; an empty list when there are none.
        /// </summary>
        public static List<cf_external_databases> GetExternalDbList(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_external_databases.OrderBy(d => d.database_id).ToList();
        }

        /// <summary>
        /// Registers an external database (its password already encrypted) and saves it, so that its id is known to the
        /// tables and stored procedures that are read from it next.
        /// </summary>
        public static cf_external_databases CreateExternalDatabase(IEntityContext appContext, int dbType, string displayName, string server, string database, string user, string encryptedPassword)
        {
            // A null display name or database becomes an empty string; the registration time is
            // the current UTC time stored with an unspecified kind.
            var source = new cf_external_databases()
            {
                database_type = dbType,
                database_display_name = displayName ?? "",
                sql_server = server,
                sql_database = database ?? "",
                user_account = user,
                password = encryptedPassword,
                register_time = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified)
            };
            appContext.GetPersistenceContext().cf_external_databases.Add(source);
            appContext.Commit();
            return source;
        }

        /// <summary>Removes the external database with its tables and stored procedures (the caller commits).</summary>
        public static void DeleteExternalDatabase(IEntityContext appContext, int databaseId)
        {
            var db = appContext.GetPersistenceContext();
            var source = GetExternalDb(appContext, databaseId);
            // ToList copies the collection first, because removing rows changes the collection
            // being walked.
            foreach (var table in source.cf_external_dbtables.ToList())
            {
                // Clear unlinks the business processes from the row before the row itself is
                // removed.
                table.cf_business_processes.Clear();
                db.cf_external_datasources.Remove(table);
            }
            foreach (var procedure in source.cf_external_stored_procedures.ToList())
            {
                procedure.cf_business_processes.Clear();
                db.cf_external_datasources.Remove(procedure);
            }
            db.cf_external_databases.Remove(source);
        }
    }
}
