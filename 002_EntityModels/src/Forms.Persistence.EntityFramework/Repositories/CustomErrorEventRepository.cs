/*
 * Reads and removes the custom error entries of a business process, always narrowing by bp_id
 * first and then by error name or error id.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class CustomErrorEventRepository : BaseRepository<cf_bp_custom_errors>, ICustomErrorEventRepository
    {
        public CustomErrorEventRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public IQueryable<cf_bp_custom_errors> GetErrorsByBpId(int bpId)
        {
            // The query is not run here, so the FirstOrDefault filters below join it and run as
            // one query.
            return All.Where(e => e.bp_id == bpId);
        }

        public void Delete(int bp_id, int error_id)
        {
            // Both ids must match, so an error id under another bp_id is left alone, and a missing
            // entry does nothing.
            var error = GetErrorByBpIdAndErrorId(bp_id, error_id);
            if (error != null)
            {
                Set.Remove(error);
            }
        }

        public cf_bp_custom_errors GetErrorByBpIdAndName(int bp_id, string name)
        {
            // Returns the first entry with that name, or null when there is none.
            return GetErrorsByBpId(bp_id).FirstOrDefault(e => e.error_name == name);
        }

        public cf_bp_custom_errors GetErrorByBpIdAndErrorId(int bp_id, int errorId)
        {
            return GetErrorsByBpId(bp_id).FirstOrDefault(e => e.error_id == errorId);
        }
    }
}
