using System;
using System.Runtime.Serialization;

namespace QuaraZo.CommonUtils.Exceptions
{
    /// <summary>
    /// Application exception carrying a forms error code.
    /// </summary>
    [Serializable]
    public class FormsAppException : Exception, ISerializable
    {
        private FormsErrorCode _ErrorCode { get; set; }

        private bool _AlreadyLogged { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public FormsAppException() : this(FormsErrorCode.InternalError) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="alreadyLogged">Already logged.</param>
        public FormsAppException(string message, bool alreadyLogged = false) : this(FormsErrorCode.InternalError, message, false)
        {
            // The chained constructor is passed false, so the caller's flag is applied here
            // instead.
            _AlreadyLogged = alreadyLogged;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="alreadyLogged">Already logged.</param>
        public FormsAppException(FormsErrorCode errorCode, bool alreadyLogged = false) : base(FormsResource.ResourcesEx.GetString(FormsResource.Properties.ErrorCodeListEx.GetErrorMessage(errorCode.ToString())))
        {
            // The base message comes from a resource lookup keyed by the error code's name. The
            // constructors that take a message skip this lookup.
            _ErrorCode = errorCode;
            _AlreadyLogged = alreadyLogged;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="message">Message.</param>
        /// <param name="alreadyLogged">Already logged.</param>
        public FormsAppException(FormsErrorCode errorCode, string message, bool alreadyLogged = false) : base(message)
        {
            _ErrorCode = errorCode;
            _AlreadyLogged = alreadyLogged;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="inner">Inner exception.</param>
        /// <param name="alreadyLogged">Already logged.</param>
        public FormsAppException(string message, Exception inner, bool alreadyLogged = false) : base(message, inner)
        {
            // Wrapping an inner exception always records InternalError.
            _ErrorCode = FormsErrorCode.InternalError;
            _AlreadyLogged = alreadyLogged;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected FormsAppException(SerializationInfo info, StreamingContext context, bool alreadyLogged = false) : base(info, context)
        {
            // The error code and logged flag are not read back from info, so a deserialized
            // instance reports InternalError.
            _ErrorCode = FormsErrorCode.InternalError;
            _AlreadyLogged = alreadyLogged;
        }

        /// <summary>
        /// The forms error code.
        /// </summary>
        public string GetErrorCode()
        {
            // Returns the enum member name, such as "InternalError", not a number.
            return _ErrorCode.ToString();
        }

        /// <summary>
        /// Whether the exception was already logged.
        /// </summary>
        public bool IsAlreadyLogged()
        {
            // Reflects only the flag given at construction, since nothing changes it afterwards.
            return _AlreadyLogged;
        }
    }
}
