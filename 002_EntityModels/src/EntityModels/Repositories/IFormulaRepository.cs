using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IFormulaRepository : IEntityRepository<formula>
    {
        List<int> ObtainFieldFormulaIds(int formId);
        void DeleteFieldFormulas(List<int> formulaIdList);
        void UpdateDBFormulas();
        void DeleteFormulaOperands(field_typed_formula formula, HashSet<int> referencedMemberIds);
    }
}
