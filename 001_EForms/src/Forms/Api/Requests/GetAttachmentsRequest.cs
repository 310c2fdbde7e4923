using QuaraZo.Api.DataContract.Status;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel.Web;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using FormsModel.SharedContracts;

namespace QuaraZo.Api.Requests
{
    /// <summary>
    /// Implements a Web API request to retrieve attachments.
    /// </summary>
    internal sealed class GetAttachmentsRequest : ApiRequest
    {
        /// <summary>
        /// Buffer size for file retrieving
        /// </summary> 
        public const int BufferSize = 64 * 1024;

        /// <summary>
        /// Free space on the temp drive. It is read once per request, on first need, and reused for
        /// every attachment.
        /// </summary>
        private long? localFreeSpace;

        /// <summary>
        /// Creates a request to get business proces attachments.
        /// </summary>
        public GetAttachmentsRequest(string businessProcessInstanceId, string lastSubmissionId, string attributeId)
        {
            // REST API is still using int for Process Instance and Submission Id
            this.BusinessProcessInstanceId = int.Parse(businessProcessInstanceId);
            // int.Parse throws FormatException or OverflowException for non-numeric or
            // out-of-range text. Zero passes the checks below; only negative values are rejected.
            this.AttributeId = int.Parse(attributeId);
            this.LastSubmissionId = int.Parse(lastSubmissionId);

            if (this.LastSubmissionId < 0)
            {
                throw new ArgumentOutOfRangeException("LastSubmissionId", "The LastSubmissionId must be non-negative");
            }

            if (this.AttributeId < 0)
            {
                throw new ArgumentOutOfRangeException("AttributeID", "The attribute id must be non-negative");
            }

            if (this.BusinessProcessInstanceId < 0)
            {
                throw new ArgumentOutOfRangeException("businessProcessInstanceId", "The business process instance id must be non-negative");
            }
        }

        /// <summary>
        /// Gets the Last Submission ID of the value 
        /// If equal to 0, will instead get the last submission ID of the instance.
        /// </summary>
        public int LastSubmissionId { get; private set; }

        /// <summary>
        /// Gets the ID of the object being requested.
        /// </summary>
        public int AttributeId { get; private set; }

        /// <summary>
        /// Gets the ID of the instance that we're interested in.
        /// </summary>
        public int BusinessProcessInstanceId { get; private set; }

        /// <summary>
        /// Gets/sets the temporary filename used to back the response.
        /// This gets used if the response stream is overridden to create a file.
        /// </summary>
        private string TempFileName { get; set; }

        /// <summary>
        /// Writes the response.
        /// </summary>
        protected override void WriteResponse(Stream responseStream)
        {
            // The boundary is sent in the X-LF-Boundary header so the client can split the body.
            // It must therefore be chosen before any part is written.
            string boundary = this.GenerateFileBoundary();
            this.InitializeResponse(boundary);
            using (DbConnection connection = this.OpenSqlConnection())
            {
                this.WriteAttachments(boundary, responseStream, connection);
            }
        }

        /// <summary>
        /// Override that returns a temp file instead of memory.
        /// </summary>
        protected override Stream CreateResponseStream()
        {
            // The name is kept so an out-of-space error can report which file was being filled.
            var fileStream = GetTempFile();
            this.TempFileName = fileStream.Name;
            return fileStream;
        }

        #region private members

        /// <summary>
        /// Gets a file name for a temp file that will exist on disk until the file stream is closed.
        /// </summary>
        /// <returns>The fully-qualified file name of the temp file.</returns>
        private static string GetTempFileName()
        {
            return GetTempFileName(Path.GetTempPath(), "FormAtt", "download");
        }

