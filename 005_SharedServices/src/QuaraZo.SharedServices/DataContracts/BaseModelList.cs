using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
	[DataContract(Namespace = "")]
	public class BaseModelList<U> : List<U>
	{
		/// <summary>
		/// Formsentities object for access database through Entity Framework
		/// </summary>
		public FormsEntities _DB { get; set; }
		public BaseModelList()
		{

		}
	}
}
