using QuaraZo.SharedServices.DataContracts;
using System.Runtime.Serialization;

namespace SharedServices.DataContracts
{
    /// <summary>
    /// A token of a lookup rule (cf_lookup_tokens): the field token matched to a column of the external data source.
    /// </summary>
    [DataContract(Name = "lookupTokenMatch", Namespace = "")]
    public class LookupTokenMatchDC : BaseModel
    {
        [DataMember(Name = "token", EmitDefaultValue = false)]
        public string Token { get; set; }

        [DataMember(Name = "externalColumn", EmitDefaultValue = false)]
        public string ExternalColumn { get; set; }

        [DataMember(Name = "position", EmitDefaultValue = false)]
        public int? Position { get; set; }

        [DataMember(Name = "isTrigger", EmitDefaultValue = false)]
        public short? IsTrigger { get; set; }
    }
}
