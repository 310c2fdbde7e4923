/*
 * Holds a count and an average cycle time, which the operational dashboard sends as its instance
 * summary.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "durationsummary", Namespace = "")]
    public class DurationSummaryDC : BaseModel
    {
        [DataMember(Name = "total")]
        public int? Total { get; set; }

        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }
}
