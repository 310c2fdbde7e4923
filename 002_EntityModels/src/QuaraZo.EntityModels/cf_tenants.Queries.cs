using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;

namespace QuaraZo.EntityModels
{
    public partial class cf_tenants
    {
        /// <summary>The tenant of that name, or null.</summary>
        public static cf_tenants GetTenant(IEntityContext appContext, string name)
        {
            return new TenantRepository(appContext).GetTenant(name);
        }

        /// <summary>Whether a tenant was created by the given e-mail address.</summary>
        public static bool ExistTenantByCreator(IEntityContext appContext, string email)
        {
            return new TenantRepository(appContext).ExistTenantByCreator(email);
        }

        /// <summary>A new tenant, saved.</summary>
        public static cf_tenants CreateTenant(IEntityContext appContext, string name, string description, string creator)
        {
            return new TenantRepository(appContext).CreateTenant(name, description, creator);
        }

        /// <summary>Deletes the tenant and saves at once.</summary>
        public static void DeleteTenant(IEntityContext appContext, int tenantId)
        {
            new TenantRepository(appContext).DeleteTenant(tenantId);
        }

        /// <summary>The built-in tenant.</summary>
        public static cf_tenants GetDefaultTenant(IEntityContext appContext)
        {
            return new TenantRepository(appContext).GetDefaultTenant();
        }

        /// <summary>Whether the business process belongs to the tenant.</summary>
        public static bool IsBPInTenant(IEntityContext appContext, int bpId, int tenantId)
        {
            return new TenantRepository(appContext).IsBPInTenant(bpId, tenantId);
        }
    }
}
