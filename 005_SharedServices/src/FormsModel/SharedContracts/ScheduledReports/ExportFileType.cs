using System.ComponentModel;

namespace FormsModel.SharedContracts
{
    /// <summary>The file a report is exported to: a view's data as CSV, or a chart as PDF or PNG.</summary>
    public enum ExportFileType
    {
        [Description("view_csv")]
        VIEW_CSV,
        [Description("chart_pdf")]
        CHART_PDF,
        [Description("chart_png")]
        CHART_PNG
    }

    /// <summary>Which data an export holds.</summary>
    public enum ExportDataType
    {
        /// <summary>Every row of the report (not only the page shown).</summary>
        AllData,
        /// <summary>Business process instances.</summary>
        BPInstance
    }
}
