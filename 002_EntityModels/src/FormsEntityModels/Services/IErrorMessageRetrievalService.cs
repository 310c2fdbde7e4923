/*
 * Maps a FormsErrorCode to both a message text and an HTTP status code.
 */
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels.Services
{
    public interface IErrorMessageRetrievalService
    {
        string GetErrorMessage(FormsErrorCode errorCode);

        int GetHttpStatusCode(FormsErrorCode errorCode);
    }
}
