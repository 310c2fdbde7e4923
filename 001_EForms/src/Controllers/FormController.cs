/*
 * Builds what a user sees after submitting or saving a form, and removes uploaded files from the
 * session when they are dropped from repeat items. For a draft, `Thanks` returns a resume link.
 * For a submission, it loads the form's fields and the process's first step, turns the submission
 * values into XML, and uses that XML to fill tokens in either a redirect URL or a thank-you
 * message. Field lists and the message are cached in `SubmissionCache` per form or process,
 * together with a last-updated date that decides when they are refreshed. When the start step
 * allows showing the submission, a fresh auth key is put in two path-scoped cookies and the form
 * data is stored in session under the request's uqid.
 */
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels.Form;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.FormsModel;
using QuaraZo.FormsModel.AttributeTokens;
using QuaraZo.Routing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;
using static E_Forms.Controllers.AccountController;
using Resource = FormsResource.Properties.Resources;
using NoTranslate = FormsResource.Properties.NoTranslate;

namespace E_Forms.Controllers
{
    /// <summary>
    /// Form homepage controller
    /// </summary>
    public partial class FormController : _MasterController
    {
        #region The thank you is used to output the HTML for the thank you page.
        /// <summary>
        /// Thank You - the thank you is used to output the HTML for the thank you page.
        /// </summary>
        /// <param name="parentView"></param>
        /// <param name="formId">form id of the submission</param>
        /// <param name="bpId">process id of business process</param>
        /// <param name="submissionId">submission id of submission, used for draft</param>
        /// <param name="option">1 = submission, 0 = draft</param>
        /// <param name="HideHeader">hide the header</param>
        /// <param name="submissionData">submission values</param>
        /// <param name="inMobileIframe">is thank you page in mobile iframe</param>
        /// <param name="NeverShowFormSubmission">mostly just to stop the next form from appearing. assuming the forms
        ///     messaging is first and you are trying to walk someone to another form</param>
        /// <returns></returns>
        private ActionResult Thanks(string parentView, int formId, int bpId,
            int submissionId, int option, bool HideHeader, SubmissionDataSet submissionData, FormDataSet formData,
            bool inMobileIframe = false, bool NeverShowFormSubmission = false)
        {
            ViewBag.RemoveHead = false;

            // Title, locale and direction are fixed here for every outcome; no translation of the
            // page direction is done in this method.
            ViewBag.Title = Resource.STR_THANK_YOU_TITLE;
            ViewBag.locale = "en";
            ViewBag.direction = "ltr";
            ViewBag.HideHeader = HideHeader;

            var forminfo = formData;

            //Draft
            if (option == 0)
            {

                // Base for the resume link: the detected host followed by "//". A non-empty host
                // override replaces this whole prefix, so the override must carry whatever has to
                // come before "form/resume/".
                var domain = GetHostHelper.GetHost(FormsAppContext.Current, Request) + "//";

                string domainOverride = FormsAppContext.Current.OptionRepository.GetFormsHostEmailOverride();
                if (!string.IsNullOrEmpty(domainOverride))
                {
                    domain = domainOverride;
                }

                // Example: with a domain prefix P, formId 12 and submissionId 345, the link is P +
                // "form/resume/12/345".
                string resumeSubLink = domain + "form/resume/" + formId + "/" + submissionId;
                // The text holds a raw HTML anchor and is passed as the second argument of the
                // thank-you template format.
                string t = Resource.STR_YOUR_RESPONSE_SAVED + " <a href = '" + resumeSubLink +
                    "'>" + Resource.STR_RESUME_DRAFT_LINK + "</a>" + "<br><br>" + Resource.STR_YOUR_RESPONSE_SAVED_NOTE;

                // Drafts always use the "Draft" view, not parentView, and return before any field,
                // step or token work is done.
                return PartialView("Draft",
                    new Models.ViewModels.Form.Thanks(formId,
                    string.Format(NoTranslate.TMP_THANKYOUTEMPLATE, Resource.STR_THANK_YOU, t, Resource.STR_BTN_CLOSE), Url));
            }

            //get all the form fields from the formid. needed to pick out translated values that might need to be shown on FS.
            var f = _FormRepo.GetDateUpdatedByFormIdMemoize(formId);
            // The form's last-updated date is what makes the cached field list stale.
            var lastupdatedForm = f.Value;
            
            #region Handling submission xml reading
            // Starts at MinValue so that if reading the cached date throws, any real update date
            // compares as newer and the fields are reloaded.
            var cachedFieldsDateTime = DateTime.MinValue;
            CommonUtility.IgnoreExceptions(() =>
                cachedFieldsDateTime = SubmissionCache.Get<DateTime>("_fieldsCache", formId.ToString(), "lu"));

            List<cf_fields> fieldsList;
            // Reloads when nothing is cached for this form, or the form was updated after the
            // cached copy was stored.
            if (!SubmissionCache.Cached("_fieldsCache", formId.ToString()) || (lastupdatedForm > cachedFieldsDateTime))
            {
                fieldsList = cf_fields.GetFieldListByFormId(FormsAppContext.Current, formId).ToList();
                // The field list and its date are written together under the shared cache lock, so
                // concurrent refreshes do not interleave the two entries.
                lock (SubmissionCache._lock)
                {
                    FormsAppContext.RemoveContextFromBeingFreed();
                    SubmissionCache.Set("_fieldsCache", formId.ToString(), "fields", fieldsList);
                    SubmissionCache.Set("_fieldsCache", formId.ToString(), "lu", lastupdatedForm);
                }
            }

            // The list is always read back from the cache, even right after a refresh; if that
            // read fails, it is loaded straight from the database.
            try
            {
                fieldsList = SubmissionCache.Get<List<cf_fields>>("_fieldsCache", formId.ToString(), "fields");
            }
            catch
            {
                fieldsList = cf_fields.GetFieldListByFormId(FormsAppContext.Current, formId).ToList();
            }
            #endregion

            // First step of the business process, loaded with its definition JSON, which holds the
            // confirmation settings.
            var sj = cf_bp_steps.GetFirstStepMemoize(FormsAppContext.Current, bpId, BpStepPreLoading.DefinitionJson);

            StartEvent startEvent = null;

            // The process's last-updated date is used both when deserializing the step and to
            // decide when the cached message is stale.
            var _ = _BusinessRepo.LastupdatedBPByProcessMemoize(formData.processId.Value);
            var lastupdatedBP = _.Value;

            if (sj != null)
            {
                var step = new RoutingStep(FormsAppContext.Current);

                step.DeserializeFlowObject(sj.definition_json, lastupdatedBP);

                // The first step's flow object is expected to be a StartEvent; the direct cast
                // throws if it is another type.
                startEvent = (StartEvent)step.FlowObject;
            }

            // Without a usable start step, the error is logged and a generic thank-you message is
            // shown instead of failing the request.
            if ((sj == null) || (startEvent == null))
            {
                // Frame 1 of a new stack trace is the caller of this method, so the log names
                // where Thanks was called from.
                FormsLoggingService.Current.LogError(Resource.STR_NO_START_STEP, new StackTrace().GetFrame(1).GetMethod().Name);

                return PartialView(parentView,
                    new Models.ViewModels.Form.Thanks(formId,
                    string.Format(NoTranslate.TMP_THANKYOUTEMPLATE, Resource.STR_THANK_YOU, Resource.STR_THANK_YOU_SUBMISSION, Resource.STR_BTN_CLOSE), Url)
                );
            }

            // The connected user is passed to every token parse below.
            var userId = GetConnectedUser();

            var sgen = new SubmissionXMLGenerator(FormsAppContext.Current);
            // The submission values become the XML document that all tokens in the URL and message
            // are resolved from.
            var myXml = sgen.GenerateXmlFromSubmissionDataFromCache(submissionData, formId).ToXmlDocument();
            var bpName = cf_business_processes.GetBusinessProcessNameByBpId(FormsAppContext.Current, bpId);

            // Parsing info in message mode, with the step and process identifiers; it is passed to
            // the message parses but not to the URL parse.
            var parsingInfo = new AttributeTokenParsingInfo(
                AttributeTokenParsingMode.Msg,
                stepId: startEvent.StepId,
                bpId: bpId,
                bpName: bpName);

            // Payment data is added to the token XML only when payment is enabled and a gateway is
            // chosen; int.Parse throws if the stored gateway id is not numeric.
            if (formData.enablePayment != null && formData.enablePayment.Value &&
                formData.selectedPaymentGateway != null)
            {
                var paymentGatewayId = int.Parse(formData.selectedPaymentGateway);
                var paymentGatewayConfig = _OptionRepo.GetPaymentGateway(paymentGatewayId);
                myXml = sgen.AppendPaymentXMLData(myXml.ToXDocument(), paymentGatewayConfig, formData).ToXmlDocument();
            }

            //create the xml for tokens. 
            //ConvertToLocalDateFormat.COMBINED, useHtmlTimeZoneAttributes is false, userTimeZone is Session["UserTimeZone"], and maxLength is -1
            //are the important fields to change on local users
            if (startEvent.ConfirmationOpt == "url" && (startEvent.UrlContent != ""))
            {
                // The URL template is filled with decoded values because the result is used as a
                // link, while the messages below use the encoded parse for HTML output.
                string URL = AttributeToken.Current.ParseTokensDecoded(input: myXml, template: startEvent.UrlContent, userId,
                    isLocalUser: false,
                    userTimeZone: (string)Session["UserTimeZone"],
                    maxLength: -1,
                    convertToLocalDateFormatType: ConvertToLocalDateFormat.COMBINED,
                    storedValues: null,
                    hideEmptyMapTokens: true,
                    useHtmlTimeZoneAttributes: false,
                    fieldsList: fieldsList,
                    decodePermittedHtml: true,
                    allowMergeTags: true);

                // On a mobile user agent inside an iframe, no redirect is made. The message view
                // is returned with the target URL HTML-encoded for the view to load in an iframe,
                // and showing the submission is turned off.
                if (IsMobileUserAgent && inMobileIframe)
                {
                    //Ericom and other htu5 RDP do not support redirections to cross domain 
                    //so we load the url inside iframe.
                    PartialViewResult ActRes =
                    PartialView(parentView,
                                new Models.ViewModels.Form.Thanks(
                                    formId,
                                    AttributeToken.Current.ParseTokensEncoded(input: myXml, template: startEvent.MsgContent, userId,
                                                                               isLocalUser: false,
                                                                               userTimeZone: (string)Session["UserTimeZone"],
                                                                               maxLength: -1,
                                                                               convertToLocalDateFormatType: ConvertToLocalDateFormat.COMBINED,
                                                                               storedValues: null,
                                                                               hideEmptyMapTokens: true,
                                                                               useHtmlTimeZoneAttributes: false,
                                                                               fieldsList: fieldsList,
                                                                               decodePermittedHtml: true,
                                                                               allowMergeTags: true,
                                                                               attributeTokenParsingInfo: parsingInfo),
                                    Url) { StartEvent = startEvent });
                    ((Models.ViewModels.Form.Thanks)ActRes.Model).StartEvent.ShowFormSubmission = false;

                    ((Models.ViewModels.Form.Thanks)ActRes.Model).IframeFormRedirectUrl = HttpUtility.HtmlEncode(URL);
                    return ActRes;
                }
                try
                {
                    UriBuilder serverLocationUri = new UriBuilder(URL);
                    return Redirect(serverLocationUri.Uri.AbsoluteUri);
                }
                catch (UriFormatException)
                {
                    // A malformed URL is turned into a logged forms error carrying the
                    // HTML-encoded URL; any other exception is rethrown unchanged.
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.IncorrectUriFormat, HttpUtility.HtmlEncode(URL));
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // The message cache is keyed by process id, so all forms in the same process share
                // one entry.
                var processId = formData.processId.ToString();
                var cachedViewCacheDateTime = DateTime.MinValue;
                CommonUtility.IgnoreExceptions(() =>
                    cachedViewCacheDateTime = SubmissionCache.Get<DateTime>("_viewCache", processId, "lu"));

                // Refreshes the cached message when the process has none stored or was updated
                // after the stored date, under the same lock as the field cache.
                if (!SubmissionCache.Cached("_viewCache", processId) || (lastupdatedBP > cachedViewCacheDateTime))
                {
                    lock (SubmissionCache._lock)
                    {
                        FormsAppContext.RemoveContextFromBeingFreed();
                        SubmissionCache.Set("_viewCache", processId, "msg", startEvent.MsgContent);
                        SubmissionCache.Set("_viewCache", processId, "lu", lastupdatedBP);
                    }
                }

                // With NeverShowFormSubmission, the message is parsed with empty map tokens
                // hidden, and ShowFormSubmission is forced off so no link to the submission or
                // next form is offered.
                if (NeverShowFormSubmission)
                {
                    var hello = new Models.ViewModels.Form.Thanks(formId,
                             AttributeToken.Current.ParseTokensEncoded(input: myXml, template: startEvent.MsgContent, userId,
                                                                        isLocalUser: false,
                                                                        userTimeZone: (string)Session["UserTimeZone"],
                                                                        maxLength: -1,
                                                                        convertToLocalDateFormatType: ConvertToLocalDateFormat.COMBINED,
                                                                        storedValues: null,
                                                                        hideEmptyMapTokens: true,
                                                                        useHtmlTimeZoneAttributes: false,
                                                                        fieldsList: fieldsList,
                                                                        decodePermittedHtml: true,
                                                                        allowMergeTags: true,
                                                                        attributeTokenParsingInfo: parsingInfo),
                            Url);

                    hello.StartEvent = startEvent;
                    hello.StartEvent.ShowFormSubmission = false;

                    // Thank-you pages contain submission values, so browsers and proxies are told
                    // not to keep them.
                    SetNoCacheResponseHeaders();

                    return PartialView(parentView, hello);
                }

                // Normal path: the model is built from the start step, and the message is set
                // afterwards. Unlike the other branches, empty map tokens are not hidden here.
                var formResp = new Models.ViewModels.Form.Thanks(formId, startEvent, Url);                

                // The parsed message is wrapped in MvcHtmlString so the view outputs it as HTML
                // without encoding it again.
                var pv = PartialView(parentView, formResp);
                ((Models.ViewModels.Form.Thanks)pv.Model).ThankYouMsg =
                    MvcHtmlString.Create(AttributeToken.Current.ParseTokensEncoded(input: myXml,
                                                    template: startEvent.MsgContent,
                                                    userId,
                                                    isLocalUser: false,
                                                    userTimeZone: (string)Session["UserTimeZone"],
                                                    maxLength: -1,
                                                    convertToLocalDateFormatType: ConvertToLocalDateFormat.COMBINED,
                                                    storedValues: null,
                                                    hideEmptyMapTokens: false,
                                                    useHtmlTimeZoneAttributes: false,
                                                    fieldsList: fieldsList,
                                                    decodePermittedHtml: true,
                                                    allowMergeTags: true,
                                                    attributeTokenParsingInfo: parsingInfo)
                    );

                // Only when the start step offers showing the submission are the auth key, cookies
                // and session data set up.
                if (startEvent.ShowFormSubmission == true)
                {
                    // A new key is made for each thank-you render; the view gets both the uqid and
                    // the key, and the form data records the key.
                    var uqid = Request["uqid"];
                    var subAuthKey = Guid.NewGuid().ToString();

                    pv.ViewBag.authkey = uqid;
                    formData.showSubAuthKey = subAuthKey;
                    pv.ViewBag.ShowSubAuthKey = subAuthKey;

                    // Two cookies with the same name, each limited to its own path, let the
                    // show-submission page for this uqid and the download handler both read the
                    // key.
                    AddAuthKeyCookieForShowSubmission(uqid, subAuthKey);
                    AddAuthKeyCookieForDownloadSubmission(subAuthKey);

                    // The form data is stored in the session under uqid so the show-submission
                    // page can render it later without read-only content.
                    SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User))
                                    .FormDataValues.AddFormDataValues(uqid, formData, addReadOnlyContent: false);

                    #region Email Send
                    if (startEvent.AllowEmailSubmission == true) //email sending is allowed
                    {
                        try
                        {
                            // Loading the settings acts as a check; if it throws, emailing the
                            // submission is turned off for this start step.
                            _BusinessRepo.GetSettingsConfigMemoize();
                        }
                        catch (Exception)
                        {
                            startEvent.AllowEmailSubmission = false;
                        }                        

                        if (HttpContext.User.Identity.IsAuthenticated)
                        {
                            // Authenticated users get their own email prefilled in the view;
                            // anonymous users get an empty string.
                            pv.ViewBag.userEmail = _UserRepo.GetEmailByUIDMemoize((HttpContext.User.Identity as ObnevioIdentity).UserId);
                        }
                        else
                        {
                             pv.ViewBag.userEmail = "";
                        }
                    }
                    #endregion

                }

