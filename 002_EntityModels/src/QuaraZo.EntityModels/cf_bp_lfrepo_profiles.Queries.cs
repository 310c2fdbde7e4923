using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_lfrepo_profiles
    {
        /// <summary>The repository profiles of the process.</summary>
        public static List<cf_bp_lfrepo_profiles> GetProfilesByPid(int processId, IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.Where(p => p.process_id == processId).ToList();
        }

        /// <summary>The repository profiles of the report schedule.</summary>
        public static List<cf_bp_lfrepo_profiles> GetProfilesBySchedulingId(int schedulingId, IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.Where(p => p.scheduling_id == schedulingId).ToList();
        }

        /// <summary>The repository profile with the given id, or null.</summary>
        public static cf_bp_lfrepo_profiles GetById(int id, IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.FirstOrDefault(p => p.id == id);
        }

        /// <summary>Whether the same owner (process and schedule) already has a profile of this server, repository and user.</summary>
        public bool CheckExist(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.Any(p => p.id != this.id && p.process_id == this.process_id
                && p.scheduling_id == this.scheduling_id && p.server == this.server && p.repository == this.repository && p.username == this.username);
        }

        /// <summary>Adds the profile (saved with the next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.Add(this);
        }

        /// <summary>Removes the profile (saved with the next commit).</summary>
        public void Remove(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_bp_lfrepo_profiles.Remove(this);
        }
    }
}
