/*
 * Validates and confirms an uploaded team avatar image. Validate checks the same image MIME types
 * as the user avatar upload plus a size cap, then calls BasicValidate. Finalize commits and
 * returns the image's router URL as JSON without storing it against a user.
 */
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Web;

namespace E_Forms.Handlers {
	public class TeamAvatarHandler : FileHandler {

		protected override bool Validate(HttpPostedFile file) {
			bool hasValidExtension = false;
			// The content type is lowercased first, so "Image/PNG" matches the "image/png" case.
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
					hasValidExtension = true;
					break;
			}
			if (!hasValidExtension) {
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.InvalidFileExtension);
			}

			//  Limit file size to 700kb
			if (file.ContentLength <= 700000) {
				return BasicValidate(file);
			} else {
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.MaximumFileSize250kb, 700);
			}
		}

		protected override void Finalize(HttpContext context, FormsAppContext appContext, Guid guid) {
			// Unlike the user avatar, nothing is recorded here before the commit; the caller gets
			// only the URL.
			appContext.Commit();

			context.Response.Write(string.Format("{{\"unique_id\":\"{0}/Handlers/FileRouter.ashx?guid={1}\"}}", FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.app_location), guid));
		}
	}

}
