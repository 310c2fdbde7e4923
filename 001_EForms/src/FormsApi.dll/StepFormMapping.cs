using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
	/// <summary>
	/// The contract name and member names are lowercase, unlike Step's camelCase names. With
	/// EmitDefaultValue=false, an id of 0 is left out.
	/// </summary>
	[DataContract(Name = "businessprocess", Namespace = "")]
	public class StepFormMapping : BaseModel
	{
		/// <summary>
		/// id of the Business process
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "processid", Order = 0)]
		public int ProcessId { get; set; }

		/// <summary>
		/// id of the step
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "stepid", Order = 1)]
		public int StepId { get; set; }
		/// <summary>
		/// id of tge associated form
		/// </summary>
		[DataMember(EmitDefaultValue = false, Name = "formid", Order = 2)]
		public int FormId { get; set; }

		public StepFormMapping() { }
	}
}
