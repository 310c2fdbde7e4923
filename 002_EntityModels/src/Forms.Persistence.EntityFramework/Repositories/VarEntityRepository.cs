using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The variable entities; the default ones (Address, Geolocation) are system entities named after their kind.
    /// </summary>
    public class VarEntityRepository : BaseRepository<entity>, IVarEntityRepository
    {
        public VarEntityRepository(IEntityContext appContext) : base(appContext)
        {
        }

        private IQueryable<entity> DefaultEntities(base_entity type)
        {
            var name = type.ToString();
            return All.Where(e => e.type == entity_type.System && e.name == name && !e.is_deleted);
        }

        /// <summary>The default entity of this kind that belongs to no process.</summary>
        public entity GetDefaultEntity(base_entity type)
        {
            return DefaultEntities(type).FirstOrDefault(e => e.top_level_process == null);
        }

        /// <summary>The default entity of this kind of the tenant's process.</summary>
        public entity GetDefaultEntity(base_entity type, cf_tenants tenant, cf_bp_processes process)
        {
            return DefaultEntities(type).FirstOrDefault(e => e.tenant.tenant_id == tenant.tenant_id && e.top_level_process.process_id == process.process_id);
        }
    }
}
