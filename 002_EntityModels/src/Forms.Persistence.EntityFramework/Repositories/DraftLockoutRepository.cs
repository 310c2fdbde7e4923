/*
 * Stores one lockout row per submission directly through the context's draft_lockout_data set,
 * without a base repository. Update attaches a row the context does not follow and marks it
 * Modified, so all its columns are written on save. A row the context already tracks is left as it
 * is, since its changes are already followed.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Data.Entity;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The failed attempts to open a draft, by submission, that lock the draft out for a while.
    /// </summary>
    public class DraftLockoutRepository : IDraftLockoutRepository
    {
        private readonly IEntityContext _appContext;

        public DraftLockoutRepository(IEntityContext appContext)
        {
            _appContext = appContext;
        }

        private FormsEntities Context
        {
            // GetPersistenceContext is called on every use, so each operation sees whatever
            // context that call returns.
            get { return _appContext.GetPersistenceContext(); }
        }

        public draft_lockout_data Find(int submissionId)
        {
            // Returns null when the submission has no lockout row.
            return Context.draft_lockout_data.FirstOrDefault(d => d.submission_id == submissionId);
        }

        public void Add(draft_lockout_data data)
        {
            Context.draft_lockout_data.Add(data);
        }

        public void Update(draft_lockout_data data)
        {
            var entry = Context.Entry(data);
            if (entry.State == EntityState.Detached)
            {
                Context.draft_lockout_data.Attach(data);
                // Attach alone leaves the row Unchanged, and without this line no update would be
                // written.
                entry.State = EntityState.Modified;
            }
        }

        public void Delete(draft_lockout_data data)
        {
            // In Entity Framework the row must be tracked by this context, or Remove throws.
            Context.draft_lockout_data.Remove(data);
        }
    }
}
