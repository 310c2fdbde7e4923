using System.Runtime.Serialization;
using System.ServiceModel;
using QuaraZo.CommonUtils;

namespace FormsModel.SharedContracts
{
    /// <summary>What to export of a report, and for whom: the export service writes the file to the temporary folder.</summary>
    [DataContract]
    public class ReportingExportParameters
    {
        [DataMember] public int SubViewId { get; set; }
        /// <summary>The static report (snapshot) exported, or 0.</summary>
        [DataMember] public int SrId { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public ExportFileType FileType { get; set; }
        [DataMember] public ExportDataType DataType { get; set; }
        [DataMember] public bool ShowDataMarker { get; set; }
        [DataMember] public string SortBy { get; set; }
        [DataMember] public string SortType { get; set; }
        /// <summary>Whether the export service mails the file itself.</summary>
        [DataMember] public bool SendEmail { get; set; }
        [DataMember] public string FormsHost { get; set; }
        [DataMember] public string Culture { get; set; }
        [DataMember] public string TimeZone { get; set; }
        [DataMember] public string DateFormat { get; set; }
        [DataMember] public string DateTimeFormat { get; set; }
        [DataMember] public string SID { get; set; }
        [DataMember] public int TenantId { get; set; }
        /// <summary>The name of the exported file in the temporary folder, once exported.</summary>
        [DataMember] public string Download { get; set; }
        /// <summary>The business process whose instances or tasks are exported (0: none).</summary>
        [DataMember] public int BpId { get; set; }
        /// <summary>The custom report (view profile) exported (0: none).</summary>
        [DataMember] public int ViewId { get; set; }
        [DataMember] public ExportModeType ExportMode { get; set; }
        /// <summary>The list's filter: a JSON object of column names and conditions (BPInstancesFilter.AppendFilter).</summary>
        [DataMember] public string Filter { get; set; }
        /// <summary>Where the export service mails the file when <see cref="SendEmail"/>.</summary>
        [DataMember] public string EmailTo { get; set; }
        /// <summary>Whether the exported durations leave out the weekends (the file's name says so).</summary>
        [DataMember] public bool WithStar { get; set; }
        /// <summary>The user the export is made for (whose rights apply); the service reads <see cref="SID"/> and <see cref="TenantId"/>.</summary>
        [IgnoreDataMember] public ObnevioIdentity CurrentUser { get; set; }
    }

    /// <summary>The export service's answer: the file it wrote.</summary>
    [DataContract]
    public class FileExportResultMessage
    {
        [DataMember] public string FileName { get; set; }

        /// <summary>Where the export service wrote the file (both programs run on one server).</summary>
        [DataMember] public string FilePath { get; set; }

        private System.IO.Stream fileStream;

        /// <summary>The exported file, opened for reading on first use; the caller disposes it.</summary>
        [IgnoreDataMember]
        public System.IO.Stream FileStream
        {
            get { return fileStream ?? (fileStream = System.IO.File.OpenRead(FilePath)); }
        }
    }

    /// <summary>The WCF contract of the form export service, which exports reports to files.</summary>
    [ServiceContract]
    public interface IFormExportService
    {
        [OperationContract]
        FileExportResultMessage ExportProcessData(ReportingExportParameters parameters);
    }

    /// <summary>
    /// A client of the form export service. The export is the routing engine service's (its ExportProcessInstance_Sync, the
    /// same job under another name), so this client goes through <see cref="RoutingEngineServiceProxy"/>.
    /// </summary>
    public class FormExportServiceProxy
    {
        public FileExportResultMessage ExportProcessData(ReportingExportParameters parameters)
        {
            string filePath = new RoutingEngineServiceProxy().ExportProcessInstance(parameters);
            return new FileExportResultMessage { FileName = System.IO.Path.GetFileName(filePath), FilePath = filePath };
        }
    }
}
