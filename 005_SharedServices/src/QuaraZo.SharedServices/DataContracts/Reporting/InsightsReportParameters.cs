using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts.Reporting
{
    /// <summary>What an insights chart is asked for: the business process, and the period its tasks finished in (open bounds where none).</summary>
    [DataContract(Name = "insightsReportParameters", Namespace = "")]
    public class InsightsReportParameters
    {
        [DataMember(Name = "bpId")]
        public int BpId { get; set; }

        [DataMember(Name = "startDate")]
        public DateTime? StartDate { get; set; }

        [DataMember(Name = "endDate")]
        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// An insights chart's data: its categories (Labels) and its series, each with one value a category (a scatter plot's
    /// series are its points: x and y).
    /// </summary>
    [DataContract(Name = "insightReport", Namespace = "")]
    public class InsightReportParsedDC
    {
        [DataMember(Name = "chartType")]
        public string ChartType { get; set; }

        [DataMember(Name = "labels")]
        public List<string> Labels { get; set; } = new List<string>();

        [DataMember(Name = "series")]
        public List<InsightReportSeriesDC> Series { get; set; } = new List<InsightReportSeriesDC>();
    }

    [DataContract(Name = "series", Namespace = "")]
    public class InsightReportSeriesDC
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "values")]
        public List<double> Values { get; set; } = new List<double>();
    }
}
