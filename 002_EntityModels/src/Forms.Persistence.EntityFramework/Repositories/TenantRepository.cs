/*
 * Looks up, creates and deletes tenants and answers whether a business process belongs to one. The
 * name, id and creator lookups all narrow to the two expression overloads, which return the first
 * match (or null) and whether any match. Creation and deletion call Save themselves.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class TenantRepository : BaseRepository<cf_tenants>, ITenantRepository
    {
        /// <summary>The id of the built-in tenant.</summary>
        public const int DEFAULT_TENANT_ID = 0;

        public TenantRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public cf_tenants GetTenant(string name)
        {
            return GetTenant(t => t.name == name);
        }

        public cf_tenants GetTenant(int id)
        {
            return GetTenant(t => t.tenant_id == id);
        }

        public cf_tenants GetTenant(Expression<Func<cf_tenants, bool>> condition)
        {
            return All.FirstOrDefault(condition);
        }

        public bool ExistTenantByCreator(string email)
        {
            // The creator is matched by exact equality of created_by with the given e-mail.
            return ExistTenant(t => t.created_by == email);
        }

        public bool ExistTenant(Expression<Func<cf_tenants, bool>> condition)
        {
            return All.Any(condition);
        }

        /// <summary>
        /// Creates the tenant and saves it at once, so that its id is known to the caller.
        /// </summary>
        public cf_tenants CreateTenant(string name, string desc, string creator)
        {
            var tenant = new cf_tenants
            {
                name = name,
                description = desc,
                created_by = creator,
                date_created = DateTime.UtcNow
            };
            Set.Add(tenant);
            Save();
            return tenant;
        }

        /// <summary>
        /// Deletes the tenant and saves at once.
        /// </summary>
        public void DeleteTenant(int tenantId)
        {
            // An unknown id leaves the set untouched and skips Save.
            var tenant = GetTenant(tenantId);
            if (tenant != null)
            {
                Set.Remove(tenant);
                Save();
            }
        }

        public cf_tenants GetDefaultTenant()
        {
            // Gives null if no tenant row has id 0.
            return GetTenant(DEFAULT_TENANT_ID);
        }

        public bool IsBPInTenant(int bpId, int tenantId)
        {
            return Context.cf_business_processes.Any(bp => bp.bp_id == bpId && bp.tenant_id == tenantId);
        }

        public bool IsBPInTenantMemoize(int bpId, int tenantId)
        {
            // Passes the method name and both ids to Memoize as its keys, so bpId 12 and tenantId
            // 3 become the key parts IsBPInTenant, 12 and 3; the lambda wraps the plain query.
            return Memoize(() => IsBPInTenant(bpId, tenantId), nameof(IsBPInTenant), bpId, tenantId);
        }
    }
}
