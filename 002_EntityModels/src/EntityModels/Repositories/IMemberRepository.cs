/*
 * Handles members. It finds a member's root process, clears its relationships and fields, and
 * checks whether a member path is deleted. It also loads several members by id, with included
 * navigation properties, as lists.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IMemberRepository : IEntityRepository<member>
    {
        cf_bp_processes GetProcessRoot(int memberId);
        void ClearAllRelationships(member member);
        bool isDeletedMemberPath(string member_path);
        void DeleteMemberFields(member mem);
        List<member> FindIncluding(List<int> memberIds, params Expression<System.Func<member, object>>[] includeProperties);
        List<member> FindIncludingOptimized(List<int> memberIds, params Expression<System.Func<member, object>>[] includeProperties);
    }
}
