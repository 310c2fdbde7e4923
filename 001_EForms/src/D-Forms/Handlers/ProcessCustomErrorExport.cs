/*
 * Sends a business process's custom error messages as a downloadable XML file. The process is
 * found from the "id" request value, and the caller must hold the Author role for it. An empty
 * message string or "[]" is refused. The response is a single customerrormsg element whose text is
 * the stored string and whose attributes record the upgrade-step option and the application's file
 * version. The download is audited after the response is flushed, and any error is wrapped and
 * passed to the logging service's HandleError.
 */
using System;
using System.Web;
using System.Xml;
using Forms.Auditing.Event;
using Forms.Persistence.EntityFramework.Repositories;
using WebCommonCtrls;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;

namespace E_Forms.Handlers
{
    public class ProcessCustomErrorExport : IHttpHandler
    {
        /// <summary>
        /// Created along with the handler, using the current forms context; it supplies the upgrade
        /// step written into the file.
        /// </summary>
        private OptionRepository _OptionRepository = new OptionRepository(FormsAppContext.Current);
        public void ProcessRequest( HttpContext context )
        {
            try
            {
                if ( string.IsNullOrEmpty( context.Request["id"] ) )
                {
                    throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.PROCESS_ID_NOT_EXIST );
                }
                // int.Parse throws on a non-numeric id, which the catch below handles like the
                // other errors.
                int processId = int.Parse( context.Request["id"] );
                cf_business_processes process = cf_business_processes.GetBusinessProcessByBpId(FormsAppContext.Current, processId);
                if ( process == null )
                {
                    throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.PROCESS_ID_NOT_EXIST );
                }
                // The process is loaded before the role check so the failure audit can name it.
                if ( !LfFormsRoles.Current.IsUserInRole( FormsAppContext.Current, FormsBusinessProcessRole.Author, processId ) )
                {
                    FormsAuditEventFactory.BusinessProcessDownloadErrorMessages( HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, process.bp_id, process.name).RecordFailure(FormsErrorCode.AUTH_NOT_ALLOWED);
                    throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.AUTH_NOT_ALLOWED );
                }
                // "[]" counts as empty, the same rule the import handler applies to uploaded
                // files.
                if ( string.IsNullOrEmpty( process.custom_error_msg ) || process.custom_error_msg == "[]" )
                {
                    throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.CUSTOM_VALIDATION_IS_EMPTY );
                }
                // The download is named after the process, for example "Leave" becomes "Leave_"
                // plus the resource text, then ".xml".
                string xmlFilename = process.name + "_" + FormsResource.Properties.Resources.STR_CUSTOM_VALIDATION;
                context.Response.AddHeader( "Content-disposition", string.Format( "attachment; filename=\"{0}.xml\"", xmlFilename ) );
                XmlDocument document = new XmlDocument();
                XmlElement root = (XmlElement)document.AppendChild( document.CreateElement( "customerrormsg" ) );
                root.SetAttribute( "upgradestep", _OptionRepository.GetFormsOptions( OptionKeys.FORMS_UPGRADE_STEP ) );
                root.SetAttribute( "version", new AssemblyHelper( typeof( MvcApplication ) ).FileVersion );
                // The string is set as text, so OuterXml escapes characters such as < and &, and
                // the import reads it back unescaped through InnerText.
                root.InnerText = process.custom_error_msg;
                context.Response.Write( document.OuterXml );
                // The audit event is recorded only after the content has been flushed to the
                // client.
                context.Response.Flush();

                // Log download error messages 
                FormsAuditEventFactory.BusinessProcessDownloadErrorMessages( HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, process.bp_id, process.name ).Record();
            }
            catch ( Exception exception )
            {
                // Every exception, including the coded ones thrown above, is wrapped for logging
                // before it is passed to HandleError.
                var formsException = LFFormsExceptionFactory.Current.NewExceptionToLog( exception );
                FormsLoggingService.Current.HandleError( FormsAppContext.Current, formsException );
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
