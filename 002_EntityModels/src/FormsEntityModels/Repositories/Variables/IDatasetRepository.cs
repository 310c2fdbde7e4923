/*
 * Dataset repository contract: batch lookup by ids or grouping-key GUIDs, single grouping-key
 * lookup, and deleting grouping keys by bp id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels.Repositories.Variables
{
    public interface IDatasetRepository : IEntityRepository<cf_bp_dataset>, IDisposable
    {
        IQueryable<cf_bp_dataset> FindAll(List<int> ids);

        IQueryable<cf_bp_dataset> FindAllByAgk(List<Guid> agkId);

        attributes_grouping_key FindAgk(Guid agkId);

        void DeleteAgkByBP(int bpId);
    }
}
