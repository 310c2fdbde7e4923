/*
 * Manages the signals of a process, each addressed by process id and signal id; GetAvailableId
 * returns an id for a given process.
 */
using System.Linq;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISignalRepository : IEntityRepository<cf_bp_signals>
    {
        cf_bp_signals GetByProcessIdSignalId(int process_id, int signal_id);
        int GetAvailableId(int process_id);
        IQueryable<cf_bp_signals> GetSignalsByProcessId(int process_id);
        void Delete(int process_id, int signal_id);
    }
}
