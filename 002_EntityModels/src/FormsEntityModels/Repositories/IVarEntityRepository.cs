/*
 * Entity repository contract returning a default entity by base type, optionally within a tenant
 * and process.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IVarEntityRepository : IEntityRepository<entity>, IDisposable
    {
        entity GetDefaultEntity(base_entity type);

        entity GetDefaultEntity(base_entity type, cf_tenants tenant, cf_bp_processes process);
    }
}