                // Same no-cache headers as the other message branches.
                SetNoCacheResponseHeaders();
                return pv;
            }
        }

        /// <summary>
        /// Cookie scoped to the show-submission URL of one form instance, valid for one day in UTC.
        /// </summary>
        private void AddAuthKeyCookieForShowSubmission(string formUqid, string subAuthKey)
        {
            HttpCookie cookie = new HttpCookie("SubAuthKey", subAuthKey);
            cookie.Expires = DateTime.UtcNow.AddDays(1); // Expire in 1 day
            cookie.Path = Url.Content("~/Form/showformsubmission/" + formUqid);
            Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Same key and name as the show-submission cookie, scoped to the download handler path
        /// instead.
        /// </summary>
        private void AddAuthKeyCookieForDownloadSubmission(string subAuthKey)
        {
            HttpCookie cookienew = new HttpCookie("SubAuthKey", subAuthKey);
            cookienew.Expires = DateTime.UtcNow.AddDays(1); // Expire in 1 day
            cookienew.Path = Url.Content("~/handlers/DownloadSubmission.ashx");
            Response.Cookies.Add(cookienew);
        }
        private void SetNoCacheResponseHeaders()
        {            
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.AppendCacheExtension("no-store");
            Response.AppendHeader("Pragma", "no-cache");
            Response.AppendHeader("Expires", "0");
        } 

        #endregion

        /// <summary>
        /// Remove the File from Session for repeat item which not supported multi-files. 
        /// </summary>
        /// <param name="aids">attachment ids</param>
        /// <param name="uqid">The UQID of the form the attachment is for</param>
        /// <param name="fieldId">The fieldId which repeat item belongs to.</param>
        [HttpPost]
        public ContentResult RemoveFile(string[] aids, string uqid, string fieldId)
        {
            // Missing ids, uqid or field id is answered with true, so a request with nothing to
            // remove counts as success.
            if (aids is null
                || string.IsNullOrEmpty(uqid)
                || string.IsNullOrEmpty(fieldId))
            {
                return JsonContent(JsonConvert.SerializeObject(new cl<bool>(true)));
            }

            // The client gets the actual result of the removal.
            bool status = RemoveFileInternal(aids, uqid, fieldId);

            return JsonContent(JsonConvert.SerializeObject(new cl<bool>(status)));
        }

        [HttpPost]
        public ContentResult RemoveFileFromVariable(string[] aids, string uqid)
        {
            // The reply is always true, whether or not anything was removed.
            ContentResult res = JsonContent(JsonConvert.SerializeObject(new cl<bool>(true)));
            if (aids is null
                || string.IsNullOrEmpty(uqid))
            {
                return res;
            }

            RemoveFileFromVariableInternal(aids, uqid);

            return res;
        }

        [HttpPost]
        public void RemoveRepeatItem(string fieldAidMapStr, string uqid)
        {
            // Maps each field key to its attachment ids; an empty or null map means there is
            // nothing to do.
            Dictionary<string, string[]> fieldAidMap = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(fieldAidMapStr);
            if (fieldAidMap == null || fieldAidMap.Count() == 0)
            { return; }

            foreach (var item in fieldAidMap)
            {
                // Files are removed only for entries that list attachment ids, but the repeat-row
                // cleanup below runs for every entry.
                if (item.Value != null && item.Value.Count() > 0)
                {
                    RemoveFileInternal(item.Value, uqid, item.Key);
                }

                try
                {
                    // A key such as "15(3)" gives field id "15" and repeat item 3; a plain key
                    // like "15" does not match and is skipped.
                    var match = Regex.Match(item.Key, @"(\d+)\((\d+)\)");  // extract field id and repeat item id (optional) from field list.
                    if (!match.Success || !Int32.TryParse(match.Groups[2].Value, out int idToDelete))
                    {
                        // if it is normal field or repeat, no need to remove field id.
                        continue;
                    
                    }
                    // Drops the attachment count kept for that repeat row of the field in this
                    // form instance's session.
                    string fieldIdToDelete = match.Groups[1].Value;
                    SessionVariables.Get(uqid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User))
                        .FieldAttCount.RemoveFieldWithRepeatId(uqid, fieldIdToDelete, idToDelete);
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the other entries are still
                    // processed; non-forms exceptions are wrapped as internal server errors first.
                    if (ex is LFFormsException)
                    {
                        FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
                    }
                    else
                    {
                        FormsLoggingService.Current.HandleError(FormsAppContext.Current,
                           LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.InternalServerError));
                    }
                }
            }
        }

    }
}
