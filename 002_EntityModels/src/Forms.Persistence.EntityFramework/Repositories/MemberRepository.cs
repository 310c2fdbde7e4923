using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The members (variables) of entities: a member belongs to its parent entity, and a member of an entity
    /// type is associated with that entity, whose members are its fields.
    /// </summary>
    public class MemberRepository : BaseRepository<member>, IMemberRepository
    {
        public MemberRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>The top-level process whose variables hold the member.</summary>
        public cf_bp_processes GetProcessRoot(int memberId)
        {
            var mem = Find(memberId);
            return mem == null || mem.parent_entity == null ? null : mem.parent_entity.top_level_process;
        }

        /// <summary>Detaches the member from the entity it is associated with and from the formulas that read it.</summary>
        public void ClearAllRelationships(member member)
        {
            member.entity_associated = null;
            member.entity_associated_id = null;
            foreach (var formula in Context.field_typed_formula.Where(f => f.operands.Any(m => m.id == member.id)).ToList())
            {
                formula.operands.Remove(member);
            }
        }

        /// <summary>True when the process data at this path belongs to a deleted attribute or a deleted member.</summary>
        public bool isDeletedMemberPath(string member_path)
        {
            return Context.cf_bp_dataset.Any(d => d.member_path == member_path && (d.is_deleted == 1 || d.member.is_deleted));
        }

        /// <summary>Marks deleted the fields of the member (the members of the entity it is associated with) and their attributes.</summary>
        public void DeleteMemberFields(member mem)
        {
            if (mem.entity_associated == null)
            {
                return;
            }
            foreach (var field in mem.entity_associated.members)
            {
                field.is_deleted = true;
                foreach (var attribute in field.cf_bp_dataset)
                {
                    attribute.is_deleted = 1;
                }
            }
        }

        public List<member> FindIncluding(List<int> memberIds, params Expression<Func<member, object>>[] includeProperties)
        {
            IQueryable<member> query = Set;
            foreach (var include in includeProperties)
            {
                query = query.Include(include);
            }
            return query.Where(m => memberIds.Contains(m.id)).ToList();
        }

        /// <summary>Loads the members, then each included path in a query of its own.</summary>
        public List<member> FindIncludingOptimized(List<int> memberIds, params Expression<Func<member, object>>[] includeProperties)
        {
            var members = Set.Where(m => memberIds.Contains(m.id)).ToList();
            foreach (var include in includeProperties)
            {
                Set.Where(m => memberIds.Contains(m.id)).Include(include).Load();
            }
            return members;
        }
    }
}
