using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A storage volume for attachments (cf_volumes, or the built-in database volume, id 0): its files and processes.
    /// </summary>
    [DataContract(Name = "volume", Namespace = "")]
    public class VolumeDC : BaseModel
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "fileSize", EmitDefaultValue = false)]
        public long? FileSize { get; set; }

        [DataMember(Name = "fileNumber", EmitDefaultValue = false)]
        public int? FileNumber { get; set; }

        [DataMember(Name = "bpCount", EmitDefaultValue = false)]
        public int? BpCount { get; set; }
    }
}
