using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class SignalRepository : BaseRepository<cf_bp_signals>, ISignalRepository
    {
        public SignalRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public cf_bp_signals GetByProcessIdSignalId(int process_id, int signal_id)
        {
            return GetSignalsByProcessId(process_id).FirstOrDefault(s => s.signal_id == signal_id);
        }

        /// <summary>
        /// The next signal id of the process: one past the highest it ever used (deleted signals keep theirs).
        /// </summary>
        public int GetAvailableId(int process_id)
        {
            return (All.Where(s => s.process_id == process_id).Max(s => (int?)s.signal_id) ?? 0) + 1;
        }

        /// <summary>The signals of the process that are not deleted.</summary>
        public IQueryable<cf_bp_signals> GetSignalsByProcessId(int process_id)
        {
            return All.Where(s => s.process_id == process_id && s.is_deleted == 0);
        }

        /// <summary>Marks the signal deleted.</summary>
        public void Delete(int process_id, int signal_id)
        {
            var signal = GetByProcessIdSignalId(process_id, signal_id);
            if (signal != null)
            {
                signal.is_deleted = 1;
            }
        }
    }
}
