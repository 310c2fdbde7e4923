/*
 * The result of one file upload, written under data contract names; most members are left out of
 * the output while they hold their default value.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The outcome of one uploaded attachment: its name, size, session attachment id and download link, or why it failed.
    /// </summary>
    [DataContract(Name = "file", Namespace = "")]
    public class FileUploadInfo
    {
        /// <summary>
        /// UploadSuccess is the only member written even when false, so a reader can always tell
        /// success from failure.
        /// </summary>
        [DataMember(Name = "uploadSuccess")]
        public bool UploadSuccess { get; set; }

        [DataMember(Name = "fileName", EmitDefaultValue = false)]
        public string FileName { get; set; }

        [DataMember(Name = "downloadLink", EmitDefaultValue = false)]
        public string DownloadLink { get; set; }

        /// <summary>
        /// SizeLimit is a long, so 0 counts as its default and is left out rather than written as
        /// 0.
        /// </summary>
        [DataMember(Name = "sizeLimit", EmitDefaultValue = false)]
        public long SizeLimit { get; set; }

        [DataMember(Name = "sessionAttachmentId", EmitDefaultValue = false)]
        public string SessionAttachmentId { get; set; }

        /// <summary>
        /// False is the bool default and is omitted, so a reader sees no showPreview member at all
        /// rather than false.
        /// </summary>
        [DataMember(Name = "showPreview", EmitDefaultValue = false)]
        public bool ShowPreview { get; set; }

        [DataMember(Name = "uploadWidth", EmitDefaultValue = false)]
        public string UploadWidth { get; set; }

        [DataMember(Name = "pdfHeight", EmitDefaultValue = false)]
        public string PdfHeight { get; set; }

        [DataMember(Name = "errorMessage", EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }
}
