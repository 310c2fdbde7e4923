/*
 * Maps a failed call's exception to an error response: forms exceptions (LFFormsException,
 * FormsAppException) add their FormsErrorCode as ErrorCode and give 403 for access codes, 400 for
 * the rest; other types map by type, the first matching branch winning, and anything unmatched
 * stays 500.
 */
namespace E_Forms.WebApi.InternalObjects.ErrorHandling
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using QuaraZo.CommonUtils.Exceptions;

    /// <summary>
    /// The error response of a Web API request that failed: the message and the forms error code of the exception,
    /// with the HTTP status that fits it (or 200 when the caller asks that the status code be suppressed).
    /// </summary>
    public class ExceptionResponseHandler : IExceptionResponseHandler
    {
        /// <summary>
        /// Only these codes make a forms exception 403; every other forms code gives 400.
        /// </summary>
        private static readonly HashSet<FormsErrorCode> AccessErrors = new HashSet<FormsErrorCode>
        {
            FormsErrorCode.ACCESS_DENIED, FormsErrorCode.AccessDenied, FormsErrorCode.AccessViolation, FormsErrorCode.ErrorCode_AccessDenied,
            FormsErrorCode.Authorization_NotAuthorized, FormsErrorCode.ERROR_NOT_AUTHORIZED, FormsErrorCode.PermissionRequired
        };

        public HttpResponseMessage CreateResponse(HttpRequestMessage request, Exception exception, bool suppressHttpStatusCode = false)
        {
            HttpStatusCode status = HttpStatusCode.InternalServerError;
            string errorCode = null;
            var formsException = exception as LFFormsException;
            var appException = exception as FormsAppException;
            if (formsException != null || appException != null)
            {
                // A FormsAppException gives its code as text, which Enum.Parse reads
                // case-sensitively as a member name or a number.
                FormsErrorCode code = formsException != null ? formsException.GetErrorCode() : (FormsErrorCode)Enum.Parse(typeof(FormsErrorCode), appException.GetErrorCode());
                errorCode = code.ToString();
                status = AccessErrors.Contains(code) ? HttpStatusCode.Forbidden : HttpStatusCode.BadRequest;
            }
            else if (exception is UnauthorizedAccessException)
            {
                status = HttpStatusCode.Forbidden;
            }
            else if (exception is ArgumentException || exception is FormatException)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they also give 400.
                status = HttpStatusCode.BadRequest;
            }
            else if (exception is KeyNotFoundException)
            {
                status = HttpStatusCode.NotFound;
            }

            var error = new HttpError(exception.Message);
            if (errorCode != null)
            {
                error["ErrorCode"] = errorCode;
            }
            // When suppressed, the status is 200 but the body still holds the message and any
            // ErrorCode, so callers must check the body to see the failure.
            return request.CreateErrorResponse(suppressHttpStatusCode ? HttpStatusCode.OK : status, error);
        }
    }
}
