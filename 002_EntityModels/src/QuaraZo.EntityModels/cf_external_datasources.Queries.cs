using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_external_datasources
    {
        /// <summary>The business processes (not deleted) that use the data source.</summary>
        public static List<cf_business_processes> GetDataSourceBps(IEntityContext appContext, int datasourceId)
        {
            return appContext.GetPersistenceContext().cf_external_datasources.Where(d => d.datasource_id == datasourceId)
                .SelectMany(d => d.cf_business_processes).Where(bp => bp.is_deleted != 1).ToList();
        }
    }
}
