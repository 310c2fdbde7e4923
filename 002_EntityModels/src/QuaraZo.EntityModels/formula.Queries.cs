using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class formula
    {
        /// <summary>A new formula of the expression that fills the field (not parsed yet).</summary>
        public static field_typed_formula CreateFieldTypedFormula(string expression, cf_fields populatedField)
        {
            var formula = new field_typed_formula { expression = expression };
            formula.populated_fields.Add(populatedField);
            populatedField.field_typed_formula = formula;
            return formula;
        }
    }
}
