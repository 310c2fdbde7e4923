using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Base of the upload handlers (avatars, team avatars, theme logos): checks the user and the posted file,
    /// stores the file in the file table under a new unique id, then lets the handler record what the file is
    /// for and answer (<see cref="Finalize"/>, which commits).
    /// </summary>
    public abstract class FileHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            if (!ValidateUser(context))
            {
                return;
            }
            if (context.Request.Files.Count == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FORM_FILE_UPLOAD_FAIL);
            }

            HttpPostedFile file = context.Request.Files[0];
            if (!Validate(file))
            {
                return;
            }

            byte[] data = new byte[file.ContentLength];
            using (Stream stream = file.InputStream)
            {
                int read = 0;
                while (read < data.Length)
                {
                    read += stream.Read(data, read, data.Length - read);
                }
            }

            FormsAppContext appContext = FormsAppContext.Current;
            var identity = (ObnevioIdentity)context.User.Identity;
            Guid guid = new FileRepository(appContext).InsertNewFile(Path.GetFileName(file.FileName), file.ContentType, data, identity.UserId);

            context.Response.ContentType = "application/json";
            Finalize(context, appContext, guid);
        }

        /// <summary>Whether the signed-in user may upload; only signed-in users may by default.</summary>
        protected virtual bool ValidateUser(HttpContext context)
        {
            if (context.User == null || !context.User.Identity.IsAuthenticated)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserIsNotLogon);
            }
            return true;
        }

        /// <summary>Whether the posted file is one this handler takes (type and size).</summary>
        protected abstract bool Validate(HttpPostedFile file);

        /// <summary>
        /// The checks every upload passes: the file has content and its extension is not on the server's blocking
        /// list (or, where the server has an allowing list, is on it).
        /// </summary>
        protected bool BasicValidate(HttpPostedFile file)
        {
            string extension = Path.GetExtension(file.FileName ?? "").TrimStart('.').ToLowerInvariant();
            var options = FormsAppContext.Current.OptionRepository;
            string blocked = options.GetFileExtensionBlockingList();
            string allowed = options.GetFileExtensionAllowingList();
            bool isBlocked = !string.IsNullOrEmpty(blocked) && blocked.Trim(',').Split(',').Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).Contains(extension);
            bool isAllowed = string.IsNullOrEmpty(allowed) || allowed.Trim(',').Split(',').Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).Contains(extension);
            if (file.ContentLength == 0 || isBlocked || !isAllowed)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidFileExtension);
            }
            return true;
        }

        /// <summary>Records what the stored file (<paramref name="guid"/>) is for, commits and answers.</summary>
        protected abstract void Finalize(HttpContext context, FormsAppContext appContext, Guid guid);
    }
}
