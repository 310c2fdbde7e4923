using System;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class attributes_grouping_key
    {
        /// <summary>A new id for a group of process variables that no group has yet.</summary>
        public static string GetAGKGuid(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            Guid id;
            do
            {
                id = Guid.NewGuid();
            }
            while (db.attributes_grouping_key.Any(k => k.attributes_grouping_key_guid == id));
            return id.ToString();
        }

        /// <summary>Removes the group <paramref name="agkId"/> with its variables' links (saved with the next commit); false when there is no such group.</summary>
        public static bool DeleteAttributesGroup(IEntityContext appContext, Guid agkId)
        {
            var db = appContext.GetPersistenceContext();
            var keys = db.attributes_grouping_key.Where(k => k.attributes_grouping_key_guid == agkId).ToList();
            if (!keys.Any())
            {
                return false;
            }
            db.attributes_grouping_map.RemoveRange(db.attributes_grouping_map.Where(m => m.attributes_grouping_key_guid == agkId).ToList());
            db.attributes_grouping_key.RemoveRange(keys);
            return true;
        }
    }
}
