/*
 * Reads cf_volumes rows from the persistence context: one row by volume_id (null when there is
 * none) or the whole table.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_volumes
    {
        /// <summary>The volume with the given id, or null.</summary>
        public static cf_volumes GetVolume(IEntityContext appContext, int volumeId)
        {
            return appContext.GetPersistenceContext().cf_volumes.FirstOrDefault(v => v.volume_id == volumeId);
        }

        /// <summary>Every volume.</summary>
        public static List<cf_volumes> GetVolumes(IEntityContext appContext)
        {
            // Loads every row into memory, with no filter or ordering.
            return appContext.GetPersistenceContext().cf_volumes.ToList();
        }
    }
}
