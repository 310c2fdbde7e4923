using System.Runtime.Serialization;

namespace SharedServices.DataContracts.BusinessProcessDefinition
{
    /// <summary>
    /// A custom error event of a business process (cf_bp_custom_errors); no error_id: a new one.
    /// </summary>
    [DataContract(Name = "customError", Namespace = "")]
    public class CustomErrorEventDC
    {
        [DataMember(Name = "bp_id")]
        public int bp_id { get; set; }

        [DataMember(Name = "error_id")]
        public int? error_id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }
    }
}
