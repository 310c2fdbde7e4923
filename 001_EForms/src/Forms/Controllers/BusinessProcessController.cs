/*
 * Serves the process modeler page for one business process. A zero id gets an empty routing view;
 * any other id first needs the current user to hold the Editor role for that process in the
 * current tenant, or an exception is thrown. For an editor, it builds a routing model with
 * serialized process data and fills the ViewBag with what the page needs: email sender and
 * templates, options, palette preference, answers, licensing, reCAPTCHA and payment gateway data.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.BusinessProcess;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController : _MasterController
    {
        [ActionName("ProcessModeler")]
        public ViewResult ProcessModeler(int bpId)
        {
            // Id 0 returns the empty routing view straight away, with no role check and no data
            // loading.
            if (bpId == 0)
            {
                return View("RoutingEmpty", new ProcessModelerModel());
            }
            if (LfFormsRoles.Current.IsUserInRole((IEntityContext)FormsAppContext.Current, FormsBusinessProcessRole.Editor, bpId, TenantScope.CurrentTenant))
            {
                RoutingViewModel model = new RoutingViewModel(bpId) { AppContext = FormsAppContext.Current };
                // The process data is serialized before the model goes to the view.
                model.GetSerializedProcessData();

                try
                {
                    // Any failure to read the sender is absorbed, and the page gets an empty
                    // sender instead.
                    ViewBag.DefaultSender = FormsCustomConfigManager.GetEmailSender(FormsAppContext.Current);
                }
                catch (Exception)
                {
                    ViewBag.DefaultSender = "";
                }

                cf_templates cf_validationtemp = cf_templates.GetEmailTemplate(FormsAppContext.Current, EmailTemplateType.ValidationNotificationEmail);
                cf_templates cf_emailtemp = cf_templates.GetEmailTemplate(FormsAppContext.Current, EmailTemplateType.ParticipantEmail);
                // A missing template makes subject and body null, and the ?? "" keeps the title
                // and body strings non-null.
                ViewBag.EmailTempNoti = new EmailTemp() { Title = FormsResource.ResourcesEx.GetString(cf_validationtemp?.subject) ?? "", Body = FormsResource.ResourcesEx.GetString(cf_validationtemp?.body) ?? "" };
                ViewBag.EmailTempSave = new EmailTemp() { Title = FormsResource.ResourcesEx.GetString(cf_emailtemp?.subject) ?? "", Body = FormsResource.ResourcesEx.GetString(cf_emailtemp?.body) ?? "" };
                ViewBag.DefaultSaveToLFFormat = FormsAppContext.Current.OptionRepository.GetDefaultSaveToLFFormat();

                bool parseResult = false;

                // parsing might fail, but it will just populate false in this instance
                Boolean.TryParse(FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.ShowWorkflowMapping, true, "false"), out parseResult);

                ViewBag.ShowWorkflowMapping = parseResult;
                string sid = ((ObnevioIdentity)HttpContext.User.Identity).SID;
                ViewBag.ShowPalette = _UserRepo.GetShowPaletteOfProcessModeler(sid);

                cf_business_processes cf_bp = _BusinessRepo.GetBusinessProcessByBpId(bpId);
                // Answers are set from the loaded process and the current request.
                SetAnswersModel(cf_bp, Request);

                ViewBag.HasPaymentLicense = GlobalLicenseFeatures.HasFeature(LicenseFeatures.FeatureList.PaymentProcess);
                ViewBag.IsReCaptchaConfigured = cf_settings.IsReCaptchaConfigured(FormsAppContext.Current);
                ViewBag.LinkToFormsConfig = Request.Url.AbsoluteUri.Replace(Request.Url.PathAndQuery, "/FormsConfig#recaptcha");

                ViewBag.DatabaseUniqueId = FormsAppContext.Current.OptionRepository.GetUniqueDatabaseId();
                ViewBag.HideHistoryFromParticipant = cf_bp.hide_history_from_participant;

                PaymentGatewayServices gateway = new PaymentGatewayServices();
                var pgs = FormsAppContext.Current.OptionRepository.GetPaymentGateways();
                List<QuaraZo.SharedServices.DataContracts.PaymentGatewayDC> DummyPaymentGateways = new List<QuaraZo.SharedServices.DataContracts.PaymentGatewayDC>();
                // -1 means no matching gateway was found, and it stays -1 when none qualifies.
                ViewBag.BraintreeId = -1;
                ViewBag.AuthorizeDotNetId = -1;

                // Every gateway is converted for the view, but each id slot takes only the first
                // gateway of its type with an id below 3. For example, Braintree gateways with ids
                // 2 and 1, in that order, give BraintreeId 2.
                foreach (payment_gateway g in pgs)
                {
                    DummyPaymentGateways.Add(gateway.ConvertToDataContract(g));
                    if (g.gateway_type == PaymentGateway.Braintree && g.id < 3 && ViewBag.BraintreeId == -1)
                    {
                        ViewBag.BraintreeId = g.id;
                    }

                    if (g.gateway_type == PaymentGateway.AuthorizeDotNet && g.id < 3 && ViewBag.AuthorizeDotNetId == -1)
                    {
                        ViewBag.AuthorizeDotNetId = g.id;
                    }
                }

                ViewBag.AllPaymentGateways = DummyPaymentGateways;
                // Records the render time as a timestamp taken from UTC.
                ViewBag.LoadTime = DateTimeHelper.DateTimeToTimeStamp(DateTime.UtcNow);

                return View(model);
            }
            else
            {
                // A user without the Editor role for this process gets the UserRoleLost error
                // instead of a view.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserRoleLost);
            }
        }
    }
}
