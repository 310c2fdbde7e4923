/*
 * A Web API authorization filter that lets HTTPS requests through untouched. Any other scheme gets
 * a response assigned to actionContext.Response, which ends the request before the action runs.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System;

namespace E_Forms.WebApi.InternalObjects
{
	public class WebApiHttpsAttribute : AuthorizationFilterAttribute
	{
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var request = actionContext.Request;

            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {

                HttpResponseMessage response;
                var httpsUri = new UriBuilder(request.RequestUri);
                httpsUri.Scheme = Uri.UriSchemeHttps;
                httpsUri.Port = 443;
                var content = string.Format("<p>The resource can be found at <a href=\"{0}\">{0}</a>.</p>", httpsUri.Uri.AbsoluteUri);

                // GET and HEAD get a 302 redirect to the HTTPS URL, and only GET also gets the
                // HTML link body. All other methods receive a 400 response containing that link.
                if (request.Method.Equals(HttpMethod.Get) || request.Method.Equals(HttpMethod.Head))
                {
                    response = request.CreateResponse(HttpStatusCode.Found);
                    response.Headers.Location = httpsUri.Uri;
                    if (request.Method.Equals(HttpMethod.Get))
                    {
                        response.Content = new StringContent(content, Encoding.UTF8, "text/html");
                    }
                }
                else
                {
                    response = request.CreateResponse(HttpStatusCode.BadRequest);
                    response.Content = new StringContent(content, Encoding.UTF8, "text/html");
                }

                actionContext.Response = response;
            }
        }
	}
}
