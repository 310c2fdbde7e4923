/*
 * Carries a name, a SID, a count and an average cycle time; the operational dashboard uses a list
 * of these for its running task totals.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "performancemetric", Namespace = "")]
    public class PerformanceMetricDC : BaseModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }
}
