using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// Type is left out of output when null, and Rule neither reads nor stores it. Only the id,
	/// operator and value survive a database round trip.
	/// </summary>
	[DataContract(Name = "criterion", Namespace = "")]
	public class RuleCriterion
	{
		/// <summary>
		/// ID of the field to be referenced in the comparison
		/// </summary>
		[DataMember(Name = "referenceFieldId", Order = 0)]
		public int ConditionalFieldId { get; set; }

		/// <summary>
		/// Formula operator, for example: begins with, ends with, equals
		/// </summary>
		[DataMember(Name = "operator", Order = 1)]
		public string Operator { get; set; }

		/// <summary>
		/// Value to compare with the operator
		/// </summary>
		[DataMember(Name = "value", Order = 2)]
		public string Condition { get; set; }

		/// <summary>
		/// What the referenced value is compared as (the designer's criterion type)
		/// </summary>
		[DataMember(Name = "type", EmitDefaultValue = false, Order = 3)]
		public string Type { get; set; }

		public RuleCriterion() { }
	}
}
