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
    }
}
