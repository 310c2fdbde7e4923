/*
 * Carries one approver's counts by due-date state; the operational dashboard lists these for both
 * its user totals and its team totals.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [DataContract(Name = "approvertotal", Namespace = "")]
    public class ApproverTotalDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The due-state counts are separate values, and nothing here makes them add up to a total.
        /// </summary>
        [DataMember(Name = "onTime")]
        public int? OnTime { get; set; }

        [DataMember(Name = "dueWithin24Hours")]
        public int? DueWithin24Hours { get; set; }

        [DataMember(Name = "overdue")]
        public int? Overdue { get; set; }
    }
}
