
/*
 * Finds and deletes cf_blobcache entries by string key, counts the cached elements of a tenant and
 * removes that tenant's oldest element.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface ICacheRepository : IEntityRepository<cf_blobcache>
    {
        cf_blobcache FindByUniqueKey(string id);
        void DeleteByUniqueKey(string id);
        int GetCachedElementsPerTenant(int tenantId);
        void DeleteOldestElement(int tenantId);
    }
}
