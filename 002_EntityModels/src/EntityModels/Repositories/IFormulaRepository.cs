/*
 * Manages field formulas: the formula ids of a form, typed formulas for given fields and deletion
 * by id. It also updates formulas in the database and deletes the operands of a formula given a
 * set of referenced member ids.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IFormulaRepository : IEntityRepository<formula>
    {
        List<int> ObtainFieldFormulaIds(int formId);
        List<field_typed_formula> ObtainFieldFormula(IEnumerable<cf_fields> fieldList);
        void DeleteFieldFormulas(List<int> formulaIdList);
        void UpdateDBFormulas();
        void DeleteFormulaOperands(field_typed_formula formula, HashSet<int> referencedMemberIds);
    }
}
