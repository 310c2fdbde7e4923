/*
 * Serves a stored form attachment to the browser after working out which form session the caller
 * belongs to. ProcessRequest reads the attachment id and an auth key from the query string. When
 * the referring page's URL carries its own authkey, it looks that key up as an access token to
 * choose the session code. For req "DownLoad" it maps the URL's attachment id through that
 * session's attachment table, falling back to the ASP.NET session's "Sid". It applies the
 * anonymous-user time window from IsAnonymousUserDownloadLimitReached and streams the bytes,
 * either through the transfer proxy in GetAttachment or from the database. Every exception is
 * logged and turned into a redirect to an error page.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.IO;
using System.Linq;
using System.Web;
using WebCommonCtrls;


namespace E_Forms.Handlers
{
    /// <summary>
    /// Download attachment
    /// </summary>
    public class DownLoadAttachment : IHttpHandler , System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Action is executed when a request is made to the handler
        /// </summary>
        /// <param name="context">Http context</param>
        public void ProcessRequest(HttpContext context)
        {
            // Request and response come from HttpContext.Current, and later steps also read
            // HttpContext.Current.User and Session directly instead of the context parameter.
            HttpRequest request = HttpContext.Current.Request;
            HttpResponse response = HttpContext.Current.Response;

            try
            {
                // Only the exact, case-sensitive value "DownLoad" produces output; any other
                // value, or none, ends the request with nothing written and no error.
                string req = request.QueryString["req"];
                int aid = 0;

                //try to parse attachemnt id
                if (!Int32.TryParse(request.QueryString["aid"], out aid))
                {
                    // A missing or non-numeric aid stops here, and the catch below redirects to
                    // the LF error page for INVALID_DATA.
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_DATA);
                }

                // The key in the download URL itself is used when the referrer has no key, when
                // the referrer's key matches no token, or when the matched token has no session.
                var authKeyFromURL = request.QueryString["authkey"];
                string authKeyFromReferrerQueryString = null;

                //if referrer exists , get authkey from referer
                var referrer = request.UrlReferrer;
                if (referrer != null)
                {
                    // ParseQueryString's Get returns null when the referrer has no authkey, which
                    // sends control to the else branch below.
                    authKeyFromReferrerQueryString = HttpUtility.ParseQueryString(referrer.Query).Get("authkey");
                }

                // if an authentication key exists for the submission
                int sid = 0;
                string UXID = null;
                if (!string.IsNullOrEmpty(authKeyFromReferrerQueryString))
                {
                    // get session and bp Id base on authentication key
                    using (var context2 = new LFFormsEntities())
                    {

                        Guid tguid;
                        cf_stl_access_tokens accessToken = null;
                        // A referrer key that is not a GUID leaves accessToken null, so it is
                        // handled like an unknown token and the URL key is used.
                        if (Guid.TryParse(authKeyFromReferrerQueryString, out tguid))
                        {
                            accessToken = context2.cf_stl_access_tokens.FirstOrDefault(i => i.token == tguid);
                        }
                        if (accessToken != null)
                        {
                            // Precedence example: a token with a session yields that session's
                            // auth_code; a token without one and URL authkey "abc" yields "abc"; a
                            // token without one and no URL key leaves UXID null.
                            if (accessToken.cf_sessions != null)
                            {
                                // If there is an associated session with the attachment, use the associated session.
                                UXID = accessToken.cf_sessions.auth_code.ToString();                                
                            }
                            else if(!string.IsNullOrEmpty(authKeyFromURL))
                            {
                                // if there is no associated session with the attachment, use the session key from the request
                                UXID = authKeyFromURL;
                            }
                            // A non-numeric token value leaves sid at 0, because TryParse writes 0
                            // on failure.
                            Int32.TryParse(accessToken.value, out sid);
                        }
                        else
                        {
                            UXID = authKeyFromURL;
                        }
                    }
                }
                else
                {
                    //if transient token exists, use token to set session
                    UXID = authKeyFromURL;
                }

                if (req == "DownLoad")
                {
                    // The identity is built before the checks because it is also passed to
                    // SessionVariables.Get below.
                    var cIdentity = ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User);
                    //use auth key from httpcontext , only if authentication key from URL and token missing
                    if (UXID == null && HttpContext.Current.User != null && HttpContext.Current.User.Identity.IsAuthenticated)
                    {
                        UXID = cIdentity.AuthenticationCode;
                    }
                    if (string.IsNullOrEmpty(UXID))
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UNAUTHORIZED_USERS);
                    }

                    // The session's attachment table turns the client-facing aid into a string
                    // that must parse as the attachment record id.
                    string data = SessionVariables.Get(UXID, cIdentity).Attachments.GetValue(aid);

                    var id = 0;
                    // On a failed parse the lookup is retried with the ASP.NET session's "Sid"; if
                    // that also fails, id stays 0 and the request ends with INVALID_DATA.
                    if (!int.TryParse(data, out id))
                    {
                        if (HttpContext.Current.Session["Sid"] == null)
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UNAUTHORIZED_USERS);
                        }

                        int.TryParse(SessionVariables.Get(HttpContext.Current.Session["Sid"].ToString(), cIdentity).Attachments.GetValue(aid), out id);
                    }

                    if (id != 0)
                    {
                        // Authenticated users skip this check; anonymous callers are refused once
                        // their session's last activity is older than the configured window.
                        if (!HttpContext.Current.User.Identity.IsAuthenticated && IsAnonymousUserDownloadLimitReached(UXID))
                        {
                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UNAUTHORIZED_USERS);
                        }

                        string name = null;
                        Stream data1 = null;
                        string strLength = "";
                        try
                        {
                            // The global setting chooses the source: the remote transfer service,
                            // or the local database record read through AttachmentHelper.
                            if (GlobalVariables.EnableAttachmentTransfer)
                            {
                                var attachmentData = GetAttachment(id);
                                name = attachmentData.Name;
                                strLength = attachmentData.FileLength;
                                data1 = attachmentData.Data;
                            }
                            else 
                            { 
                                using (var myRSContext = new LFFormsEntities())
                                {
                                    using (var appContext = new FormsAppContext(myRSContext))
                                    {
                                        var attachmentData = cf_bp_attachment_data.GetAttachmentById(appContext, id);

                                        if (attachmentData == null)
                                        {
                                            // A missing record leaves data1 null, so the finally
                                            // block has nothing to close.
                                            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DATA_NOT_FOUND);
                                        }

                                        name = attachmentData.file_name;
                                        strLength = attachmentData.length;
                                        // The returned stream is read after both contexts are
                                        // disposed, and it is closed in the finally block.
                                        data1 = AttachmentHelper.Instance.GetAttachment(attachmentData);
                                    }
                                }
                            }

                            // Swapping invalid path characters for '_' lets Path.GetExtension,
                            // which rejects them on .NET Framework, run on the name. It also
                            // applies to the header.
                            foreach (var invalidPathChar in System.IO.Path.GetInvalidPathChars())
                            {
                                name = name.Replace(invalidPathChar, '_');
                            }

                            // Discards anything already buffered so the headers below start a
                            // clean response.
                            response.Clear();
                            var extension = Path.GetExtension(name).ToLower();
                            // With buffering off, bytes go to the client as CopyTo reads them
                            // instead of being held whole in memory.
                            response.BufferOutput = false;
                            // The last argument is true only for .pdf files;
                            // GetContentDispositionString decides how that changes the header.
                            response.AddHeader("Content-Disposition", StringUtility.Current.GetContentDispositionString(name, request.Browser, extension == ".pdf"));
                            // Content-Length is the stored length text, not a measurement of the
                            // stream.
                            response.AddHeader("Content-Length", strLength);
                            // Worked: "Report.PDF" lowercases to ".pdf" and gives application/pdf;
                            // "logo.svg" gives image/svg+xml; "notes.docx" or a name with no
                            // extension gives application/octet-stream.
                            response.ContentType = extension == ".svg" ? "image/svg+xml" : extension == ".pdf" ? "application/pdf" : "application/octet-stream";
                            data1.CopyTo(response.OutputStream);
                            // CompleteRequest skips the remaining pipeline events without
                            // throwing, unlike Response.End.
                            HttpContext.Current.ApplicationInstance.CompleteRequest();
                        }
                        finally
                        {
                            if (data1 != null)
                            {
                                // Errors while closing are swallowed, so they cannot replace a
                                // finished response or the exception already in flight.
                                CommonUtility.IgnoreExceptions(() =>
                                {
                                    data1.Close();
                                    data1.Dispose();
                                });
                            }
                        }
                    }
                    else
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.INVALID_DATA);
                    }
                }
            }
            catch (Exception exception)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, exception);
                // Partial output is cleared before redirecting; Redirect with true also ends the
                // response.
                response.Clear();
                if (exception is LFFormsException)
                {
                    var lfEx = exception as LFFormsException;
                    // The enum's integer value goes into the URL, so a code whose value is 12
                    // leads to ~/Home/Error/LF12.
                    response.Redirect(string.Format("~/Home/Error/LF{0}", (int)lfEx.GetErrorCode()), true);
                }
                else
                {
                    // Exceptions that are not LFFormsException all lead to the generic 404 page.
                    response.Redirect("~/Home/Error404/", true);
                }
            }
        }

        /// <summary>
        /// Returns true, meaning download refused, when the session for uqid was last active before
        /// UtcNow minus the configured minutes. Stored cf_sessions are checked first, then the
        /// in-memory session manager. Worked: with a 30-minute timeout at 12:00 UTC the mark is
        /// 11:30, so last activity at 11:20 gives true and at 11:45 gives false.
        /// </summary>
        private bool IsAnonymousUserDownloadLimitReached(string uqid)
        {
            var downloadTimeoutInMinutes = FormsAppContext.Current.OptionRepository.GetPublicUserDownloadTimeoutInMinutes();

            var downloadLimitMark = DateTime.UtcNow.AddMinutes(0 - downloadTimeoutInMinutes);

            var sessionData = cf_sessions.GetByAuthCode(FormsAppContext.Current, uqid);
            if (sessionData != null)
            {
                return sessionData.last_active < downloadLimitMark;
            }

            var laseActiveTimeFromImgContainer = FormsSessionManager.Sessions.GetLastActiveTime(uqid);
            if (laseActiveTimeFromImgContainer != null)
            {
                return laseActiveTimeFromImgContainer < downloadLimitMark;
            }

            // A code known to neither store counts as over the limit, so unknown anonymous callers
            // are refused.
            return true;
        }

        /// <summary>
        /// Pull attachment from repo
        /// </summary>
        private AttachmentData GetAttachment(int attachmentId)
        {
            FormsModel.SharedContracts.RetrieveFileResponse response;
            // NeedData requests the file content along with the metadata whose FileName and Length
            // fill the result.
            var request = new FormsModel.SharedContracts.RetrieveFileRequest() { AttachmentId = attachmentId, NeedData = true };

            var proxy = new FormsModel.SharedContracts.AttachmentTransferProxy();
            // A proxy exception, or a response without Attachment, reaches ProcessRequest's catch;
            // a NullReferenceException there leads to the 404 page.
            response = proxy.RetrieveAttachment(request);

            var result = new AttachmentData() {
                Name = response.Attachment.FileName,
                FileLength = response.Attachment.Length,
                Data = response.Data,
            };

            return result;
        }

        /// <summary>
        /// Gets a value indicating whether Another request can use the IHttpHandler
        /// </summary>
        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler instance for each request.
                return false;
            }
        }
    }
}
