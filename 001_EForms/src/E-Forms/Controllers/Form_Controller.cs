/*
 * Opens forms for viewing and submission. CheckFriendlyName turns a friendly name into an active
 * process whose start event is a message start event, caches the result, and passes control to
 * TriggerForm. TriggerForm finds the process's starting form and calls NewSubmission, which checks
 * the form, the user's roles and the request size. NewSubmission then renders either the modern
 * renderer view or the NewSubmission partial view, with a separate preview branch. Instance,
 * GetLandingPage and Thumbnail are separate entry points, and the static friendly-name cache is
 * shared by every request.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web.Mvc;
using E_Forms.Models;
using System.Net.Http;
using System.IO;

using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using E_Forms.Models.ViewModels.Form;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.ModernForm;
using E_Forms.Infrastructure;
using System.Web;
using System.Diagnostics;
using System.Security.Cryptography;
using DevTrends.MvcDonutCaching;
using System.IdentityModel.Services;
using WebCommonCtrls;


namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
		/// <summary>
		/// Static cache keyed by friendly name. Each value holds the process id, that process's
		/// date_updated when it was cached, and its starting form. Entries are added or overwritten
		/// here and never removed.
		/// </summary>
		private static ConcurrentDictionary<string, Tuple<int, DateTime?, cf_forms>> SuccessfulFriendlyRequest = new ConcurrentDictionary<string, Tuple<int, DateTime?, cf_forms>>();

        /// <summary>
        /// If TryGetModernForm succeeds for the instance, the modern renderer is loaded with that
        /// instance's data. Otherwise the Approval view is shown with Inbox approval settings.
        /// </summary>
        public ViewResult Instance(int instanceId)
        {
			ViewBag.Title = FormsResource.Properties.Resources.STR_HISTORY;
			cf_forms preloadedForm;
			if (TryGetModernForm(null, instanceId, 0, out preloadedForm))
			{
				ModernFormRendererModel model = new ModernFormRendererModel(preloadedForm.form_id);
				model.RetrieveFormInfoFromInstance(instanceId);
				return View("~/Views/ModernForm/ModernFormRenderer.cshtml", model);
			}

			SetApprovalSettings();
			ViewBag.currentView = "Inbox";
			return View("Approval", new Approval(instanceId, Url));
        }

		/// <summary>
		/// Uses the cached process only when the stored update time still equals the value from
		/// LastupdatedBPMemoize. Any mismatch falls through to the full lookup, which overwrites
		/// the cache entry.
		/// </summary>
		public ActionResult CheckFriendlyName(string FriendlyName)
		{
            // Declared outside the try so both catch blocks can log against it. It stays 0 until a
            // process has been chosen.
            var bp_id = 0;
            ViewBag.IsFriendlyName = true;
			var memoizeDelegate = SuccessfulFriendlyRequest;
			try
			{
				if (memoizeDelegate.ContainsKey(FriendlyName))
				{
					var lastUpdated = _BusinessRepo.LastupdatedBPMemoize(memoizeDelegate[FriendlyName].Item1);
					if (lastUpdated == memoizeDelegate[FriendlyName].Item2)
					{
						return TriggerForm(memoizeDelegate[FriendlyName].Item1, null);
					}
				}

				var businessProcesses = _BusinessRepo.GetBPIdByFriendlyName(FriendlyName);
				if (businessProcesses.Count == 0)
				{
					throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FnameNotExists);
				}
				// The first activated match wins. If none is activated, the error carries the
				// first match's id and name.
				var bp = businessProcesses.FirstOrDefault(o => o.is_activated == 1);
				if (bp == null)
				{
					var bpId = businessProcesses.FirstOrDefault()?.bp_id;
					bp_id = bpId.HasValue ? bpId.Value : 0;
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(bp_id, FormsErrorCode.FormClosed, businessProcesses.First().name);
				}

				var isTriggerForm = false;
				// When there is no global process, isTriggerForm stays false and the request ends
				// in InvalidFriendlyName.
				cf_bp_processes mainProcess = bp.cf_bp_processes.FirstOrDefault(p => p.is_global == 1);
				if (mainProcess != null)
				{
					cf_bp_steps startEvent = cf_bp_steps.GetFirstStep(mainProcess);
					if (startEvent != null)
					{
						// Only a message start event that is neither deleted nor inactive makes
						// the process triggerable by friendly name.
						isTriggerForm = startEvent.IsDeleted == false && startEvent.IsInactive == false && startEvent.step_type == "startEvent" && startEvent.step_sub_type == "message";
					}
					else
					{
						// bp_id is still 0 here, because it is assigned from bp only afterwards.
						throw LFFormsExceptionFactory.Current.NewException(bp_id, FormsErrorCode.NoStartEvent);
					}
				}
				bp_id = bp.bp_id;
				if (isTriggerForm)
				{
					var startingForm = _FormRepo.GetStartingForm(bp_id);
					if (startingForm == null)
					{
						throw LFFormsExceptionFactory.Current.NewExceptionToLog(bp_id, FormsErrorCode.CannotFindForm);
					}
					// The cache is written only after a starting form is found, so failed lookups
					// are never cached.
					memoizeDelegate[FriendlyName] = new Tuple<int, DateTime?, cf_forms>(bp_id, bp.date_updated, startingForm);
					return TriggerForm(bp_id, null);
				}
				else
				{
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(bp_id, FormsErrorCode.InvalidFriendlyName);
				}
			}
			catch (LFFormsException ex)
			{
				// A closed form's exception is rethrown as is. All other errors are recorded and
				// wrapped as OpenFormError.
				if (ex.GetErrorCode() == FormsErrorCode.FormClosed)
				{
					throw ex;
				}

				throw RecordExceptionCheckIfPublicError(bp_id, ex, FormsErrorCode.OpenFormError);
			}
			catch (Exception ex)
			{
				throw RecordExceptionCheckIfPublicError(bp_id, ex, FormsErrorCode.OpenFormError);
			}
		}

		/// <summary>
		/// Gets the Landing Page
		/// </summary>
		/// <returns>Landing page with form details determined by given querystring</returns>
		public ActionResult GetLandingPage(string FriendlyName)
		{
			// Authenticated users get the full process list. Anonymous users see the list only if
			// a public process exists. Otherwise AJAX calls get AuthenticationExpired and page
			// requests are sent to sign in.
			Landing viewModel = new Landing(FriendlyName, Url);
			if (HttpContext.User.Identity.IsAuthenticated)
			{
				viewModel.GenerateBPListAndTypeFromJsonWithAuth();
				return View("Landing", viewModel);
			}
			else
			{
				if (!viewModel.ContainsNoPublicProcess())
				{
					viewModel.GenerateBPListAndTypeFromJsonWithoutLogIn();
					return View("Landing", viewModel);
				}
				else
				{
					if (Request.IsAjaxRequest())
					{
						throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AuthenticationExpired);
					}
					else
					{
						// If new identity model is available, use it to redirect: 
						if (FederatedAuthentication.WSFederationAuthenticationModule != null)
						{
							// Rebuilds the absolute address of the current request, such as scheme
							// "https", authority "host:8080" and "/path?q=1", so the identity
							// provider can return here.
							var address = String.Format("{0}://{1}{2}", HttpContext.Request.Url.Scheme, HttpContext.Request.Url.Authority, HttpContext.Request.Url.PathAndQuery);
							FederatedAuthentication.WSFederationAuthenticationModule.RedirectToIdentityProvider(Guid.NewGuid().ToString(), address, false);
							return new EmptyResult();
						}
						else
						{
							// Only the URL-encoded path and query are passed as returnUrl, keeping
							// the redirect on this site.
							var form_url = HttpUtility.UrlEncode(HttpContext.Request.Url.PathAndQuery);
							return new RedirectResult("~/account/login?returnUrl=" + form_url);
						}
					}
				}
			}
		}

		/// <summary>
		/// Always calls NewSubmission with loadDb fixed at 1, so preview session data is never
		/// reused from here.
		/// </summary>
		public ActionResult TriggerForm(int bpId, string mode, int instanceId = 0, bool HideHeader = false)
		{
			try
			{
				cf_forms startingForm = _FormRepo.GetStartingForm(bpId);
				if (startingForm == null)
				{
					throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.CannotFindForm);
				}

				return NewSubmission(startingForm.form_id, mode, instanceId, 1, HideHeader);
			}
			catch (Exception ex)
			{
				throw RecordExceptionCheckIfPublicError(bpId, ex, FormsErrorCode.OpenFormError);
			}
		}

		/// <summary>
		/// Accepts both GET and POST because the request body is read and passed to the legacy view
		/// model.
		/// </summary>
		[AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
		public ActionResult NewSubmission(int formId, string mode, int instanceId = 0, int loadDb = 1, bool HideHeader = false)
		{
			var bp_id = 0;
			try
			{
				ViewBag.HideHeader = HideHeader;

				cf_forms currentForm = _FormRepo.FindMemoize(formId);
				cf_business_processes currentBP = _BusinessRepo.GetBusinessProcessByFormIdMemoize(formId);
				// A missing form is always rejected. A non-trigger form is rejected unless mode is
				// "preview".
				if (currentForm == null || (mode != "preview" && currentForm.IsTriggerForm == false))
				{
					string errorMessage = null;
					if (!HttpContext.User.Identity.IsAuthenticated) // not authenticated
					{
						// Anonymous users get the tenant's configured public error message. The
						// tenant comes from an ObnevioIdentity if present, otherwise from the
						// process.
						int? tenantOptions = null;
						if (HttpContext.User.Identity is ObnevioIdentity)
						{
							tenantOptions = (HttpContext.User.Identity as ObnevioIdentity).TenantId;
						}
						else if (currentBP != null)
						{
							tenantOptions = currentBP.tenant_id;
						}
						errorMessage = _OptionRepo.GetFormsOptions(OptionKeys.DefaultPublicLoadingFormError, AddIfNull: true, tenantID: tenantOptions);
					}

					// Frame 1 of the new stack trace supplies the caller's method name for the log
					// entry.
					FormsLoggingService.Current.LogError(String.Format(FormsResource.Properties.Resources.WRN_REQUESTED_FORM, currentForm == null ? formId.ToString() : currentForm.name), new StackTrace().GetFrame(1).GetMethod().Name);

					// The configured message is used only when it is non-empty and the license is
					// not a demo license. Otherwise the default two-line message is shown.
					if (!String.IsNullOrEmpty(errorMessage) && !GlobalLicenseFeatures.IsDemo)
					{
						var errorModel = new Error(FormsResource.ResourcesEx.GetString(errorMessage), "", isPublic: true);
						return View("Error", errorModel);
					}
					return View("Error", new Error(FormsResource.Properties.Resources.STR_REQUESTED_FORM_NOTEXIST_LINE1, FormsResource.Properties.Resources.STR_REQUESTED_FORM_NOTEXIST_LINE2, isPublic: true));
				}
				bp_id = currentBP.bp_id;

				// check process permissions
				bool hasProcessPermissions = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ProcessDesigner, businessProcessId: currentBP.bp_id, scope: TenantScope.Both);
				SetAnswersModel(currentBP, mode);

				// Rewinds the input stream before reading, since earlier request processing may
				// have moved its position. Bodies over 100000 bytes are rejected before any are
				// read.
				Stream req = Request.InputStream;
				req.Seek(0, System.IO.SeekOrigin.Begin);
				if (req.Length > 100000)
				{
					throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormTooLarge, 100000);
				}
				var requestString = new StreamReader(req).ReadToEnd();
				if (mode == "preview")
				{
					// Preview requires the ProcessDesigner role. The trigger-form and public
					// checks below do not apply.
					if (!hasProcessPermissions)
					{
						throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoTriggerFormPermission);
					}

					if (currentForm.form_type == FormType.ModernForm)
					{
						var previewModel = new ModernFormRendererModel(formId);
						previewModel.RetrieveFormInfoForPreview();
						ViewBag.Title = FormsResource.Properties.Resources.STR_PREVIEW;
						return View("~/Views/ModernForm/ModernFormRenderer.cshtml", previewModel);
					}

					NewSubmission viewModel;
					// Session preview data is reused only when loadDb is not 1 and data exists for
					// this formId. For example, loadDb 0 with stored data loads that data, while
					// loadDb 1 always starts empty.
					if (Session["previewData" + formId.ToString()] == null || loadDb == 1)
					{
						viewModel = new NewSubmission(formId, string.Empty, Url, requestString);
					}
					else
					{
						viewModel = new NewSubmission(formId, Session["previewData" + formId.ToString()].ToString(), Url, requestString);
					}
					// Today's date in the session's time zone, written as midnight, for example
					// "3/4/2024 00:00" under a US short-date format.
					ViewBag.UserToday = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, (String)Session["UserTimeZone"]).ToShortDateString() + " 00:00";
					return PartialView(viewModel);
				}

				ViewBag.IsTriggerPublic = currentBP.IsTriggerPublic;
				// When VerifyAuthentication returns false, the method falls through and returns
				// null.
				if (VerifyAuthentication(currentBP, hasProcessPermissions, IsTrigger: true, HideHeader))
				{
					// Access is granted to process designers, to anyone when the process trigger
					// is public, or to submission processors.
					if (hasProcessPermissions || currentBP.is_triggerpublic == 1 || LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.SubmissionProcessor, businessProcessId: currentBP.bp_id, scope: TenantScope.Both))
					{
						if (currentForm.form_type == FormType.ModernForm)
						{
							var frameModel = new ModernFormRendererModel(formId);
							if (instanceId != 0)
							{
								frameModel.RetrieveFormInfoFromInstance(instanceId);
								ViewBag.Title = FormsResource.Properties.Resources.STR_NEW_SUBMISSION;
							}
							else
							{
								frameModel.RetrieveFormInfoForNewSubmission();
								ViewBag.Title = FormsResource.Properties.Resources.STR_NEW_SUBMISSION;
							}
							
							// Headers and cache policy keep browsers from storing the rendered
							// submission page.
							Response.Headers.Add("Cache-Control", "no-cache, no-store");
							Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
							Response.Cache.SetCacheability(HttpCacheability.Server);
							Response.Cache.SetNoStore();
							return View("~/Views/ModernForm/ModernFormRenderer.cshtml", frameModel);
						}

						NewSubmission viewModel = new NewSubmission(formId, instanceId, Url, requestString, TempData);

						Response.Headers.Add("Cache-Control", "no-cache, no-store");
						Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
						Response.Cache.SetCacheability(HttpCacheability.Server);
						Response.Cache.SetNoStore();
						return PartialView("NewSubmission", viewModel);
					}

					// current user has no rights to logon and view this form
					throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoTriggerFormPermission);
				}

				return null;
			}
			catch (Exception ex)
			{
				// Tags the exception with the instance and process ids, then rethrows with
				// `throw;` so the original stack trace is kept.
				ex.SetInstanceId(instanceId);
				ex.SetBpId(bp_id);
				throw;
			}
		}
		
		[HttpGet]
		public ActionResult Thumbnail(int formId)
		{
			cf_forms currentForm = _FormRepo.FindMemoize(formId);
			if (currentForm == null || currentForm.form_type != FormType.ModernForm)
			{
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.CannotFindForm);
			}
			cf_business_processes currentBP = _BusinessRepo.GetBusinessProcessByFormIdMemoize(formId);
			if (currentBP == null)
			{
				throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.CannotFindProcess);
			}

			// check if the logged in user has permissions...
			if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.ProcessDesigner, businessProcessId: currentBP.bp_id, scope: TenantScope.Both))
			{
				throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoTriggerFormPermission);
			}

			var previewModel = new ModernFormRendererModel(formId);
			previewModel.RetrieveFormInfoForThumbnail();
			ViewBag.Title = FormsResource.Properties.Resources.STR_QUARAZO;
			return View("~/Views/ModernForm/ModernFormRenderer.cshtml", previewModel);
		}
    }
}
