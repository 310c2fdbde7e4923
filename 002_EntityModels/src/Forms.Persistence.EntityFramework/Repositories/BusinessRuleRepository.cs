using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The rules that assign tasks: a team's own rules, and the preconfigured ones that belong to no team.
    /// </summary>
    public class BusinessRuleRepository : BaseRepository<business_rule>, IBusinessRuleRepository
    {
        public BusinessRuleRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public IEnumerable<business_rule> FindTeamRules(int teamId)
        {
            return All.Where(r => r.team_id == teamId && !r.is_deleted).ToList();
        }

        public IEnumerable<business_rule> FindPreconfiguredRules()
        {
            return All.Where(r => r.team_id == null && !r.is_deleted).ToList();
        }

        public ICollection<business_rule> GetRulesByFilter(Expression<Func<business_rule, bool>> filter)
        {
            return All.Where(filter).ToList();
        }

        /// <summary>
        /// The name of the assignment: the name of the rule (of the team, or preconfigured) that already holds this
        /// script, or else the hint made unique among those rules with a number, as "hint (2)".
        /// </summary>
        public string GetAssignmentName(string hintName, string script, int? teamId)
        {
            var rules = All.Where(r => r.team_id == teamId && !r.is_deleted);
            var same = rules.FirstOrDefault(r => r.script == script);
            if (same != null)
            {
                return same.name;
            }
            var names = new HashSet<string>(rules.Select(r => r.name).ToList(), StringComparer.OrdinalIgnoreCase);
            var name = hintName;
            for (int i = 2; names.Contains(name); i++)
            {
                name = string.Format("{0} ({1})", hintName, i);
            }
            return name;
        }

        public business_rule FindFirstRuleByNameTeamId(string name, int teamId)
        {
            return All.FirstOrDefault(r => r.name == name && r.team_id == teamId && !r.is_deleted);
        }
    }
}
