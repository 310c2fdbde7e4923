using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_attachment_data
    {
        /// <summary>The attachments (not deleted) that the instances of the business process hold.</summary>
        private static IQueryable<cf_bp_attachment_data> AttachmentsOfBp(IFormsEntities context, int bpId)
        {
            return context.cf_bp_attachment_data.Where(a => !a.is_deleted
                && a.cf_bp_data.Any(d => d.cf_submissions.cf_bp_main_instances.cf_bp_processes.bp_id == bpId));
        }

        /// <summary>The bytes of the attachments that the instances of the business process hold (their length column).</summary>
        public static long SumAttachmentSizeByBp(IFormsEntities context, int bpId)
        {
            long size = 0;
            foreach (var length in AttachmentsOfBp(context, bpId).Select(a => a.length).ToList())
            {
                long value;
                if (long.TryParse(length, out value))
                {
                    size += value;
                }
            }
            return size;
        }

        /// <summary>How many attachments the instances of the business process hold.</summary>
        public static int GetAttachmentCountByBp(IFormsEntities context, int bpId)
        {
            return AttachmentsOfBp(context, bpId).Count();
        }
    }

    public partial class cf_external_databases
    {
        /// <summary>The data sources (tables and stored procedures) of the external database.</summary>
        public static System.Collections.Generic.List<cf_external_datasources> GetDataSourcesOfDb(IEntityContext appContext, int databaseId)
        {
            var context = appContext.GetPersistenceContext();
            return context.cf_external_datasources.OfType<cf_external_dbtables>().Where(t => t.database_id == databaseId).ToList<cf_external_datasources>()
                .Concat(context.cf_external_datasources.OfType<cf_external_stored_procedures>().Where(p => p.database_id == databaseId).ToList<cf_external_datasources>())
                .OrderBy(d => d.datasource_id).ToList();
        }

        /// <summary>The ids of the data sources (tables and stored procedures) of the external database.</summary>
        public static System.Collections.Generic.HashSet<int> GetDataSourceIdsOfDb(IEntityContext appContext, int databaseId)
        {
            return new System.Collections.Generic.HashSet<int>(GetDataSourcesOfDb(appContext, databaseId).Select(d => d.datasource_id));
        }
    }
}
