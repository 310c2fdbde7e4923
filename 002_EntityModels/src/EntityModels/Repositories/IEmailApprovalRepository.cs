
/*
 * Tracks email_approval_to_resume records by string resume id, creating a record when none exists
 * and recording a user's action.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface IEmailApprovalRepository : IEntityRepository<email_approval_to_resume>
    {
        void CreateIfNotFound(string resumeId);
        void UpdateAction(string resumeId, int userId, string action);
    }
}
