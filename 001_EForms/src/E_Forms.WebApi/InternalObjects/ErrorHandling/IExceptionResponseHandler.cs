/*
 * Declares how an exception raised for a request becomes an HTTP response message.
 */
namespace E_Forms.WebApi.InternalObjects.ErrorHandling
{
    using System;
    using System.Net.Http;

    public interface IExceptionResponseHandler
    {
        HttpResponseMessage CreateResponse(HttpRequestMessage request, Exception exception, bool suppressHttpStatusCode = false);
    }
}
