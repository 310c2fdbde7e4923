using FormsDataObjects.SaveToObnevio;
using FormsModel.SharedContracts;

namespace QuaraZo.Routing.SaveToObnevio
{
    /// <summary>
    /// One run of a scheduled report, queued for the report generator: the mail to send and the repository folder to
    /// save to (either or both), with the export of the report they carry.
    /// </summary>
    public class ScheduledEmailTaskParameters
    {
        public bool SendEmail { get; set; }

        public bool SaveToObnevio { get; set; }

        public STLConf SaveToLFParameters { get; set; }

        public ReportEmailParameters emailParameters { get; set; }

        public ReportingExportParameters exportParameters { get; set; }
    }
}
