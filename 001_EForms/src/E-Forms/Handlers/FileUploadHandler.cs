using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;
using FormsModel.SharedContracts;
using Newtonsoft.Json;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Takes the files posted to an upload field of a form (Handlers/FileUploadHandler.ashx: the form's id "formId", the
    /// page's id "uqid" and the field's DOM id "fieldId", in the query or the posted form) and answers the outcome of each
    /// as JSON (FileUploadService); holds the rules of an upload (allowed extensions, size limits, where the file is stored,
    /// its download link) that FileUploadService applies.
    /// </summary>
    public class FileUploadHandler : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        private static readonly string[] ImageExts = { "jpg", "jpeg", "png", "gif", "bmp", "svg" };

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            var service = new FileUploadService(int.Parse(request["formId"]), request["uqid"], request["fieldId"], request.Files);
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(service.UploadFiles()));
        }

        /// <summary>The width the field shows its files at: its size in pixels, else the whole width.</summary>
        public static string GetUploadWidth(cf_fields field)
        {
            return field.size.HasValue && field.size.Value > 0 ? field.size.Value.ToString(CultureInfo.InvariantCulture) + "px" : "100%";
        }

        /// <summary>
        /// The extensions (lower case, without dot) the field takes: its own list, within the server's allowing list
        /// when both have one (empty when they share none); null when neither limits them.
        /// </summary>
        public static string[] GetAllowedExts(cf_fields field)
        {
            string[] own = SplitExts(field.file_extensions);
            string[] server = SplitExts(FormsAppContext.Current.OptionRepository.GetFileExtensionAllowingList());
            if (own.Length > 0 && server.Length > 0)
            {
                return own.Intersect(server).ToArray();
            }
            return own.Length > 0 ? own : server.Length > 0 ? server : null;
        }

        /// <summary>
        /// Whether a file of <paramref name="length"/> bytes is over the server's limit or the field's (both in MB; a limit
        /// that is not set, 0, limits nothing).
        /// </summary>
        public static bool IsFileSizeExceedLimit(long length, int fileMaxSizeServerSetting, int? fileMaxSizeFormSetting = null)
        {
            long limit = long.MaxValue;
            foreach (int megabytes in new[] { fileMaxSizeServerSetting, fileMaxSizeFormSetting ?? 0 }.Where(m => m > 0))
            {
                limit = Math.Min(limit, (long)megabytes * 1048576);
            }
            return length > limit;
        }

        /// <summary>The posted file's name without the client's folders; <paramref name="ext"/> its extension, lower case, without dot.</summary>
        public static string ProcessFileName(string postedFileName, out string ext)
        {
            string fileName = Path.GetFileName(postedFileName.Replace('\\', '/'));
            ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            return fileName;
        }

        /// <summary>
        /// Whether a file with the extension <paramref name="ext"/> may be uploaded: not on the server's blocking list (when
        /// blocking is on), and in <paramref name="allowedExts"/> when that is given.
        /// </summary>
        public static bool IsValidExtension(string ext, string[] allowedExts = null)
        {
            var options = FormsAppContext.Current.OptionRepository;
            if (options.GetFileExtensionBlockingEnabled() && SplitExts(options.GetFileExtensionBlockingList()).Contains(ext))
            {
                return false;
            }
            return allowedExts == null || allowedExts.Contains(ext);
        }

        /// <summary>Whether the image may carry an orientation (EXIF) to apply before it is stored.</summary>
        public static bool NeedRotateImg(string ext)
        {
            return ext == "jpg" || ext == "jpeg";
        }

        /// <summary>The image turned upright as its EXIF orientation says (JPEG); the image as posted when it says nothing.</summary>
        public static Stream RotateImg(Stream imageStream)
        {
            const int OrientationId = 0x0112;
            using (Image image = Image.FromStream(imageStream))
            {
                if (!image.PropertyIdList.Contains(OrientationId))
                {
                    imageStream.Position = 0;
                    return imageStream;
                }
                RotateFlipType flip;
                switch (image.GetPropertyItem(OrientationId).Value[0])
                {
                    case 2: flip = RotateFlipType.RotateNoneFlipX; break;
                    case 3: flip = RotateFlipType.Rotate180FlipNone; break;
                    case 4: flip = RotateFlipType.Rotate180FlipX; break;
                    case 5: flip = RotateFlipType.Rotate90FlipX; break;
                    case 6: flip = RotateFlipType.Rotate90FlipNone; break;
                    case 7: flip = RotateFlipType.Rotate270FlipX; break;
                    case 8: flip = RotateFlipType.Rotate270FlipNone; break;
                    default: imageStream.Position = 0; return imageStream;
                }
                image.RotateFlip(flip);
                image.RemovePropertyItem(OrientationId);
                var rotated = new MemoryStream();
                image.Save(rotated, ImageFormat.Jpeg);
                return rotated;
            }
        }

        /// <summary>
        /// Stores the file as an attachment where the business process keeps its attachments (the database, the server's
        /// attachment folder or its volume), through the routing engine service when attachment transfer is on.
        /// </summary>
        public static AttachmentDataDC StoreFile(cf_business_processes bp, string fileName, Stream content)
        {
            var storage = (AttachmentStorageType)(bp.storage_type ?? 0);
            var attachment = new AttachmentDataDC
            {
                FileName = fileName,
                StorageType = (byte)(storage == AttachmentStorageType.Database ? StorageType.Database : StorageType.FileSystem),
                VolumeId = storage == AttachmentStorageType.Volume ? bp.volume_id ?? 0 : 0
            };
            if (GlobalVariables.EnableAttachmentTransfer)
            {
                return new AttachmentTransferProxy().SaveAttachment(new SaveFileRequest { AttachmentData = attachment, DataStream = content }).Attachment;
            }
            cf_bp_attachment_data entity = attachment.Convert();
            AttachmentHelper.Instance.SaveAttachmentAndAddInDB(FormsAppContext.Current, entity, content);
            return new AttachmentDataDC(entity);
        }

        /// <summary>The link that downloads the attachment listed as <paramref name="attachId"/> for the page <paramref name="uniqueId"/> (DownLoadAttachment).</summary>
        public static string ConstructDownloadUrl(int attachId, string uniqueId)
        {
            return VirtualPathUtility.ToAbsolute("~/Handlers/DownLoadAttachment.ashx") + "?req=DownLoad&aid=" + attachId
                + "&authkey=" + HttpUtility.UrlEncode(uniqueId);
        }

        /// <summary>Whether the field shows the file itself below it: an image or a PDF, which a browser displays.</summary>
        public static bool CheckShowPreview(cf_fields field, string ext)
        {
            return ext == "pdf" || ImageExts.Contains(ext);
        }

        /// <summary>The height of a PDF's preview: a portrait page (A4) at the field's width (800px when the field takes the whole width).</summary>
        public static string CalculatePdfHeight(string uploadWidth, cf_forms form, cf_fields field)
        {
            int width;
            if (uploadWidth.EndsWith("px") && int.TryParse(uploadWidth.Substring(0, uploadWidth.Length - 2), out width))
            {
                return ((int)Math.Round(width * 297.0 / 210.0)).ToString(CultureInfo.InvariantCulture) + "px";
            }
            return "800px";
        }

        /// <summary>The link of a PDF shown in its preview: the download (which serves PDFs inline), fitted to the preview's width.</summary>
        public static string ConstructPdfDownloadUrl(string downloadUrl)
        {
            return downloadUrl + "#view=FitH";
        }

        private static string[] SplitExts(string list)
        {
            return string.IsNullOrEmpty(list)
                ? new string[0]
                : list.Replace(" ", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.TrimStart('.').ToLowerInvariant()).ToArray();
        }
    }
}
