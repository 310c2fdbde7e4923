using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>How a report is produced: for the page (DEFAULT) or as a static file such as an Excel export (STATIC).</summary>
    public enum ReportingMode
    {
        DEFAULT,
        STATIC
    }

    /// <summary>Field selection of a report query and its reporting mode.</summary>
    public class InstanceMetricQueryParameters : DCFieldsSelectorBase
    {
        public ReportingMode ReportingMode { get; private set; }

        /// <param name="fields">The fields of the data contracts to fill ("all" for every one).</param>
        /// <param name="reportingMode">"default" or "static" (any case).</param>
        public InstanceMetricQueryParameters(string fields, string reportingMode)
        {
            _FieldArrayStr = fields;
            ReportingMode = (ReportingMode)Enum.Parse(typeof(ReportingMode), string.IsNullOrEmpty(reportingMode) ? "default" : reportingMode, true);
        }
    }
}
