using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Security.Principal;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.Api.DataContract;
using ThemeImageDelete = Obnevio.AuditTrail.Models.V1.Forms.ThemeImageDelete;
using Forms.Auditing.Event;
using System.Web;

namespace E_Forms.WebApi.Version1.Controllers
{
	/// <summary>
	/// This controller class handles the HTTP GET and HTTP POST requests for 
	/// Logo endpoint. Since previously a single logo could be created, therefore the
	/// logo endpoint might seem misleading. There might be many different logos that 
	/// can be created now.
	/// </summary>
	public class LogoController : MainController
	{
		private ILogoRepository _logoRepository = null;
		private bool disposed;

		/// <summary>
		/// Gets the log0 repository.
		/// </summary>
		/// <value>
		/// The log0 repository.
		/// </value>
		public ILogoRepository _LogoRepository
		{
			get
			{
				// Created on first use, so Dispose finds null when no action touched the
				// repository.
				if (this._logoRepository == null)
				{
					this._logoRepository = new LogoRepository(this._WebApiContext.AppContext);
				}
				return this._logoRepository;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The flag keeps the repository from being disposed twice, while base.Dispose still
			// runs on every call.
			if (!this.disposed)
			{
				(this._logoRepository as IDisposable)?.Dispose();
				this.disposed = true;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Returns a list of logos.
		/// </summary>
		/// <returns>LogoDCList</returns>
		[HttpGet]
		[ActionName("DefaultWebApiAction")]
		public List<LogoDC> GetAllLogos()
		{
			if (!LfFormsRoles.Current.IsProcessAdminForAnyProcess(this._WebApiContext.AppContext, true))
			{
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilegeError);
			}

			List<LogoDC> logosDC = new List<LogoDC>();
			List<logo> logos = this._LogoRepository.All().ToList();

			logosDC = logos.Select(item => new LogoDC(item)).ToList();

			return logosDC;
		}

		/// <summary>
		/// Gets the logos for Classic.
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		[ActionName("getLogos")]
		public List<LogoData> GetLogosClassic()
		{
			if (!LfFormsRoles.Current.IsProcessAdminForAnyProcess(this._WebApiContext.AppContext, true))
			{
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilegeError);
			}

			List<LogoData> classicLogosDC = this._LogoRepository.All().ToList().Select(item => new LogoData(item)).ToList();

			return classicLogosDC;
		}

		/// <summary>
		/// Check whether a logo image is in use by theme.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[HttpGet]
		[ActionName("isInUse")]
		public InUseInfo CheckLogoInUse(int id)
		{
			return new InUseInfo { InUse = this._LogoRepository.IsUsedInTheme(id) };
		}

		/// <summary>
		/// Deletes the logo. Only process admins allowed to perform this action.
		/// </summary>
		/// <param name="id">The identifier.</param>
		[HttpPost]
		[ActionName("delete")]
		public void DeleteLogo(int id)
		{
			// Looked up before the privilege check so the failure audit can name the logo. An
			// unknown id audits nothing but still throws.
			logo deleteLogo = _LogoRepository.Find(id);
			// Process Admin privilege is required
			if (!LfFormsRoles.Current.IsProcessAdminForAnyProcess(this._WebApiContext.AppContext))
			{
				if (deleteLogo is not null)
				{
					ThemeImageDelete auditEvent = FormsAuditEventFactory.ThemeImageDelete(HttpContext.Current.Request.UserAgent,
					HttpContext.Current.User.Identity, id, deleteLogo.file_table?.file_name);
					auditEvent.RecordFailure(FormsErrorCode.InsufficientPrivilegeError);
				}
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilegeError);
			}

			if (deleteLogo is not null)
			{
				if (deleteLogo.IsUsedInTheme())
				{
					// Thrown before the file repository is opened or anything is committed, so an
					// image used by a theme is left untouched.
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ImageInUse);
				}

				using (IFileRepository fileRepository = new FileRepository(this._WebApiContext.AppContext))
				{
					if (Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
					{
						// Id and file name are read before Delete, so the audit event does not
						// depend on the entity after it is removed.
						Guid fileItemSystemId = deleteLogo.unique_id;
						string deleteLogoName = deleteLogo.file_table.file_name;

						this._LogoRepository.Delete(deleteLogo, fileRepository);

						ThemeImageDelete auditEvent = FormsAuditEventFactory.ThemeImageDelete(HttpContext.Current.Request.UserAgent,
						HttpContext.Current.User.Identity, id, deleteLogoName);
						auditEvent.Record();
					}
					else
					{
						this._LogoRepository.Delete(deleteLogo, fileRepository);
					}
				}
				// Runs only when the logo exists; an unknown id returns without error and commits
				// nothing. The delete audit event is recorded before this commit.
				this._WebApiContext.AppContext.Commit();
			}
		}
	}
}
