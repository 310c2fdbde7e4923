using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class field_typed_formula
    {
        /// <summary>Whether the formula does not parse (its parsed expression is unset while it does not).</summary>
        public bool HasError()
        {
            return this.parsed_expression == null;
        }

        /// <summary>What is wrong with the formula: a syntax error while it does not parse, else none.</summary>
        public FormulaErrorType GetErrorType()
        {
            return HasError() ? FormulaErrorType.SyntaxError : FormulaErrorType.None;
        }

        /// <summary>The fields that trigger the formula: those of its fields' forms that hold a variable it reads.</summary>
        public IEnumerable<field_typed_operand> GetTypedOperands()
        {
            var memberIds = new HashSet<int>(this.operands.Select(m => m.id));
            return this.populated_fields.Where(f => f.cf_forms != null).SelectMany(f => f.cf_forms.cf_fields).Distinct()
                .Where(f => f.cf_bp_dataset != null && memberIds.Contains(f.cf_bp_dataset.member_id))
                .Select(f => new field_typed_operand { formula = this, trigger_field = f })
                .ToList();
        }
    }
}
