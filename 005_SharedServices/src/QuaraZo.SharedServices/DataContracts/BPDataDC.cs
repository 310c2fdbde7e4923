using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A row of business process data as a store query returns it: its id (column "id").
    /// </summary>
    [DataContract(Name = "bpdata", Namespace = "")]
    public class BPDataDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
    }
}