        /// <summary>
        /// Gets a temporary file that will be auto-deleted once the stream is closed.
        /// </summary>
        /// <returns>The file stream.</returns>
        private static FileStream GetTempFile()
        {
            // DeleteOnClose removes the file once the returned stream is closed, so nothing is
            // left in the temp folder after the response is sent.
            return File.Create(GetTempFileName(), 4096, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Gets the name of a temporary file. 
        /// </summary>
        /// <param name="tempDirectory">The temporary directory where the file should be stored.</param>
        /// <param name="prefix">An optional filename prefix to generate unique file names.</param>
        /// <param name="extension">An optional file extension.</param>
        /// <returns></returns>
        /// <remarks>
        /// This method exists purely to create a few unit tests that validate that the file with our prefix doesn't exist.
        /// </remarks>
        private static string GetTempFileName(string tempDirectory, string prefix = "FormAtt", string extension = "download")
        {
            FileInfo file = null;
            do
            {
                // Produces names like FormAtt<guid>.download in the temp folder. A new guid is
                // tried until no file with that name exists.
                file = new FileInfo(Path.Combine(tempDirectory, string.Format("{0}{1}.{2}", prefix, Guid.NewGuid(), extension)));
            } while (file.Exists);

            return file.FullName;
        }

        /// <summary>
        /// Writes the specified attachments to the response stream.
        /// </summary>
        /// <param name="boundary">The boundary that separates these files from one another.</param>
        /// <param name="response">The response stream to write the response into.</param>
        /// <param name="connection">The database connection to use.</param>
        private void WriteAttachments(string boundary, Stream response, DbConnection connection)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                // Parameters are bound by name, so their order here need not match their order in
                // the query.
                cmd.CommandText = this.BuildRetrieveAttachmentInfoQuery(connection);
                cmd.Parameters.Add(this.CreateParameter("bp_instance_id", this.BusinessProcessInstanceId, cmd));
                cmd.Parameters.Add(this.CreateParameter("attribute_id", this.AttributeId, cmd));
                cmd.Parameters.Add(this.CreateParameter("submission_id", this.LastSubmissionId, cmd));

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    using (NonClosingStreamWriter streamWriter = new NonClosingStreamWriter(response))
                    {
                        string fileSeparator = "--" + boundary;

                        // Each row becomes one part: a separator line, Content-Id and
                        // Content-Length headers, a blank line, then the raw bytes.
                        while (reader.Read())
                        {
                            var attachmentId = ApiRequest.GetIntFromReader(reader, reader.GetOrdinal("attachment_id"));
                            var fileName = ApiRequest.GetStringFromReader(reader, reader.GetOrdinal("file_name"));
                            // The length is read as text and written into the header as is. It is
                            // parsed only for the disk check and on the transfer path.
                            var length = ApiRequest.GetStringFromReader(reader, reader.GetOrdinal("length"));
                            var repeatId = ApiRequest.GetIntFromReader(reader, reader.GetOrdinal("repeat_id"));
                            var memberPath = ApiRequest.GetStringFromReader(reader, reader.GetOrdinal("member_path"));

                            // If the attachment was uploaded without the repeat id, it's value is 0.
                            // Parse the repeat id from the member path if this is the case.
                            // The attachment names are of the format <guid><underscore><index>.<extension>. 
                            if (repeatId == 0 && !string.IsNullOrEmpty(memberPath))
                            {
                                // Example: "abc_2.pdf" splits on '.' and then on '_' to give "2",
                                // so the repeat id becomes 2. A path without a '.' keeps 0, and a
                                // non-numeric index also leaves 0, because TryParse writes 0 on
                                // failure.
                                var filenameTokens = memberPath.Split('.');
                                if (filenameTokens.Length > 1)
                                {
                                    var filenameWithoutExtensionTokens = filenameTokens[0].Split('_');
                                    if (filenameWithoutExtensionTokens.Length == 2)
                                    {
                                        int.TryParse(filenameWithoutExtensionTokens[1], out repeatId);
                                    }
                                    else
                                    {
                                        // This means that there it doesn't necessarily follow the standard Obnevio attachment 
                                        // naming. Repeat id of 1 makes sense, since a repeat id of 0 is currently invalid.
                                        repeatId = 1;
                                    }
                                }
                            }
                            // These are read by position: ordinals 6, 7 and 8 are volume_id,
                            // storage_type and file_unique_id in BuildRetrieveAttachmentInfoQuery.
                            // Reordering that select list breaks these reads.
                            int volumeId = GetIntFromReader(reader, 6);
                            byte storageType = GetByteFromReader(reader, 7);
                            Guid originalFileUniqueId = GetGuidFromReader(reader, 8, Guid.Empty);

                            // Runs before the part headers are written, so a file too large for
                            // the temp drive fails before any of it is copied.
                            this.VerifyDiskSpace(length);

                            streamWriter.WriteLine(fileSeparator);
                            streamWriter.WriteLine("Content-Id:{0}", string.Format("{0}|{1}|{2}", attachmentId, repeatId, fileName));
                            streamWriter.WriteLine("Content-Length:{0}", length);
                            streamWriter.WriteLine();
                            // Flushing here keeps the text headers ahead of the binary data, which
                            // is written straight to the underlying stream.
                            streamWriter.Flush(); // flushes remaining chars in TextWriter to underlying stream

                            if (GlobalVariables.EnableAttachmentTransfer)
                            {
                                // Get attachment from AttachmentTransfer
                                var attachmentProxy = new AttachmentTransferProxy();
                                var attachmentReq = new RetrieveFileRequest();
                                attachmentReq.AttachmentId = attachmentId;
                                attachmentReq.NeedData = true;
                                var attachmentResult = attachmentProxy.RetrieveAttachment(attachmentReq);
                                using (Stream attStream = attachmentResult.Data)
                                {
                                    byte[] data = StreamHelper.ReadStreamFully(attStream);
                                    response.Write(data, 0, int.Parse(length));
                                    response.Flush(); // flush all unmanaged buffered bytes, if any, to the response object.
                                }
                            }
                            else
                            {
                                //Create the attachment data
                                cf_bp_attachment_data att = new cf_bp_attachment_data();
                                att.attachment_id = attachmentId;
                                att.file_name = fileName;
                                att.length = length;
                                att.volume_id = volumeId;
                                att.storage_type = storageType;
                                att.file_unique_id = originalFileUniqueId;
                                // Get attachment
                                try
                                {
                                    using (var attStream = AttachmentHelper.Instance.GetAttachment(att))
                                    {
                                        attStream.CopyTo(response);
                                        response.Flush(); // flush all unmanaged buffered bytes, if any, to the response object.
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any failure while fetching from storage is rethrown through
                                    // the exception factory, so it is logged with a forms error
                                    // code.
                                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.UnableToLoadAssembly);
                                }
                            }
                        }
                        streamWriter.WriteLine(boundary + "--");
                        // Required before the writer is disposed, because its disposal neither
                        // flushes nor closes.
                        streamWriter.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Verifies that there is enough disk space available for the file to be downloaded.
        /// </summary>
        /// <param name="length">The size of the file that will be downloaded.</param>
        private void VerifyDiskSpace(string length)
        {
            // A length that is not a whole number skips the check entirely.
            if (long.TryParse(length, out long fileLength))
            {
                if (this.localFreeSpace == null)
                {
                    this.localFreeSpace = this.CalculateLocalDiskSpace();
                }

                // Example: a 5,000,000-byte file with 4,000,000 bytes free throws here. The
                // exception data lets callers recognise the out-of-space case.
                if (fileLength > this.localFreeSpace)
                {
                    throw new IOException($"Not enough disk space available. Needed: {fileLength} Available: {this.localFreeSpace}")
                    {
                        Data =
                        {
                            { "OutOfSpace", true },
                            { "FileLength", fileLength },
                            { "Space", this.localFreeSpace },
                            { "File", this.TempFileName }
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Gets the amount of free space remaining on the temp partition.
        /// </summary>
        /// <returns>The amount of space available, in bytes.</returns>
        private long CalculateLocalDiskSpace()
        {
            try
            {
                DirectoryInfo dirPath = new DirectoryInfo(Path.GetTempPath());
                //This method assumes that the specified directory is in your local drive. 
                DriveInfo myDrive = new DriveInfo(dirPath.Root.Name);
                return myDrive.AvailableFreeSpace;
            }
            catch
            {
                // If the drive cannot be queried, free space counts as unlimited and
                // VerifyDiskSpace never throws.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Generates the response boundary.
        /// </summary>
        private string GenerateFileBoundary()
        {
            // Ten random characters, which the client uses to split the parts.
            return new RandomStringGenerator().Generate(10);
        }

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="boundary">The boundary used within the response.</param>
        private void InitializeResponse(string boundary)
        {
            this.OperationContext.OutgoingResponse.ContentType = "multipart-mixed";
            this.OperationContext.OutgoingResponse.Headers.Add("X-LF-Boundary", boundary);
        }

        /// <summary>
        /// Builds a SQL query that can be used to get attachment information.
        /// </summary>
        /// <param name="connection">The connection to use.</param>
        private string BuildRetrieveAttachmentInfoQuery(DbConnection connection)
        {
            // Returns every attachment of the attribute up to the given submission, leaving out
            // those whose deleted_on is at or before it. The prefix only builds the parameter
            // names; the values stay bound as parameters. The column order must match the
            // positional reads in WriteAttachments.
            return string.Format("select "
                    + "attachments.attachment_id, "
                    + "file_name, "
                    + "hash_value, "
                    + "length, "
                    + "repeat_id, "
                    + "member_path, "
                    + "volume_id, "
                    + "storage_type, "
                    + "file_unique_id "
                + "from cf_bp_attachment_data as attachments "
                + "inner join cf_bp_data_attachment_mapping as mapping on mapping.attachment_id = attachments.attachment_id "
                + "inner join cf_bp_data as data on data.bp_data_id = mapping.bp_data_id "
                + "inner join cf_submissions as submission on data.submission_id = submission.submission_id "
                + "where submission.bp_instance_id = {0}bp_instance_id "
                + "and data.attribute_id = {0}attribute_id "
                + "and submission.submission_id <= {0}submission_id "
                + "and (attachments.deleted_on is null or attachments.deleted_on > {0}submission_id)", this.GetDatabaseParameterPrefix(connection));
        }

        #region helper structs
        /// <summary>
        /// Wraps the response stream without owning it, so the caller can still read the stream
        /// after this writer is disposed.
        /// </summary>
        private class NonClosingStreamWriter : StreamWriter
        {
            public NonClosingStreamWriter(Stream stream) : base(stream)
            {

            }

            /// <summary>
            /// Passing false skips StreamWriter's own flush and its closing of the stream. Any text
            /// not flushed explicitly is lost.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                // we don't want the stream to be closed
                // so we don't call the parent
                base.Dispose(false);
            }
        }
        #endregion

        #endregion
    }
}
