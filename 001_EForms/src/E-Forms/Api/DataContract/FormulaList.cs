/*
 * A serializable list of Formula items, written as a formulas collection of formula elements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// List of Formula
	/// </summary>
	[CollectionDataContract(ItemName = "formula", Name = "formulas", Namespace = "")]
	public class FormulaList : BaseModelList<Formula>
	{
		public FormulaList()
		{
		}

		public FormulaList(IEnumerable<Formula> formulas)
		{
			// Copies the given formulas into the list in their order.
			AddRange(formulas);
		}
	}

}
