using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The global repository profiles (global_lfrepo_profiles), the business processes bound to them and their security
    /// (global_lfrepo_profile_security: the users and groups that may use a profile in any of their processes).
    /// Changes are saved when the application context commits.
    /// </summary>
    public class GlobalLfProfileRepository : BaseRepository<global_lfrepo_profiles>, IGlobalLfProfileRepository
    {
        public GlobalLfProfileRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public List<global_lfrepo_profiles> GetAll()
        {
            return All.OrderBy(p => p.name).ToList();
        }

        /// <summary>The profiles the business process is bound to.</summary>
        public List<global_lfrepo_profiles> GetByBpId(int bpId)
        {
            return All.Where(p => p.cf_business_processes.Any(bp => bp.bp_id == bpId)).ToList();
        }

        /// <summary>The profiles whose security names the user.</summary>
        public List<global_lfrepo_profiles> GetProfileByUser(int userId)
        {
            int user = (int)SecurityAccountType.User;
            return All.Where(p => p.global_lfrepo_profile_security.Any(s => s.user_group_id == userId && s.type == user)).ToList();
        }

        /// <summary>The profiles whose security names one of the groups.</summary>
        public List<global_lfrepo_profiles> GetProfileByGroups(IEnumerable<int> groupIds)
        {
            var ids = groupIds.ToList();
            int group = (int)SecurityAccountType.Group;
            return All.Where(p => p.global_lfrepo_profile_security.Any(s => ids.Contains(s.user_group_id) && s.type == group)).ToList();
        }

        public bool Exists(int profileId)
        {
            return All.Any(p => p.profile_id == profileId);
        }

        public bool SecurityExists(int profileId, int userGroupId, SecurityAccountType type)
        {
            int kind = (int)type;
            return Context.global_lfrepo_profile_security.Any(s => s.profile_id == profileId && s.user_group_id == userGroupId && s.type == kind);
        }

        public bool GroupSecurityExists(int profileId, IEnumerable<int> groupIds)
        {
            var ids = groupIds.ToList();
            int group = (int)SecurityAccountType.Group;
            return Context.global_lfrepo_profile_security.Any(s => s.profile_id == profileId && ids.Contains(s.user_group_id) && s.type == group);
        }

        public void AddUserSecurity(int userId, int profileId, string rdname)
        {
            AddSecurity(userId, profileId, rdname, SecurityAccountType.User);
        }

        public void AddGroupSecurity(int groupId, int profileId, string rdname)
        {
            AddSecurity(groupId, profileId, rdname, SecurityAccountType.Group);
        }

        /// <summary>Removes the profile with its security and its bindings to business processes.</summary>
        public void DeleteProfile(global_lfrepo_profiles profile)
        {
            Context.global_lfrepo_profile_security.RemoveRange(profile.global_lfrepo_profile_security.ToList());
            profile.cf_business_processes.Clear();
            Set.Remove(profile);
        }

        private void AddSecurity(int userGroupId, int profileId, string rdname, SecurityAccountType type)
        {
            Context.global_lfrepo_profile_security.Add(new global_lfrepo_profile_security
            {
                profile_id = profileId,
                user_group_id = userGroupId,
                type = (int)type,
                rdname = rdname
            });
        }
    }
}
