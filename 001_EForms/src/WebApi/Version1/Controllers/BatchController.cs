/*
 * Runs a list of sub-requests one at a time through BatchApiHandler.Server in the same process.
 * Each sub-request gets the outer request's headers. The method then collects each response's
 * status name and body into a list that keeps the order of the requests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;
using E_Forms.WebApi.Version1.DataContracts;
using System.Threading;
using E_Forms.WebApi.InternalObjects;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class BatchController : ApiController
    {
        /// <summary>
        /// Batch requests serializer.
        /// </summary>
        /// <param name="batchRequests">Requests.</param>
        /// <param name="cancellationToken">Cancellation token for cancel all.</param>
        /// <remarks>
        /// This is a public method.
        /// </remarks>
        /// <returns>
        /// Responses
        /// </returns>
        [ActionName("DefaultWebApiAction")]

        public async Task<List<BatchApiResponse>> PostAsync([FromBody]List<BatchApiRequest> batchRequests, CancellationToken cancellationToken)
        {
            // A missing or unparseable request body arrives as null and is rejected here.
            if (batchRequests == null)
            {
                throw new ArgumentNullException("batchRequests");
            }

            var batchResponses = new List<BatchApiResponse>();

            // Requests are awaited one after another, so each finishes before the next starts, and
            // the responses line up with the requests by index.
            foreach (var batchRequest in batchRequests)
            {
                HttpResponseMessage requestResultMessage = null;

                // RelativeUrl is joined to a fixed base by plain concatenation, so it must begin
                // with its own path separator.
                var webApiRequest = new HttpRequestMessage(new HttpMethod(batchRequest.HttpMethod), "http://webapi.example/E-forms" + batchRequest.RelativeUrl);
                // Copying every outer header, authorization included, makes each sub-request run
                // with the same caller credentials.
                foreach (var headers in this.Request.Headers)
                {
                    webApiRequest.Headers.Add(headers.Key, headers.Value);
                }

                // The shared token lets one cancellation stop the batch at the current
                // sub-request.
                requestResultMessage = await BatchApiHandler.Server.SendAsync(webApiRequest, cancellationToken);
                var batchResponse = new BatchApiResponse();
                // ToString on the status enum gives its name, such as "OK" or "NotFound", not the
                // number 200 or 404.
                batchResponse.HttpStatusCode = requestResultMessage.StatusCode.ToString();
                if (requestResultMessage.Content != null)
                {
                    // The body is read as a dynamic object; when there is no content, Body stays
                    // at its default.
                    batchResponse.Body = await requestResultMessage.Content.ReadAsAsync<dynamic>();
                }
                batchResponses.Add(batchResponse);
            }


            return batchResponses;

        }

    }



}
