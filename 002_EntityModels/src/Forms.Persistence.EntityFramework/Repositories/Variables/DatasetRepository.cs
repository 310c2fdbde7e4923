using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories.Variables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories.Variables
{
    /// <summary>
    /// The attributes (process data columns) and the keys that group the same data across attributes
    /// (attributes grouping keys, mapped to attributes by attributes_grouping_map).
    /// </summary>
    public class DatasetRepository : BaseRepository<cf_bp_dataset>, IDatasetRepository
    {
        public DatasetRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public IQueryable<cf_bp_dataset> FindAll(List<int> ids)
        {
            return All.Where(d => ids.Contains(d.attribute_id));
        }

        /// <summary>The attributes grouped under any of the keys.</summary>
        public IQueryable<cf_bp_dataset> FindAllByAgk(List<Guid> agkId)
        {
            var attributeIds = Context.attributes_grouping_map.Where(m => agkId.Contains(m.attributes_grouping_key_guid)).Select(m => m.attribute_id);
            return All.Where(d => attributeIds.Contains(d.attribute_id));
        }

        public attributes_grouping_key FindAgk(Guid agkId)
        {
            return Context.attributes_grouping_key.FirstOrDefault(k => k.attributes_grouping_key_guid == agkId);
        }

        /// <summary>The attributes under each of the keys (an empty list for a key with none).</summary>
        public Dictionary<Guid, List<cf_bp_dataset>> GetAttrGrpIdToDatasetMap(IEnumerable<Guid> agkIds)
        {
            var keys = agkIds.Distinct().ToList();
            var pairs = (from m in Context.attributes_grouping_map
                         join d in Context.cf_bp_dataset on m.attribute_id equals d.attribute_id
                         where keys.Contains(m.attributes_grouping_key_guid)
                         select new { m.attributes_grouping_key_guid, d }).ToList();
            return keys.ToDictionary(k => k, k => pairs.Where(p => p.attributes_grouping_key_guid == k).Select(p => p.d).ToList());
        }

        /// <summary>
        /// Removes the business process's attributes from their grouping keys, and deletes the keys that no
        /// longer group any attribute.
        /// </summary>
        public void DeleteAgkByBP(int bpId)
        {
            var processIds = Context.cf_bp_processes.Where(p => p.bp_id == bpId).Select(p => p.process_id);
            var attributeIds = Context.cf_bp_dataset.Where(d => processIds.Contains(d.process_id)).Select(d => d.attribute_id);
            var maps = Context.attributes_grouping_map.Where(m => attributeIds.Contains(m.attribute_id)).ToList();
            var keyIds = maps.Select(m => m.attributes_grouping_key_guid).Distinct().ToList();
            Context.attributes_grouping_map.RemoveRange(maps);
            var mapIds = maps.Select(m => m.id).ToList();
            var emptyKeys = Context.attributes_grouping_key
                .Where(k => keyIds.Contains(k.attributes_grouping_key_guid)
                    && !Context.attributes_grouping_map.Any(m => m.attributes_grouping_key_guid == k.attributes_grouping_key_guid && !mapIds.Contains(m.id)))
                .ToList();
            Context.attributes_grouping_key.RemoveRange(emptyKeys);
        }
    }
}
