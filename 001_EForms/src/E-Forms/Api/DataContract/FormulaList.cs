using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// List of Formula
	/// </summary>
	[CollectionDataContract(ItemName = "formula", Name = "formulas", Namespace = "")]
	public class FormulaList : BaseModelList<Formula>
	{
	}

}
