using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A dashboard of a business process as the user lists it (v_dashboard): its process, type, name and whether it is a favourite.
    /// </summary>
    [DataContract(Name = "dashboard", Namespace = "")]
    public class DashboardDC : BaseModel
    {
        [DataMember(Name = "bpId", EmitDefaultValue = false)]
        public int? BPId { get; set; }

        [DataMember(Name = "dashboardId", EmitDefaultValue = false)]
        public int? DashboardId { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "processName", EmitDefaultValue = false)]
        public string ProcessName { get; set; }

        [DataMember(Name = "isFavorite", EmitDefaultValue = false)]
        public bool? IsFavorite { get; set; }
    }
}
