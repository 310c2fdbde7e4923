/*
 * Accepts logo image uploads from users who administer at least one process, through three
 * overrides of FileHandler. ValidateUser checks the role, recording an audit failure and throwing
 * if the check fails. Validate rejects files over a configured byte limit or with a content type
 * other than PNG, GIF, JPEG or BMP, and otherwise defers to BasicValidate. Finalize stores a logo
 * row keyed by the given guid, commits it, audits the addition and writes a small JSON object
 * describing the stored logo.
 */
using System;
using System.Web;
using Forms.Auditing.Event;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using System.Drawing.Imaging;
using Forms.Persistence.EntityFramework.Repositories;

namespace E_Forms.Handlers
{
    public class LogoUploadHandler : FileHandler
    {
        protected override bool ValidateUser( HttpContext context )
        {
            // The failure is written to the audit log before the exception is thrown, so refused
            // uploads leave a trace even though the request ends here.
            if ( !LfFormsRoles.Current.IsProcessAdminForAnyProcess( FormsAppContext.Current, true ) )
            {
                FormsAuditEventFactory.ThemeImageAdd( context.Request.UserAgent, context.User.Identity ).RecordFailure(FormsErrorCode.AUTH_NOT_ALLOWED);
                throw LFFormsExceptionFactory.Current.NewException( FormsErrorCode.AUTH_NOT_ALLOWED );
            }

            // Refusal is signalled only by the exception above; this method never returns false.
            return true;
        }

        protected override bool Validate( HttpPostedFile file )
        {
            // The limit comes from a forms option, with a default of 8388608 bytes (8 × 1024 ×
            // 1024, that is 8 MB). It is parsed as a double so the divisions below keep fractions;
            // double.Parse throws if the stored option is not numeric.
            double fileSize = double.Parse( FormsAppContext.Current.OptionRepository.GetFormsOptions( OptionKeys.CRE_LOGO_IMAGE_MAX_SIZE_IN_BYTE, true, 8388608.ToString() ) );
            if ( file.ContentLength > fileSize )
            {
                // Limits under one megabyte are reported in KB, others in MB. For example, 524288
                // gives 0.5 MB, so the message says "512" KB, while 8388608 reports "8" MB.
                if ( ( fileSize / 1024 / 1024 ) < 1 )
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.LOGO_STORAGE_SIZE_EXCEEDED_KB, ( fileSize / 1024 ).ToString( "0.##" ) );
                }
                else
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.LOGO_STORAGE_SIZE_EXCEEDED_MB, ( fileSize / 1024 / 1024 ).ToString( "0.##" ) );
                }
            }

            // Lowercased so that a header such as "Image/PNG" still matches the list.
            string contentType = file.ContentType.ToLower();
            if ( contentType == "image/png" ||
                 contentType == "image/gif" ||
                 contentType == "image/jpeg" ||
                 contentType == "image/bmp" )
            {
                // Only these four types reach the base validation; any other type falls through to
                // the throw below.
                return BasicValidate( file );
            }
            throw LFFormsExceptionFactory.Current.NewExceptionToLog( FormsErrorCode.FILE_TYPE_MUST_BE_IMAGE );
        }

        protected override void Finalize( HttpContext context, FormsAppContext appContext, Guid guid )
        {
            logo newLogo = new logo
            {
                unique_id = guid
            };
            LogoRepository logoRepository = new LogoRepository( appContext );
            logoRepository.InsertOrUpdate( newLogo );
            // The id and file name are read only after this commit, so the audit entry and the
            // response carry the stored values.
            appContext.Commit();

            string fileName = newLogo.file_table.file_name;

            FormsAuditEventFactory.ThemeImageAdd( context.Request.UserAgent, context.User.Identity, newLogo.logo_id, fileName ).Record();

            // The JSON is built by hand, so double quotes in the file name are backslash-escaped
            // first; a name of a"b.png is sent as a\"b.png.
            context.Response.Write( "{\"logo_id\":" + newLogo.logo_id
                                    + ", \"file_name\":\"" + fileName.Replace( "\"", "\\\"" )
                                    + "\", \"unique_id\":\"" + guid + "\"}" );
        }
    }
}
