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
    }
}
