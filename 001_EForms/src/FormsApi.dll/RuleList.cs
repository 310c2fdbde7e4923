using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// List of Rule
	/// </summary>
	[CollectionDataContract(ItemName = "rule", Name = "rules", Namespace = "")]
	public class RuleList : BaseModelList<Rule>
	{
	}

}
