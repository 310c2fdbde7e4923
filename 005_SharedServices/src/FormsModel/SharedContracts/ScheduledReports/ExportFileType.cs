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
        CHART_PNG,
        /// <summary>The instance and report exports' files (BPInstancesExport): CSV, Excel, an image, PDF.</summary>
        [Description("csv")]
        Csv,
        [Description("xlsx")]
        Excel,
        [Description("jpeg")]
        Image,
        [Description("pdf")]
        Pdf
    }

    /// <summary>Which data an export holds.</summary>
    public enum ExportDataType
    {
        /// <summary>Every row of the report (not only the page shown).</summary>
        AllData,
        /// <summary>Business process instances.</summary>
        BPInstance,
        /// <summary>The tasks (worker instances) of business process instances.</summary>
        TaskInstance,
        /// <summary>A custom report (view profile).</summary>
        CustomReport,
        /// <summary>A saved snapshot (static report).</summary>
        SavedReport
    }

    /// <summary>
    /// From where an export was asked: the process's current instance list, its insights report, a custom report's drill-down,
    /// or a custom report.
    /// </summary>
    public enum ExportModeType
    {
        Current,
        Insights,
        Drill,
        Standard
    }
}
