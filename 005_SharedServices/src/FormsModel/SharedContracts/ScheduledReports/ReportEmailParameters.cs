using System.Collections.Generic;

namespace FormsModel.SharedContracts
{
    /// <summary>
    /// The mail of a scheduled report (report_email_scheduling.email_definition_json): its subject and body, who gets it,
    /// and what it carries of the report (a link to it, the exported file, or both) in which file type.
    /// </summary>
    public class ReportEmailParameters
    {
        /// <summary>What a scheduled report's mail offers of the report.</summary>
        public enum ReportOptions
        {
            /// <summary>The report is shown in the mail's body.</summary>
            Preview,
            /// <summary>A link that opens the report in Forms (for users who may sign in).</summary>
            ShowLink,
            /// <summary>The exported file is attached.</summary>
            DownloadOnly,
            /// <summary>A link that downloads the exported file.</summary>
            DownloadAndShowLink
        }

        public string Subject { get; set; }

        /// <summary>The body (HTML); the tokens {/_current_date}, {/_current_datetime} and {/_current_time} are replaced when it is sent.</summary>
        public string Body { get; set; }

        public List<AuthorizedViewer> Receivers { get; set; } = new List<AuthorizedViewer>();

        public List<ReportOptions> ReportOption { get; set; } = new List<ReportOptions>();

        public ExportFileType FileType { get; set; }

        /// <summary>Whether the report is mailed (else it is only saved to the repository).</summary>
        public bool SendEmail { get; set; }
    }
}
