using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_data
    {
        /// <summary>The data rows recorded with the submission.</summary>
        public static IQueryable<cf_bp_data> GetBPDataBySubmissionId(IEntityContext appContext, int submissionId)
        {
            return appContext.GetPersistenceContext().cf_bp_data.Where(d => d.submission_id == submissionId);
        }
    }
}
