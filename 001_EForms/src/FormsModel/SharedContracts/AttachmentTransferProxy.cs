using System;
using System.ServiceModel;
using QuaraZo.CommonUtils.SharedDataContract;

namespace FormsModel.SharedContracts
{
    /// <summary>
    /// A client of the routing engine service's attachment endpoint (the client endpoint "AttachmentTransferServiceProxy"
    /// of the configuration), one channel per call: the web application reads, saves and deletes attachment files through
    /// it when GlobalVariables.EnableAttachmentTransfer is on.
    /// </summary>
    public class AttachmentTransferProxy : IAttachmentTransferService
    {
        public void DeleteAttachmentsForSubmission(int submissionId, int[] attachmentIds)
        {
            Call(service => { service.DeleteAttachmentsForSubmission(submissionId, attachmentIds); return true; });
        }

        public bool DeleteAttchmentsForInstance(int[] instanceIds)
        {
            return Call(service => service.DeleteAttchmentsForInstance(instanceIds));
        }

        public void DeleteAttachmentsForBp(int[] bpIds)
        {
            Call(service => { service.DeleteAttachmentsForBp(bpIds); return true; });
        }

        /// <summary>The attachment; its content stream stays open after the call (the caller disposes the response).</summary>
        public RetrieveFileResponse RetrieveAttachment(RetrieveFileRequest request)
        {
            return Call(service => service.RetrieveAttachment(request));
        }

        public AttachmentDataDC[] RetrieveAttachmentsInfo(int[] ids)
        {
            return Call(service => service.RetrieveAttachmentsInfo(ids));
        }

        public SaveFileResponse SaveAttachment(SaveFileRequest request)
        {
            return Call(service => service.SaveAttachment(request));
        }

        private static T Call<T>(Func<IAttachmentTransferService, T> operation)
        {
            var factory = new ChannelFactory<IAttachmentTransferService>("AttachmentTransferServiceProxy");
            IAttachmentTransferService channel = factory.CreateChannel();
            bool done = false;
            try
            {
                T result = operation(channel);
                ((IClientChannel)channel).Close();
                factory.Close();
                done = true;
                return result;
            }
            finally
            {
                if (!done)
                {
                    ((IClientChannel)channel).Abort();
                    factory.Abort();
                }
            }
        }
    }
}
