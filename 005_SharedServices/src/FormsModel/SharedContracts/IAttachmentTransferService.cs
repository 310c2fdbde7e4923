using System;
using System.IO;
using System.ServiceModel;
using QuaraZo.CommonUtils.SharedDataContract;

namespace FormsModel.SharedContracts
{
    /// <summary>
    /// The routing engine service's WCF contract for the attachments of submissions: the web application reads,
    /// saves and deletes attachment files through it.
    /// </summary>
    [ServiceContract]
    public interface IAttachmentTransferService
    {
        [OperationContract]
        void DeleteAttachmentsForSubmission(int submissionId, int[] attachmentsToDelete);

        [OperationContract]
        bool DeleteAttchmentsForInstance(int[] instanceIds);

        /// <summary>Deletes the attachment files of the business processes' instances.</summary>
        [OperationContract]
        void DeleteAttachmentsForBp(int[] bpIds);

        [OperationContract]
        RetrieveFileResponse RetrieveAttachment(RetrieveFileRequest request);

        [OperationContract]
        AttachmentDataDC[] RetrieveAttachmentsInfo(int[] ids);

        [OperationContract]
        SaveFileResponse SaveAttachment(SaveFileRequest request);
    }

    /// <summary>Asks for one attachment, with or without its content.</summary>
    [MessageContract]
    public class RetrieveFileRequest
    {
        [MessageBodyMember]
        public int AttachmentId { get; set; }

        [MessageBodyMember]
        public bool NeedData { get; set; }
    }

    /// <summary>An attachment's description and, when asked for, its content as a stream.</summary>
    [MessageContract]
    public class RetrieveFileResponse : IDisposable
    {
        [MessageHeader]
        public AttachmentDataDC Attachment { get; set; }

        [MessageBodyMember]
        public Stream Data { get; set; }

        public void Dispose()
        {
            if (Data != null)
            {
                Data.Dispose();
                Data = null;
            }
        }
    }

    /// <summary>An attachment to save: its description and its content.</summary>
    [MessageContract]
    public class SaveFileRequest : IDisposable
    {
        [MessageHeader]
        public AttachmentDataDC AttachmentData { get; set; }

        [MessageBodyMember]
        public Stream DataStream { get; set; }

        public void Dispose()
        {
            if (DataStream != null)
            {
                DataStream.Dispose();
                DataStream = null;
            }
        }
    }

    /// <summary>The saved attachment as the database now holds it.</summary>
    [MessageContract]
    public class SaveFileResponse
    {
        [MessageBodyMember]
        public AttachmentDataDC Attachment { get; set; }

        public SaveFileResponse()
        {
        }

        public SaveFileResponse(AttachmentDataDC attachment)
        {
            Attachment = attachment;
        }
    }
}
