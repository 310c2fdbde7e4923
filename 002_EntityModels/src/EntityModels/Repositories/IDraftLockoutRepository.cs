
/*
 * Finds draft_lockout_data by submission id and adds, updates or deletes such records. Unlike the
 * others, it does not extend IEntityRepository.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface IDraftLockoutRepository
    {
        draft_lockout_data Find(int submissionId);
        void Add(draft_lockout_data data);
        void Update(draft_lockout_data data);
        void Delete(draft_lockout_data data);
    }
}
