namespace E_Forms.WebApi.InternalObjects.ErrorHandling
{
    using System.Web.Http;
    using System.Web.Http.Filters;

    /// <summary>
    /// Turns an exception thrown by a Web API action into the error response of <see cref="IExceptionResponseHandler"/>.
    /// </summary>
    public class WebApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private readonly IExceptionResponseHandler _ResponseHandler;

        public WebApiExceptionFilterAttribute() : this(new ExceptionResponseHandler())
        {
        }

        public WebApiExceptionFilterAttribute(IExceptionResponseHandler responseHandler)
        {
            _ResponseHandler = responseHandler;
        }

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            // an HttpResponseException carries its own response
            if (actionExecutedContext.Exception is HttpResponseException)
            {
                return;
            }
            actionExecutedContext.Response = _ResponseHandler.CreateResponse(actionExecutedContext.Request, actionExecutedContext.Exception);
        }
    }
}
