using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>
    /// The global repository profiles, the business processes bound to them and the users and groups that may use them.
    /// </summary>
    public interface IGlobalLfProfileRepository : IEntityRepository<global_lfrepo_profiles>
    {
        List<global_lfrepo_profiles> GetAll();
        List<global_lfrepo_profiles> GetByBpId(int bpId);
        List<global_lfrepo_profiles> GetProfileByUser(int userId);
        List<global_lfrepo_profiles> GetProfileByGroups(IEnumerable<int> groupIds);
        bool Exists(int profileId);
        bool SecurityExists(int profileId, int userGroupId, SecurityAccountType type);
        bool GroupSecurityExists(int profileId, IEnumerable<int> groupIds);
        void AddUserSecurity(int userId, int profileId, string rdname);
        void AddGroupSecurity(int groupId, int profileId, string rdname);
        void DeleteProfile(global_lfrepo_profiles profile);
    }
}
