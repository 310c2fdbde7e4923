using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// List of Form
	/// </summary>
	[CollectionDataContract(ItemName = "form", Name = "form", Namespace = "")]
	[KnownType(typeof(Form))]
	public class FormList : BaseModelList<Form>
	{

	}
}
