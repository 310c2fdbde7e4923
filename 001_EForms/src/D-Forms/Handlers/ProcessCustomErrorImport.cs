/*
 * Replaces a business process's custom error messages with those in an uploaded XML file of the
 * kind the export handler produces. After the anti-forgery check, it requires an id and the Author
 * role on that process. With exactly one file, the file must be within the configured size, have a
 * .xml extension, use a customerrormsg root and hold text other than empty or "[]". Every "guid"
 * value in that text is replaced by a new random guid before the text is saved on the process and
 * committed. Errors go to HandleAjaxErrorAndEndResponse, and a successful import writes no
 * response body.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web;
using Forms.Auditing.Event;
using Forms.Persistence.EntityFramework.Repositories;
using Forms.Auditing.Service;
using WebCommonCtrls;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using E_Forms.Models;

namespace E_Forms.Handlers
{
    public class ProcessCustomErrorImport : IHttpHandler
    {
        public void ProcessRequest( HttpContext context )
        {
            AntiForgeryHelper.ValidateAntiForgery( context.Request );

            context.Response.Clear();
            try
            {
                // The missing-id case is reported directly and the method returns, instead of
                // throwing to the catch.
                if ( string.IsNullOrEmpty( context.Request["id"] ) )
                {
                    FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.PROCESS_ID_NOT_EXIST ), LogPolicy.None );
                    return;
                }
                int processId = int.Parse( context.Request["id"] );
                if ( !LfFormsRoles.Current.IsUserInRole( FormsAppContext.Current, FormsBusinessProcessRole.Author, processId ) )
                {
                    // The process is loaded only to name it in the failure audit, and only when
                    // auditing is enabled.
                    if ( FormsAuditingService.Current.AuditEventLoggerEnabled )
                    {
                        cf_business_processes process = cf_business_processes.GetBusinessProcessByBpId(FormsAppContext.Current, processId );
                        FormsAuditEventFactory.BusinessProcessChangeErrorMessages( context.Request.UserAgent, context.User.Identity, process.bp_id, process.name ).RecordFailure(FormsErrorCode.AUTH_NOT_ALLOWED);
                    }
                    throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.AUTH_NOT_ALLOWED );
                }
                // Requests without exactly one file do nothing beyond the checks above.
                if ( context.Request.Files.Count == 1 )
                {
                    HttpPostedFile uploadFile = context.Request.Files[0];
                    // The limit is an int here, so the division below is integer division. A limit
                    // of 524288 gives 0 and is reported as "512" KB, while 1572864 gives 1 and is
                    // reported as "1" MB, losing the half.
                    int uploadFileMaxSize = int.Parse( FormsAppContext.Current.OptionRepository.GetFormsOptions( OptionKeys.UPLOAD_CUSTOM_ERROR_MAX_FILE_SIZE, true, 8388608.ToString() ) );
                    if ( uploadFile.ContentLength > uploadFileMaxSize )
                    {
                        if ( uploadFileMaxSize / 1048576 < 1 )
                        {
                            FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.LOGO_STORAGE_SIZE_EXCEEDED_KB, ( uploadFileMaxSize / 1024 ).ToString( "0.##" ) ), LogPolicy.None );
                        }
                        else
                        {
                            FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.LOGO_STORAGE_SIZE_EXCEEDED_MB, ( uploadFileMaxSize / 1048576 ).ToString( "0.##" ) ), LogPolicy.None );
                        }
                        return;
                    }

                    // Only the file name's extension is checked here; content that is not
                    // well-formed XML makes Load throw, which the catch handles.
                    if ( Path.GetExtension( uploadFile.FileName ).ToLower() != ".xml" )
                    {
                        FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.ONLY_UPLOAD_XML_FILE ), LogPolicy.None );
                        return;
                    }

                    XmlDocument document = new XmlDocument();
                    // Without a resolver the document does not fetch external entities or DTDs
                    // named in the upload.
                    document.XmlResolver = null;
                    document.Load( uploadFile.InputStream );
                    var xmlRoot = document.DocumentElement;
                    if ( xmlRoot.Name != "customerrormsg" )
                    {
                        FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.INVALID_XML ), LogPolicy.None );
                        return;
                    }
                    // InnerText joins the text of all descendant nodes into one string.
                    string xmlContent = xmlRoot.InnerText;
                    if (string.IsNullOrEmpty(xmlContent) || xmlContent == "[]")
                    {
                        FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, LFFormsExceptionFactory.Current.NewException( FormsErrorCode.INVALID_XML ), LogPolicy.None );
                        return;
                    }
                    // Matches "guid":"…" pairs in the 8-4-4-4-12 layout, ignoring case.
                    Regex reg = new Regex( "\"guid\":\"[a-z0-9]{8}(?:-[a-z0-9]{4}){3}-[a-z0-9]{12}\"", RegexOptions.IgnoreCase );
                    // The matches are collected from the text before any replacement. Replace
                    // changes every copy of a matched pair at once, so repeated guids in the file
                    // all get the same new guid, and later matches for the same text find nothing
                    // left to replace.
                    foreach ( Match m in reg.Matches(xmlContent) )
                    {
                        Guid newGuid = Guid.NewGuid();
                        string replaceString = "\"guid\":\"" + newGuid.ToString() + "\"";
                        xmlContent = xmlContent ?? string.Empty;
                        xmlContent = xmlContent.Replace( m.Value, replaceString );
                    }
                    // The process is loaded again here because the earlier load happens only in
                    // the failure branch.
                    cf_business_processes process = cf_business_processes.GetBusinessProcessByBpId(FormsAppContext.Current, processId);
                    process.custom_error_msg = xmlContent;
                    // Nothing is stored until this commit; the audit event below is recorded only
                    // if it succeeds.
                    FormsAppContext.Current.Commit();

                    FormsAuditEventFactory.BusinessProcessChangeErrorMessages( context.Request.UserAgent, context.User.Identity, process.bp_id, process.name ).Record();

                }
            }
            catch ( Exception exception )
            {
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse( FormsAppContext.Current, exception, LogPolicy.None );
            }
        }
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
