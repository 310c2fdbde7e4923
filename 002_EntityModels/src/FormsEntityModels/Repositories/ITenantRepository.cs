using System;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>
    /// Does not extend IEntityRepository, unlike the other repositories in these files.
    /// </summary>
    public interface ITenantRepository : IDisposable
    {
        /// <summary>
        /// Tenants can be looked up by name, by id, or by a predicate through the
        /// GetTenant(Expression) overload.
        /// </summary>
        cf_tenants GetTenant(string name);

        /// <summary>
        /// Get tenant by id
        /// </summary>
        /// <param name="id">tenant id</param>
        /// <returns>cf_tenants</returns>
        cf_tenants GetTenant(int id);

        bool ExistTenantByCreator(string email);

        cf_tenants CreateTenant(string name, string desc, string creator);

        /// <summary>
        /// Delete tenant by id.
        /// Public so that WF unit tests can access it.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        void DeleteTenant(int tenantId);

        cf_tenants GetDefaultTenant();

        /// <summary>
        /// Takes an expression tree rather than a delegate, so a LINQ query provider can translate
        /// the condition instead of running it in memory.
        /// </summary>
        bool ExistTenant(Expression<Func<cf_tenants, bool>> condition);

        /// <summary>
        /// Checks if bp is in tenant
        /// </summary>
        /// <param name="bpId">Unwrapped bp id. I.E form_id, doc_id, etc.</param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        bool IsBPInTenant(int bpId, int tenantId);

        /// <summary>
        /// Memoize-enabled version of IsBPInTenant. Should be used for validators and things where we need to validate every submission.
        /// Do NOT use in form spawn request, tenant IDs will be wrong.
        /// </summary>
        /// <param name="bpId">Unwrapped bp id. I.E form_id, doc_id, etc.</param>
        /// <param name="tenantId">tenant ID</param>
        /// <returns>true/false of if BP is a part of tenant</returns>
        bool IsBPInTenantMemoize(int bpId, int tenantId);

        /// <summary>
        /// Get tenant by name or id
        /// </summary>
        /// <param name="condition">predict expression of defining the query</param>
        /// <returns>cf_tenants</returns>
        cf_tenants GetTenant(Expression<Func<cf_tenants, bool>> condition);
    }
}
