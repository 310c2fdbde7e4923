using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using E_Forms.Handlers;
using E_Forms.Infrastructure;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A file posted to an upload field through FileUploadHandler.ashx (FileUploadService) is stored as an attachment of the
    /// form's business process, and the link it answers downloads it through DownLoadAttachment.ashx.
    /// </summary>
    public class AttachmentUploadTests
    {
        /// <summary>The current request of the signed-in user "uploader" to the page, as ASP.NET makes it for the handler.</summary>
        private static HttpContext Current(string page, string query, TextWriter output, string contentType = null, byte[] body = null)
        {
            // The handler reads the query, content type and body from this request and writes its
            // answer to output.
            var context = new HttpContext(new HostedRequest(page, query, output, contentType, body));
            context.User = new GenericPrincipal(new GenericIdentity("uploader"), new string[0]);
            context.ApplicationInstance = new HttpApplication();
            // The handlers read HttpContext.Current rather than the context passed to them, so
            // this context is made current as well as returned.
            return HttpContext.Current = context;
        }

        /// <summary>Posts the files (a name, then its content, for each) in one request, each under the name "file", as the page posts them.</summary>
        private static JArray Upload(int formId, string uqid, int fieldId, params string[] namesAndContents)
        {
            // This boundary must be the one named in the Content-Type at 77, or no part of the
            // body is found.
            const string boundary = "----upload";
            string body = "";
            // The array is read in name/content pairs. An odd count throws
            // IndexOutOfRangeException at i + 1.
            for (int i = 0; i < namesAndContents.Length; i += 2)
            {
                body += "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + namesAndContents[i] + "\"\r\n"
                    + "Content-Type: application/octet-stream\r\n\r\n" + namesAndContents[i + 1] + "\r\n";
            }
            // The closing delimiter, with its trailing "--", ends the multipart body.
            body += "--" + boundary + "--\r\n";
            var output = new StringWriter();
            HttpContext post = Current("Handlers/FileUploadHandler.ashx", "formId=" + formId + "&uqid=" + uqid + "&fieldId=" + fieldId,
                output, "multipart/form-data; boundary=" + boundary, Encoding.UTF8.GetBytes(body));
            new FileUploadHandler().ProcessRequest(post);
            // The answer is buffered until the flush, and output is read only after it.
            post.Response.Flush();
            // The answer's "uploadedFiles" array holds one entry for each posted file, in posting
            // order.
            return (JArray)JObject.Parse(output.ToString())["uploadedFiles"];
        }

        /// <summary>What the link's download through DownLoadAttachment.ashx answers.</summary>
        private static string Download(string link)
        {
            var received = new StringWriter();
            // Only the text after '?' becomes the query, as in "req=DownLoad&aid=…". A link
            // without '?' gives IndexOf -1, so the whole link would become the query.
            HttpContext download = Current("Handlers/DownLoadAttachment.ashx", link.Substring(link.IndexOf('?') + 1), received);
            new DownLoadAttachment().ProcessRequest(download);
            download.Response.Flush();
            return received.ToString();
        }

        [Fact]
        public void AnUploadedFileIsDownloadedByItsLinkAndAFileOfAnExtensionTheFieldRefusesIsNotStored()
        {
            // The settings, read as the application starts (before any request).
            Assert.NotNull(FormsLoggingService.Current);
            Assert.False(GlobalVariables.EnableAttachmentTransfer);
            // The tag keeps names unique, so rows left by earlier runs never match.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            int formId, fieldId;
            using (var db = new LFFormsEntities())
            {
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                var form = new cf_forms { name = "upload " + tag, date_created = DateTime.UtcNow };
                form.cf_bp_processes.Add(process);
                // The field accepts only txt and pdf. This is why the .exe posted at 116 is
                // refused.
                var field = new cf_fields { cf_forms = form, label = "Receipt", type = "doc", file_extensions = "txt,pdf", range_datetime_min = DateTime.UtcNow, range_datetime_max = DateTime.UtcNow };
                db.cf_fields.Add(field);
                db.SaveChanges();
                formId = form.form_id;
                fieldId = field.field_id;
            }
            string uqid = "page" + tag;
            HostedRequest.Run(() =>
            {
                JToken refused = Upload(formId, uqid, fieldId, "tool.exe", "MZ")[0];
                // A refused file is reported in the answer with uploadSuccess false rather than
                // thrown.
                Assert.False((bool)refused["uploadSuccess"]);

                JToken uploaded = Upload(formId, uqid, fieldId, "receipt.txt", "paid in full")[0];
                // When the upload fails, the handler's error message is shown.
                Assert.True((bool)uploaded["uploadSuccess"], (string)uploaded["errorMessage"]);
                Assert.Equal("receipt.txt", (string)uploaded["fileName"]);
                string link = (string)uploaded["downloadLink"];
                Assert.Contains("DownLoadAttachment.ashx?req=DownLoad&aid=", link);
                Assert.Equal("paid in full", Download(link));

                // two files posted at once are both stored, each as itself
                JArray both = Upload(formId, uqid, fieldId, "first.txt", "one", "second.txt", "two");
                Assert.Equal(new[] { "first.txt", "second.txt" }, both.Select(f => (string)f["fileName"]));
                // The second link downloads the second file's own content, not the first's.
                Assert.Equal("two", Download((string)both[1]["downloadLink"]));
            });
        }
    }
}
