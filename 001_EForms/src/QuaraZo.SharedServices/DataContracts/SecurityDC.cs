using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A user ("u") or group ("g") given access to an item (a dashboard, a report), by its SID.
    /// </summary>
    [DataContract(Name = "viewer", Namespace = "")]
    public class SecurityDC : BaseModel
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }
    }
}
