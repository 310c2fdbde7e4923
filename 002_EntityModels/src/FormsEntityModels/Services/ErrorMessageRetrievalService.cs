using System.Net;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels.Services
{
    /// <summary>The user-facing message of an error code (the string resources' message list), and its HTTP status.</summary>
    public class ErrorMessageRetrievalService : IErrorMessageRetrievalService
    {
        public string GetErrorMessage(FormsErrorCode errorCode)
        {
            return LFFormsExceptionFactory.Current.GetErrorMessageFromCode(errorCode);
        }

        /// <summary>The status the exception factory's exception for the code carries, else 500.</summary>
        public int GetHttpStatusCode(FormsErrorCode errorCode)
        {
            return (int)(LFFormsExceptionFactory.Current.NewException(errorCode).GetHttpStatusCode() ?? HttpStatusCode.InternalServerError);
        }
    }
}
