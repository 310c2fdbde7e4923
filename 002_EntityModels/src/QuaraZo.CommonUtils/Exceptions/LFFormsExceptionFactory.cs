using System;
using System.Globalization;
using FormsResource;
using FormsResource.Properties;

namespace QuaraZo.CommonUtils.Exceptions
{
    /// <summary>
    /// Makes the forms exceptions: the message of an error code is its resource (see
    /// <see cref="ErrorCodeListEx"/>), formatted with the arguments the caller gives. The "ToLog" kinds are
    /// marked to be written to the log when they are handled.
    /// </summary>
    public class LFFormsExceptionFactory
    {
        private static readonly LFFormsExceptionFactory _Current = new LFFormsExceptionFactory();

        /// <summary>
        /// The factory.
        /// </summary>
        public static LFFormsExceptionFactory Current
        {
            get { return _Current; }
        }

        /// <summary>
        /// The message of an error code, in the current culture, as its resource holds it.
        /// </summary>
        public string GetErrorMessageFromCode(FormsErrorCode errorCode)
        {
            return ResourcesEx.GetString(ErrorCodeListEx.GetErrorMessage(errorCode.ToString()));
        }

        /// <summary>
        /// An exception for the error code; its message is the code's message formatted with <paramref name="args"/>.
        /// </summary>
        public LFFormsException NewException(FormsErrorCode errorCode, params object[] args)
        {
            return Create(errorCode, FormatMessage(errorCode, args), null, false);
        }

        /// <summary>
        /// An exception for the error code in the business process <paramref name="bpId"/>.
        /// </summary>
        public LFFormsException NewException(int bpId, FormsErrorCode errorCode, params object[] args)
        {
            return NewException(errorCode, args).SetBpId(bpId);
        }

        /// <summary>
        /// An exception for the error code, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(FormsErrorCode errorCode, params object[] args)
        {
            return Create(errorCode, FormatMessage(errorCode, args), null, true);
        }

        /// <summary>
        /// Wraps an exception to be logged: a forms exception stays itself, any other becomes an internal error.
        /// </summary>
        public LFFormsException NewExceptionToLog(Exception inner)
        {
            LFFormsException lfException = inner as LFFormsException;
            if (lfException != null)
            {
                lfException.Data[LogKey.ToLog] = true;
                return lfException;
            }
            return NewExceptionToLog(inner, FormsErrorCode.InternalError);
        }

        /// <summary>
        /// An exception for the error code caused by <paramref name="inner"/>, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(Exception inner, FormsErrorCode errorCode, params object[] args)
        {
            return Create(errorCode, FormatMessage(errorCode, args), inner, true);
        }

        /// <summary>
        /// An exception for the error code in the business process <paramref name="bpId"/>, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(int bpId, FormsErrorCode errorCode, params object[] args)
        {
            return NewExceptionToLog(errorCode, args).SetBpId(bpId);
        }

        /// <summary>
        /// An exception for the error code in a process instance of the business process <paramref name="bpId"/>, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(int instanceId, int bpId, FormsErrorCode errorCode, params object[] args)
        {
            return NewExceptionToLog(bpId, errorCode, args).SetInstanceId(instanceId);
        }

        /// <summary>
        /// An exception for the error code caused by <paramref name="inner"/> in the business process
        /// <paramref name="bpId"/>, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(int bpId, Exception inner, FormsErrorCode errorCode)
        {
            return NewExceptionToLog(inner, errorCode).SetBpId(bpId);
        }

        /// <summary>
        /// An exception for the error code caused by <paramref name="inner"/> in the business process
        /// <paramref name="bpId"/>, to be logged; with <paramref name="useInnerMessage"/> it says the inner exception's message
        /// (what went wrong, for the user) rather than the error code's.
        /// </summary>
        public LFFormsException NewExceptionToLog(int bpId, Exception inner, FormsErrorCode errorCode, bool useInnerMessage)
        {
            return useInnerMessage ? NewExceptionWithInnerToLog(bpId, inner.Message, inner, errorCode) : NewExceptionToLog(bpId, inner, errorCode);
        }

        /// <summary>
        /// An exception for the error code caused by <paramref name="inner"/> in a process instance, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(int instanceId, int bpId, Exception inner, FormsErrorCode errorCode)
        {
            return NewExceptionToLog(bpId, inner, errorCode).SetInstanceId(instanceId);
        }

        /// <summary>
        /// An exception with the message <paramref name="message"/> for the error code caused by
        /// <paramref name="inner"/> in a process instance, to be logged.
        /// </summary>
        public LFFormsException NewExceptionToLog(int instanceId, int bpId, string message, Exception inner, FormsErrorCode errorCode)
        {
            return NewExceptionWithInnerToLog(bpId, message, inner, errorCode).SetInstanceId(instanceId);
        }

        /// <summary>
        /// An exception with the message <paramref name="message"/> for the error code caused by
        /// <paramref name="inner"/> in the business process <paramref name="bpId"/>, to be logged.
        /// </summary>
        public LFFormsException NewExceptionWithInnerToLog(int bpId, string message, Exception inner, FormsErrorCode errorCode)
        {
            return Create(errorCode, message, inner, true).SetBpId(bpId);
        }

        /// <summary>
        /// The user has no authority for what was asked.
        /// </summary>
        public LFFormsException NoAuthorityError()
        {
            return NewException(FormsErrorCode.ERR_AUTH);
        }

        /// <summary>
        /// Something happened that the code does not expect; <paramref name="detail"/> says what.
        /// </summary>
        public LFFormsException UnexpectedError(string detail)
        {
            return Create(FormsErrorCode.ERR_UNEXPECTED_FAILURE, GetErrorMessageFromCode(FormsErrorCode.ERR_UNEXPECTED_FAILURE) + " " + detail, null, true);
        }

        /// <summary>
        /// A required argument, named <paramref name="argumentName"/>, is missing.
        /// </summary>
        public LFFormsException NullArgument(string argumentName)
        {
            return Create(FormsErrorCode.InvalidArgument, GetErrorMessageFromCode(FormsErrorCode.InvalidArgument) + " " + argumentName,
                new ArgumentNullException(argumentName), false);
        }

        /// <summary>
        /// An argument has a value that is not allowed.
        /// </summary>
        public LFFormsException BadArgument(object argument)
        {
            return Create(FormsErrorCode.InvalidArgument, GetErrorMessageFromCode(FormsErrorCode.InvalidArgument) + " " + argument,
                new ArgumentException(Convert.ToString(argument, CultureInfo.InvariantCulture)), false);
        }

        /// <summary>
        /// An email address is mistyped.
        /// </summary>
        public LFFormsException NewEmailTypoException(string email)
        {
            return NewException(FormsErrorCode.EmailInvalid, email).AddDataToError("Email", email);
        }

        private string FormatMessage(FormsErrorCode errorCode, object[] args)
        {
            string message = GetErrorMessageFromCode(errorCode);
            return args == null || args.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, args);
        }

        private static LFFormsException Create(FormsErrorCode errorCode, string message, Exception inner, bool toLog)
        {
            return new LFFormsException(errorCode, message, inner, toLog);
        }
    }
}
