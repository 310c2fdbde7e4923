/*
 * Takes files posted over HTTP, stores each one as an attachment of a business process, records it
 * in per-session state and builds a FileUploadInfo result for it. Form-field uploads check the
 * field's count, size and type limits and run inside HandleError, so the first failing file ends
 * the loop and becomes one failed entry. Business-process variable uploads catch errors file by
 * file, adding a failed entry and moving on to the next file. Both entry points return the results
 * gathered in _uploadedFiles, and each constructor sets only the fields that its matching upload
 * method reads.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using E_Forms.Handlers;
using E_Forms.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Handle uploading attachment to server
    /// </summary>
    public class FileUploadService
    {
        private int _formId;
        private string _uniqueId;
        private string _fieldId;
        private int _instanceId;
        private HttpFileCollection _files;
        /// <summary>
        /// Results for every file handled, in order. The list is never cleared, so repeated calls
        /// on one instance keep adding to it.
        /// </summary>
        private List<FileUploadInfo> _uploadedFiles;
        /// <summary>
        /// Name of the file being processed, kept so the per-file catch block can put it in front
        /// of its error message. It is reset in the finally block.
        /// </summary>
        private string _fileName;

        public FileUploadService(int formId, string uniqueId, string fieldId, HttpFileCollection files)
        {
            _formId = formId;
            _uniqueId = uniqueId;
            _fieldId = fieldId;
            _files = files;
            _uploadedFiles = new List<FileUploadInfo>();
        }

        public FileUploadService(int instanceId, string uniqueId, HttpFileCollection files)
        {
            _instanceId = instanceId;
            _uniqueId = uniqueId;
            _files = files;
            _uploadedFiles = new List<FileUploadInfo>();
        }

        /// <summary>
        /// Operation for handling attachment files uploading
        /// </summary>
        /// <returns>Uploaded file content</returns>
        public FileUploadResponseDC UploadFiles()
        {
            // Because of HandleError, an exception from file n leaves the entries already added
            // for earlier files, adds one failed entry, and skips the files after n. The exception
            // is not rethrown to the caller.
            HandleError(UploadFilesInternal);
            return new FileUploadResponseDC
            {
                UploadedFiles = _uploadedFiles.ToArray(),
            };
        }

        /// <summary>
        /// Operation for uploading attachment from variable selection
        /// </summary>
        /// <returns>Uploaded file content</returns>
        public FileUploadResponseDC UploadFilesFromVariable()
        {
            // Not wrapped in HandleError, so an error raised before the per-file loop, such as the
            // process check, reaches the caller.
            UploadFilesFromVariableInternal();
            return new FileUploadResponseDC
            {
                UploadedFiles = _uploadedFiles.ToArray(),
            };
        }

        /// <summary>
        /// Process uploaded file
        /// </summary>
        private void UploadFilesInternal()
        {
            // A request with no user or an unauthenticated user counts as public. Such users get
            // download links only when the public-download option is enabled.
            bool isPublicUser = HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated;
            bool publicUserDownloadEnabled = FormsAppContext.Current.OptionRepository.GetPublicUserDownloadEnabled();
            bool allowDownloadForPublicUser = !isPublicUser || publicUserDownloadEnabled;
            var form = FormsAppContext.Current.FormRepository.FindIncluding(_formId, f => f.cf_fields);
            cf_business_processes bp = form.GetBusinessProcess();

            // remove the ()... on the control name because we only need the prepopulated field id
            string fieldId = Regex.Replace(_fieldId, @"\((\d+)\)", "");

            // After the suffix is stripped, "12(3)" becomes "12" and field 12 is looked up. Text
            // that is still not an integer makes Convert.ToInt32 throw, and HandleError catches
            // it.
            cf_fields field = form.FindField(Convert.ToInt32(fieldId));
            string uploadWidth = FileUploadHandler.GetUploadWidth(field);

            string[] exts = FileUploadHandler.GetAllowedExts(field);
            int fileMaxSizeServerSetting = FormsAppContext.Current.OptionRepository.GetFileMaxSize();

            int? fileMaxSizeFormSetting = field.file_max_size;  //This is file max size setting from thee Designer
            // A field with no length set allows any number of attachments.
            int maxFileAttachmentCount = field.length.HasValue ? field.length.Value : int.MaxValue;

            CommonIdentity commonIdentity = ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User);
            for (int i = 0; i < _files.Count; i++)
            {
                HttpPostedFile filePosted = _files[i];
                var fileStream = filePosted.InputStream;
                int contentSize = filePosted.ContentLength;

                // The count is checked before each file and read with the unstripped _fieldId.
                // With a limit of 3 and 2 already stored, posting two files stores the first and
                // then throws on the second. The first stays stored, counted and listed in the
                // results.
                if (SessionVariables.Get(_uniqueId, commonIdentity).FieldAttCount.GetValue(_uniqueId, _fieldId) >= maxFileAttachmentCount)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILE_TOO_MUCH);
                }

                // Uses the stream length rather than ContentLength, and checks both the server
                // limit and the designer limit for this field.
                if (FileUploadHandler.IsFileSizeExceedLimit(fileStream.Length, fileMaxSizeServerSetting, fileMaxSizeFormSetting))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILESIZE_EXCCED_LIMIT);
                }

                string fileName = FileUploadHandler.ProcessFileName(filePosted.FileName, out string ext);

                //don't store the file and its not valid, display a confirmation to the user.
                if (!FileUploadHandler.IsValidExtension(ext, exts))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILETYPE_NOT_SUPPORTED);
                }

                //rotate image for proper orientation
                if (FileUploadHandler.NeedRotateImg(ext))
                {
                    // Rotation may return a different stream, so its position is rewound to let
                    // StoreFile read from the start.
                    fileStream = FileUploadHandler.RotateImg(fileStream);
                    fileStream.Position = 0l;
                }

                AttachmentDataDC retData = null;
                // The count is raised before storing and lowered again if StoreFile throws, so a
                // failed store does not use up the field's attachment quota.
                SessionVariables.Get(_uniqueId, commonIdentity).FieldAttCount.AddAttachmentCount(_uniqueId, _fieldId);
                try
                {
                    retData = FileUploadHandler.StoreFile(bp, fileName, fileStream);
                }
                catch
                {
                    SessionVariables.Get(_uniqueId, commonIdentity).FieldAttCount.RemoveAttachmentCount(_uniqueId, _fieldId);
                    throw;
                }
                // The client receives the session-local id returned by AddAttach, not the stored
                // AttachmentId.
                var attachId = SessionVariables.Get(_uniqueId, commonIdentity).Attachments.AddAttach(retData.AttachmentId.ToString());

                // Public users without download permission get an empty link.
                string downloadUrl = allowDownloadForPublicUser
                    ? FileUploadHandler.ConstructDownloadUrl(attachId, _uniqueId)
                    : string.Empty;

                bool showPreview = FileUploadHandler.CheckShowPreview(field, ext);

                string pdfHeight = string.Empty;
                // A PDF preview needs preview enabled, download allowed and the extension equal to
                // "pdf" by ordinal comparison. It then gets a computed height and a PDF-specific
                // URL built from the normal download URL.
                if (showPreview && allowDownloadForPublicUser && ext == "pdf")
                {
                    pdfHeight = FileUploadHandler.CalculatePdfHeight(uploadWidth, form, field);
                    downloadUrl = FileUploadHandler.ConstructPdfDownloadUrl(downloadUrl);
                }

                var retInfo = new FileUploadInfo
                {
                    UploadSuccess = true,
                    FileName = fileName,
                    DownloadLink = downloadUrl,
                    SizeLimit = contentSize,
                    SessionAttachmentId = attachId.ToString(),
                    ShowPreview = showPreview,
                    UploadWidth = uploadWidth,
                    PdfHeight = pdfHeight
                };
                _uploadedFiles.Add(retInfo);
            }
        }

        private void UploadFilesFromVariableInternal()
        {
            cf_bp_processes process = FormsAppContext.Current.BusinessProcessRepository.GetProcessByInstanceId(_instanceId);
            // Only a process that exists and is global can receive variable uploads. Anything else
            // fails before any file is read.
            if (process == null || !process.IsGlobal)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_DATA_CANNOT_UPLOAD_BP_FILE_VARIABLE);
            }
            cf_business_processes bp = process.cf_business_processes;

            int fileMaxSizeServerSetting = FormsAppContext.Current.OptionRepository.GetFileMaxSize();

            CommonIdentity commonIdentity = ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User);
            for (int i = 0, fileIndex = 0; i < _files.Count; i++, fileIndex++)
            {
                HttpPostedFile filePosted = _files[fileIndex];
                var fileStream = filePosted.InputStream;
                int contentSize = filePosted.ContentLength;

                // The raw name is saved before the try block, so it can go in the error message
                // even if ProcessFileName later fails.
                _fileName = filePosted.FileName;
                try
                {
                    // A name with no dot, such as "readme", is rejected as an unsupported type
                    // before its name is processed.
                    int dotPosition = filePosted.FileName.IndexOf('.');
                    if (dotPosition == -1)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILETYPE_NOT_SUPPORTED);
                    }

                    string fileName = FileUploadHandler.ProcessFileName(filePosted.FileName, out string ext);
                    _fileName = fileName;

                    AttachmentDataDC retData = null;
                    // Only the server-wide limit applies here.
                    if (FileUploadHandler.IsFileSizeExceedLimit(fileStream.Length, fileMaxSizeServerSetting)) // BP variable size has no validation on the form setting
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILESIZE_EXCCED_LIMIT);
                    }

                    //don't store the file and its not valid, display a confirmation to the user.
                    if (!FileUploadHandler.IsValidExtension(ext))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FILETYPE_NOT_SUPPORTED);
                    }

                    retData = FileUploadHandler.StoreFile(bp, fileName, fileStream);

                    // Unlike the form-field path, this path keeps no attachment count and returns
                    // no download link or preview data.
                    var attachId = SessionVariables.Get(_uniqueId, commonIdentity).Attachments.AddAttach(retData.AttachmentId.ToString());
                    var retInfo = new FileUploadInfo
                    {
                        UploadSuccess = true,
                        FileName = fileName,
                        SizeLimit = contentSize,
                        SessionAttachmentId = attachId.ToString()
                    };
                    _uploadedFiles.Add(retInfo);
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                    string message;
                    // The error is classified by searching the exception message for the error
                    // code's text. A size error reports the server limit, a type error reports a
                    // fixed message, and anything else passes its message through.
                    if (ex.Message.Contains(FormsErrorCode.E_FORMS_FILESIZE_EXCCED_LIMIT.ToString()))
                    {
                        message = $"{_fileName}: {string.Format(FormsResource.Properties.Resources.STR_FILE_TOO_LARGE, fileMaxSizeServerSetting)}";
                    }
                    else if (ex.Message.Contains(FormsErrorCode.E_FORMS_FILETYPE_NOT_SUPPORTED.ToString()))
                    {
                        message = $"{_fileName}: {FormsResource.Properties.Resources.STR_FILE_TYPE_NOT_SUPPORTED_3}";
                    }
                    else
                    {
                        message = ex.Message;
                    }

                    _uploadedFiles.Add(new FileUploadInfo
                    {
                        UploadSuccess = false,
                        ErrorMessage = message
                    });
                    // A failed file adds its own failed entry, and the loop goes on to the next
                    // file.
                    continue;
                }
                finally
                {
                    // Cleared after each file, so a stale name never labels a later file's error.
                    _fileName = null;
                }
            }
        }

        private void HandleError(Action func)
        {
            try
            {
                func();
            }
            catch (Exception ex)
            {
                // An LFFormsException with an inner cause is unwrapped, so the logged exception
                // wraps the original error.
                if (ex is LFFormsException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                cf_business_processes bp = null;
                // The business process lookup ignores its own exceptions. When it fails or finds
                // nothing, the error is logged without a process id.
                CommonUtility.IgnoreExceptions(() =>
                {
                    bp = FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByFormId(_formId);
                });
                LFFormsException handledEx = bp == null
                    ? LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.E_FORMS_UNEXPECTED_API_MESSAGE)
                    : LFFormsExceptionFactory.Current.NewExceptionToLog(bp.bp_id, ex, FormsErrorCode.E_FORMS_UNEXPECTED_API_MESSAGE, true);

                FormsLoggingService.Current.HandleError(FormsAppContext.Current, handledEx);
                var retInfo = new FileUploadInfo
                {
                    UploadSuccess = false,
                    ErrorMessage = handledEx.Message
                };
                // Added after any successful entries, so the caller sees partial success followed
                // by one failure.
                _uploadedFiles.Add(retInfo);
            }
        }

    }
}
