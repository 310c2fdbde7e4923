using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Receives posted notifications. It derives from ApiController directly, so it builds its own
    /// Web API context in Initialize.
    /// </summary>
    public class LfdsNotificationController : ApiController
    {

        protected IWebApiContext _WebApiContext;
        protected ILfdsHelper lfdsHelper;

        /// <summary>
        /// Override the Initialize method of the ApiController, this method sets up the Web API context
        /// and initializes the notification helper
        /// </summary>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            // the following steps are required before call any Api controller method
            // calling base.Initialize before any original code to initialized the HTTP component of this operation and the controllerContext 
            base.Initialize(controllerContext);
            _WebApiContext = new WebApiContext(FormsAppContext.Current);

            // The shared helper is re-initialized with each request's app context before any
            // action runs.
            lfdsHelper = LfdsHelper.Current;
            lfdsHelper.Initialize(_WebApiContext.AppContext);
        }

        /// <summary>
        /// To check if the incoming ip is allowed in configuration, then analyse the posted notification
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public void Post()
        {
            var ip = GetUsersIP(Request);
            // The IP check runs before the body is read, so a rejected caller gets 403 without its
            // payload being parsed or logged.
            if (!lfdsHelper.CheckActionAllowed(ip))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            var raw = Request.Content.ReadAsStringAsync().Result;
            ActivityEvent eve;
            // Any deserialization failure is logged with the raw body and answered with 400. A
            // body of the JSON literal null does not throw; it yields a null event.
            try
            {
                eve = JsonConvert.DeserializeObject<ActivityEvent>(raw);
            }
            catch
            {
                FormsLoggingService.Current.LogInfo("Notification is invalid, the notfication is " + raw, "CheckNotificationString");
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            lfdsHelper.AnalyseNotification(eve);
        }

        /// <summary>
        /// to get the caller IP address
        /// </summary>
        private string GetUsersIP(HttpRequestMessage request)
        {
            // A null argument falls back to this controller's own Request.
            request = request ?? Request;

            // Checked in this order: the IIS-hosted HttpContext, then the WCF endpoint property,
            // then HttpContext.Current. It returns null when none is present, and that null is
            // passed to the IP check.
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            else if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return ((RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name]).Address;
            }
            else if (HttpContext.Current != null)
            {
                return HttpContext.Current.Request.UserHostAddress;
            }
            return null;
        }
    }
}
