/*
 * Manages the custom errors of a business process, each addressed by bp id together with an error
 * id or a name. The full set for a bp id is returned as an IQueryable.
 */
using System.Linq;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ICustomErrorEventRepository :  IEntityRepository<cf_bp_custom_errors>
    {
        IQueryable<cf_bp_custom_errors> GetErrorsByBpId(int bpId);
        void Delete(int bp_id, int error_id);
        cf_bp_custom_errors GetErrorByBpIdAndName(int bp_id, string name);
        cf_bp_custom_errors GetErrorByBpIdAndErrorId(int bp_id, int errorId);
    }
}
