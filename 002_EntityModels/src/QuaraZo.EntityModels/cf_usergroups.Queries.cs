using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_usergroups
    {
        /// <summary>The group with the given id, or null.</summary>
        public static cf_usergroups GetGroupById(IEntityContext appContext, int groupId)
        {
            return appContext.GetPersistenceContext().cf_usergroups.FirstOrDefault(g => g.group_id == groupId);
        }

        /// <summary>The group with the given security identifier, or null.</summary>
        public static cf_usergroups GetGroupBySid(IEntityContext appContext, string sid)
        {
            return appContext.GetPersistenceContext().cf_usergroups.FirstOrDefault(g => g.sid == sid);
        }
    }
}
