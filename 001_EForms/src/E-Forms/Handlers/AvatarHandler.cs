/*
 * Accepts an uploaded image as the signed-in user's avatar. Validate admits only a fixed set of
 * image MIME types and then hands off to the base BasicValidate. Finalize stores the given guid as
 * the user's avatar, commits, and writes back JSON holding the image's router URL.
 */
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Web;

namespace E_Forms.Handlers {
	public class AvatarHandler : FileHandler {

		protected override bool Validate(HttpPostedFile file) {
			// Matching is on the client-sent content type, lowercased, not on the file name; an
			// unlisted type throws a logged InvalidFileExtension error.
			switch (file.ContentType.ToLower()) {
				case "image/jpg":
				case "image/jpeg":
				case "image/jpe":
				case "image/jfif":
				case "image/png":
				case "image/gif":
				case "image/bmp":
				case "image/dib":
				case "image/x-icon":
				case "image/svg":
					return BasicValidate(file);
			}
			throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidFileExtension);
		}

		protected override void Finalize(HttpContext context, FormsAppContext appContext, Guid guid) {
			// The guid is stored against the SID of the current identity, which must be an
			// ObnevioIdentity or the cast throws.
			FormsAppContext.Current.UserRepository.UpdateAvatar(((ObnevioIdentity)HttpContext.Current.User.Identity).SID, guid.ToString());
			appContext.Commit();

			context.Response.Write(string.Format("{{\"unique_id\":\"{0}/Handlers/FileRouter.ashx?guid={1}\"}}", FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.app_location), guid));
		}

	}

}
