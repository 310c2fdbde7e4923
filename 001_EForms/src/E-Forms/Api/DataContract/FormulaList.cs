using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    /// <summary>The formulas of a form (what the designer saves and the form generator reads).</summary>
    [CollectionDataContract(Name = "formulas", Namespace = "", ItemName = "formula")]
    public class FormulaList : List<Formula>
    {
        public FormulaList()
        {
        }

        public FormulaList(IEnumerable<Formula> formulas) : base(formulas)
        {
        }
    }
}
