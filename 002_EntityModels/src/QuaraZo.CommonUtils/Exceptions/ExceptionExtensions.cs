using System;
using System.Net;

namespace QuaraZo.CommonUtils.Exceptions
{
    /// <summary>
    /// Adds details to any exception for the log and the answer to the request.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Adds details to the exception's <see cref="Exception.Data"/>, given as name, value, name,
        /// value...; a last name without value is kept as a note of its own.
        /// </summary>
        /// <returns>The same exception, to be thrown or logged.</returns>
        public static T AddDataToError<T>(this T exception, params object[] nameValues) where T : Exception
        {
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                if (i + 1 < nameValues.Length)
                {
                    exception.Data[Convert.ToString(nameValues[i])] = nameValues[i + 1];
                }
                else
                {
                    exception.Data["Note" + (exception.Data.Count + 1)] = nameValues[i];
                }
            }
            return exception;
        }

        /// <summary>
        /// Sets the HTTP status code that the request is answered with when this exception ends it.
        /// </summary>
        public static T SetHttpStatusCode<T>(this T exception, HttpStatusCode statusCode) where T : Exception
        {
            exception.Data[LogKey.HttpStatusCode] = statusCode;
            return exception;
        }

        /// <summary>Records the process instance the error happened in (logged with it; a forms exception reads it back).</summary>
        public static T SetInstanceId<T>(this T exception, int instanceId) where T : Exception
        {
            exception.Data[LogKey.InstanceId] = instanceId;
            return exception;
        }

        /// <summary>Records the business process the error happened in (logged with it; a forms exception reads it back).</summary>
        public static T SetBpId<T>(this T exception, int bpId) where T : Exception
        {
            exception.Data[LogKey.BpId] = bpId;
            return exception;
        }

        /// <summary>
        /// The HTTP status code set with <see cref="SetHttpStatusCode{T}"/>, or null.
        /// </summary>
        public static HttpStatusCode? GetHttpStatusCode(this Exception exception)
        {
            return exception.Data[LogKey.HttpStatusCode] as HttpStatusCode?;
        }
    }
}
