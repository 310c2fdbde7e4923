/*
 * Declares lookups for business_rule entities on top of the generic repository. It provides an
 * IQueryable of all rules, the team and preconfigured sets, a filtered collection, and name
 * lookups scoped by team id, which is nullable in GetAssignmentName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IBusinessRuleRepository : IEntityRepository<business_rule>
    {
        IQueryable<business_rule> All { get; }
        IEnumerable<business_rule> FindTeamRules(int teamId);
        IEnumerable<business_rule> FindPreconfiguredRules();
        ICollection<business_rule> GetRulesByFilter(Expression<System.Func<business_rule, bool>> filter);
        string GetAssignmentName(string hintName, string script, int? teamId);
        business_rule FindFirstRuleByNameTeamId(string name, int teamId);
    }
}
