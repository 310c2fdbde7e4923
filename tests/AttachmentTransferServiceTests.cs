/*
 * Saves a small text attachment through AttachmentTransferService, then uses the id returned by
 * SaveAttachment to read back its file name and, with NeedData set, its stream content.
 */
using System.IO;
using System.Text;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The routing service's attachment transfer: an attachment saved through it is given back with its content.</summary>
    public class AttachmentTransferServiceTests
    {
        [Fact]
        public void ASavedAttachmentIsRetrievedWithItsContent()
        {
            var service = new AttachmentTransferService();
            var request = new SaveFileRequest
            {
                AttachmentData = new AttachmentDataDC { FileName = "note.txt" },
                DataStream = new MemoryStream(Encoding.UTF8.GetBytes("hello"))
            };
            // The id the service assigns is the only link between the save and the later lookups.
            int id = service.SaveAttachment(request).Attachment.AttachmentId;

            Assert.Equal("note.txt", Assert.Single(service.RetrieveAttachmentsInfo(new[] { id })).FileName);
            // An empty id array is expected to return an empty list rather than fail.
            Assert.Empty(service.RetrieveAttachmentsInfo(new int[0]));
            // The using block disposes the RetrieveFileResponse once its Data stream has been
            // read.
            using (RetrieveFileResponse response = service.RetrieveAttachment(new RetrieveFileRequest { AttachmentId = id, NeedData = true }))
            {
                Assert.Equal("hello", new StreamReader(response.Data).ReadToEnd());
            }
        }
    }
}
