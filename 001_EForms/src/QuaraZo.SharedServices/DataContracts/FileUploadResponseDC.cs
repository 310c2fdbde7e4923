using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The files of an upload request, each with its outcome.
    /// </summary>
    [DataContract(Name = "fileUploadResponse", Namespace = "")]
    public class FileUploadResponseDC
    {
        [DataMember(Name = "uploadedFiles")]
        public FileUploadInfo[] UploadedFiles { get; set; }
    }
}
