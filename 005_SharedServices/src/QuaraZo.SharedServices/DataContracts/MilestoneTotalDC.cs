/*
 * Carries one milestone's count and average cycle time; the operational dashboard uses it for both
 * its current totals and its history totals.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "milestonetotal", Namespace = "")]
    public class MilestoneTotalDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "total")]
        public int? Total { get; set; }

        /// <summary>
        /// A double, so an average keeps its fraction.
        /// </summary>
        [DataMember(Name = "cycleTime")]
        public double? CycleTime { get; set; }
    }
}
