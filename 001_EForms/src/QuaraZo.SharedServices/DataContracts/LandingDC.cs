using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A landing page (landing filter): its name, the friendly name it is opened by, and which business processes it lists (JSON: type and bpList).</summary>
    [DataContract(Name = "landing", Namespace = "")]
    public class LandingDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "friendlyName")]
        public string FriendlyName { get; set; }

        /// <summary>{"type": a LandingType, "bpList": [{"id": business process id}, ...]} (the processes of a SELECTED landing).</summary>
        [DataMember(Name = "bpListJson")]
        public string BpListJson { get; set; }
    }

    [CollectionDataContract(Name = "landings", ItemName = "landing", Namespace = "")]
    public class LandingDCList : BaseModelList<LandingDC>
    {
    }

    [DataContract(Name = "landingResponse", Namespace = "")]
    public class LandingDCListResponse
    {
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "landings")]
        public LandingDCList LandingDCList { get; set; }
    }
}
