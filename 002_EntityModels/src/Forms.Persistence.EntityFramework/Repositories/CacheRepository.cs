/*
 * Looks up, removes and counts cached blob rows, either by unique key or per tenant, where the
 * earliest-created row of a tenant can be dropped. Removals here only mark rows in the set, and
 * none of these methods saves them.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Cached blobs, each under a unique key, counted and trimmed per tenant.
    /// </summary>
    public class CacheRepository : BaseRepository<cf_blobcache>, ICacheRepository
    {
        public CacheRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public cf_blobcache FindByUniqueKey(string id)
        {
            // Returns null when no row has the key, which DeleteByUniqueKey relies on to make a
            // missing key a no-op.
            return All.FirstOrDefault(c => c.unique_key == id);
        }

        public void DeleteByUniqueKey(string id)
        {
            var element = FindByUniqueKey(id);
            if (element != null)
            {
                Set.Remove(element);
            }
        }

        public int GetCachedElementsPerTenant(int tenantId)
        {
            // Counts every row of the tenant, so it can be compared against a limit before
            // DeleteOldestElement trims one row.
            return All.Count(c => c.tenant_id == tenantId);
        }

        /// <summary>Removes the tenant's element that was cached first.</summary>
        public void DeleteOldestElement(int tenantId)
        {
            // Ascending date_created puts the first-cached row at the front, and ties come out in
            // no set order.
            var oldest = All.Where(c => c.tenant_id == tenantId).OrderBy(c => c.date_created).FirstOrDefault();
            if (oldest != null)
            {
                Set.Remove(oldest);
            }
        }
    }
}
