/*
 * Builds the model for an error page from one or two message lines, deciding from the current
 * request whether the page header is hidden and where the page sends the user next. Each
 * constructor first runs CheckRemoveHeader, which reads HttpContext.Current, so it needs a live
 * request. The first and third constructors point the redirect at the Home controller's Inbox
 * action, while the second takes the caller's URL. The third constructor can also carry posted
 * form values forward as hidden markup for the view to output.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Web.Mvc;
using QuaraZo.CommonUtils;


namespace E_Forms.Models.ViewModels
{
    public class Error : BaseViewModel
    {

        public MvcHtmlString Message_Line1 { get; set; }
        public MvcHtmlString Message_Line2 { get; set; }

        public NameValueCollection UserRetainCollection { get; set; }
        public MvcHtmlString UserRetainForm { get; set; }
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Stays false unless a RemoveHead value on the request, or else on the referring URL,
        /// parses as true.
        /// </summary>
        public bool RemoveHead;
        public bool ShowLfdsLogoutBtn;
        public bool IsPublic;
        public bool IsFromViewDraftPage;

        /// <summary>
        /// View error page with an option to show the logout button and log the error
        /// </summary>
        /// <param name="log">Log error</param>
        /// <param name="showLfdsLogoutBtn">Show the logout button for LfDS instances</param>
        public Error(string message1, string message2 = "", bool log = true, bool showLfdsLogoutBtn = false, bool isPublic = false, bool isFromViewDraftPage = false)
        {
            CheckRemoveHeader();
            Message_Line1 = MvcHtmlString.Create(message1);
            Message_Line2 = MvcHtmlString.Create(message2);
            ShowLfdsLogoutBtn = showLfdsLogoutBtn;
            IsPublic = isPublic;
            IsFromViewDraftPage = isFromViewDraftPage;
            AutoAssignRedirect(message1);
            // GetFrame(1) is the method that called this constructor, so the log entry names the
            // caller rather than the constructor.
            if (log)
                FormsLoggingService.Current.LogError(Message_Line1 + "\n" + Message_Line2, new StackTrace().GetFrame(1).GetMethod().Name);
        }

        /// <summary>
        /// View error page with a given redirect url and an option to log the error
        /// </summary>
        public Error(string message1, string message2, string redirectUrl, bool log = true)
        {
            CheckRemoveHeader();
            Message_Line1 = MvcHtmlString.Create(message1);
            Message_Line2 = MvcHtmlString.Create(message2);
            RedirectUrl = redirectUrl;
            if (log)
                FormsLoggingService.Current.LogError($"{Message_Line1}  {Message_Line2}", new StackTrace().GetFrame(1).GetMethod().Name);
        }

        /// <summary>
        /// View error page with an option to retain form values
        /// </summary>
        public Error(string message1, NameValueCollection userRetainedCollection)
        {
            CheckRemoveHeader();
            Message_Line1 = MvcHtmlString.Create(message1);
            Message_Line2 = MvcHtmlString.Create("");  //To maintain the alignment
            UserRetainCollection = userRetainedCollection;
            // A null collection leaves both UserRetainCollection and UserRetainForm null, so the
            // view gets no hidden fields.
            UserRetainForm = userRetainedCollection != null ? GenerateRetainData(userRetainedCollection) : null;
            ShowLfdsLogoutBtn = false;
            AutoAssignRedirect(message1);
        }

        /// <summary>
        /// Determines whether the page header should be hidden
        /// </summary>
        private void CheckRemoveHeader()
        {
            // A value on the current request decides the result; for example, "?RemoveHead=True"
            // gives true.
            if (HttpContext.Current.Request["RemoveHead"] != null)
            {
                // TryParse sets false for text it cannot read, such as "yes", so that case falls
                // through to the referrer check below.
                bool.TryParse(HttpContext.Current.Request["RemoveHead"].ToString(), out var value);
                RemoveHead = value;
            }

            // The referrer's query is checked only when the current request did not already turn
            // the header off.
            if (!RemoveHead)
            {
                if (HttpContext.Current.Request.UrlReferrer != null)
                {
                    if (HttpContext.Current.Request.UrlReferrer.Query != null)
                    {
                        // ParseQueryString ignores the leading '?' of Query, so keys are read as
                        // they appear in the referring URL.
                        NameValueCollection previousUrlQuery = HttpUtility.ParseQueryString(HttpContext.Current.Request.UrlReferrer.Query);
                        if (previousUrlQuery["RemoveHead"] != null)
                        {
                            bool.TryParse(previousUrlQuery["RemoveHead"].ToString(), out var value);
                            RemoveHead = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Navigates the error page back to the Inbox
        /// </summary>
        private void AutoAssignRedirect(string error)
        {
            var url = new UrlHelper(HttpContext.Current.Request.RequestContext);

            RedirectUrl = url.Action("Inbox", "Home");
        }

        /// <summary>
        /// Generates content for Retain Data
        /// </summary>
        private MvcHtmlString GenerateRetainData(NameValueCollection formCollection)
        {
            StringBuilder retainData = new StringBuilder();
            foreach (string key in formCollection.AllKeys)
            {
                // Keys beginning with "payment" are left out, so those values are never written
                // back into the page.
                if (!key.StartsWith("payment"))
                {
                    string encodedKey = HttpUtility.HtmlAttributeEncode(key);
                    // Key and value are both encoded; for example, key "name" with value "a<b"
                    // becomes a hidden textarea with id and name "name" holding "a&lt;b". A key
                    // posted more than once yields its values joined by commas.
                    retainData.Append("<textarea style=\"display: none\" id=\"" + encodedKey + "\" name=\"" + encodedKey + "\">" + HttpUtility.HtmlEncode(formCollection[key]) + "</textarea>");
                    retainData.AppendLine();
                }
            }
            return MvcHtmlString.Create(retainData.ToString());
        }
    }
}
