/*
 * Decides whether the current request may open a business process, loads stored form data by its
 * key, and builds the exception to report when loading form data fails. VerifyAuthentication runs
 * the submission helper's authentication test, then a second test based on retained user data held
 * in TempData. When either test raises the login-required error code, it redirects to sign-in and
 * returns false. Any other error code propagates unchanged. RetrieveFormDataFromUqid and
 * RecordExceptionCheckIfPublicError stand apart from that flow and share only the controller's
 * repositories and HttpContext.
 */
using E_Forms.Classes;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Data.Entity.Validation;
using System.Dynamic;
using System.IdentityModel.Services;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        #region Films


        /// <summary>
        /// Returns true when access is allowed and false once a sign-in redirect has been issued,
        /// so callers must stop producing a response on false.
        /// </summary>
        [NonAction]
        private bool VerifyAuthentication(cf_business_processes bp, bool AdminUser, bool IsTrigger, bool Embedded = false)
        {
            try
            {
                var fsh = new FormSubmissionHelper(_UserRepo, GlobalLicenseFeatures);

                fsh.TestAuthentication(bp, AdminUser, IsTrigger, HttpContext.User.Identity.IsAuthenticated);

                // This adds a login requirement even when TestAuthentication passed, for example
                // when retained data names a user but the request is anonymous.
                if (VerifyIfRetainDataNeedLogin() && !HttpContext.User.Identity.IsAuthenticated)
                {
                    throw LFFormsExceptionFactory.Current.NewException(bp.bp_id, FormsErrorCode.BP_REQUIRES_LOGIN, bp.name);
                }
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.BP_REQUIRES_LOGIN)
                {
                    // When the WS-Federation module is configured, the return address is rebuilt
                    // as an absolute URL from the current request's scheme, authority, path and
                    // query.
                    if (FederatedAuthentication.WSFederationAuthenticationModule != null)
                    {
                        var returnUrl = string.Format("{0}://{1}{2}", HttpContext.Request.Url.Scheme,
                                                        HttpContext.Request.Url.Authority, HttpContext.Request.Url.PathAndQuery);

                        FederatedAuthentication.WSFederationAuthenticationModule.RedirectToIdentityProvider(Guid.NewGuid().ToString(), returnUrl, false);
                    }
                    else
                    {
                        // For a non-embedded AJAX call that has a referrer, sign-in returns to the
                        // referring page rather than to the AJAX endpoint itself.
                        string redirectUrl = HttpContext.Request.UrlReferrer != null
                                                && !Embedded
                                                && Request.IsAjaxRequest()
                                              ? HttpContext.Request.UrlReferrer.PathAndQuery : HttpContext.Request.Url.PathAndQuery;

                        HttpContext.Response.Redirect("~/Account/LogIn?returnUrl=" + HttpUtility.UrlEncode(redirectUrl));
                    }
                    return false;
                }

                // Error codes other than login-required are not handled here and reach the caller.
                throw e;
            }

            return true;
        }

        [NonAction]
        private FormDataSet RetrieveFormDataFromUqid(string uqid)
        {
            if (string.IsNullOrEmpty(uqid))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NO_UQID);
            }

            // The entry is looked up by uqid together with the caller's identity, and a missing
            // value for that key is reported as expired rather than as not found.
            var sv = SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User));
            var formData = sv.FormDataValues.GetValue(uqid);

            if (formData == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.UQID_EXPIRED);
            }

            return formData;
        }

        [NonAction]
        private LFFormsException RecordExceptionCheckIfPublicError(int bpId, Exception ex, FormsErrorCode fec)
        {
            string mess = null;

            // A custom public message is looked up only for anonymous requests, with the tenant
            // taken from the identity or else from the business process. If neither yields one,
            // the tenant id stays null.
            if (!HttpContext.User.Identity.IsAuthenticated)
            {
                int? tenantId = null;

                if (HttpContext.User.Identity is ObnevioIdentity lfIdentity)
                {
                    tenantId = lfIdentity.TenantId;
                }
                else
                {
                    var bp = _BusinessRepo.GetBusinessProcessByBpId(bpId, null);
                    if (bp != null)
                    {
                        tenantId = bp.tenant_id;
                    }
                }

                mess = _OptionRepo.GetFormsOptions(OptionKeys.DefaultPublicLoadingFormError, true, "STR_DEFAULT_PUBLIC_LOADING_FORM_ERROR", tenantId);
            }

            // Demo licenses, like authenticated users, get the generic exception that wraps the
            // original error.
            if (!string.IsNullOrEmpty(mess) && !GlobalLicenseFeatures.IsDemo)
            {
                return LFFormsExceptionFactory.Current.NewExceptionWithInnerToLog(bpId, FormsResource.ResourcesEx.GetString(mess), ex, FormsErrorCode.GET_FORM_DATA);
            }

            return LFFormsExceptionFactory.Current.NewExceptionToLog(bpId, ex, FormsErrorCode.GET_FORM_DATA);
        }

        [NonAction]
        private bool VerifyIfRetainDataNeedLogin()
        {
            // Peek reads the entry without marking it for removal, so it is still available on the
            // next request.
            var retainDic = TempData.Peek("UserRetainedData") as NameValueCollection;
            return retainDic != null &&
                (!string.IsNullOrEmpty(retainDic["CurrentUserSid"]) && retainDic["CurrentUserSid"] != "NO_SID_002");
        }
        #endregion

        #region Helpers

        public struct FormActionError
        {
            public string Name;
            public string Reason;

            public FormActionError(string i, string er)
            {
                Name = i;
                Reason = er;
            }
        }

        public class GetSubmissionPDFResult
        {
            public byte[] AttachmentData;
            public FormDataSet FormData;
        }

        #endregion Helpers
    }
}
