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
        /// <summary>The user the export is made for (whose rights apply); the service reads <see cref="SID"/> and <see cref="TenantId"/>.</summary>
        [IgnoreDataMember] public ObnevioIdentity CurrentUser { get; set; }
    }

    /// <summary>The export service's answer: the file it wrote.</summary>
    [DataContract]
    public class FileExportResultMessage
    {
        [DataMember] public string FileName { get; set; }
    }

    /// <summary>The WCF contract of the form export service, which exports reports to files.</summary>
    [ServiceContract]
    public interface IFormExportService
    {
        [OperationContract]
        FileExportResultMessage ExportProcessData(ReportingExportParameters parameters);
    }

    /// <summary>A client of the form export service (the endpoint "FormExportServiceProxy" of the configuration).</summary>
    public class FormExportServiceProxy
    {
        public FileExportResultMessage ExportProcessData(ReportingExportParameters parameters)
        {
            using (var factory = new ChannelFactory<IFormExportService>("FormExportServiceProxy"))
            {
                IFormExportService channel = factory.CreateChannel();
                try
                {
                    return channel.ExportProcessData(parameters);
                }
                finally
                {
                    ((IClientChannel)channel).Abort();
                }
            }
        }
    }
}
