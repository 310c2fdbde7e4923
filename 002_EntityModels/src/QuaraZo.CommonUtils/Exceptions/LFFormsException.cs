using System;
using System.Runtime.Serialization;

namespace QuaraZo.CommonUtils.Exceptions
{
    /// <summary>
    /// The forms application's exception: an error code with its message, and the business process and
    /// instance it happened in. Made by <see cref="LFFormsExceptionFactory"/>; its details are kept in
    /// <see cref="Exception.Data"/> under the <see cref="LogKey"/> keys.
    /// </summary>
    [Serializable]
    public class LFFormsException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="message">Message.</param>
        /// <param name="inner">Inner exception.</param>
        /// <param name="toLog">Whether the error is to be logged.</param>
        public LFFormsException(FormsErrorCode errorCode, string message, Exception inner = null, bool toLog = false) : base(message, inner)
        {
            Data[LogKey.ErrorCode] = errorCode;
            Data[LogKey.ToLog] = toLog;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected LFFormsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The forms error code.
        /// </summary>
        public FormsErrorCode GetErrorCode()
        {
            return Data[LogKey.ErrorCode] is FormsErrorCode code ? code : FormsErrorCode.InternalError;
        }

        /// <summary>
        /// Whether the error is to be written to the log.
        /// </summary>
        public bool IsToLog()
        {
            return Data[LogKey.ToLog] is bool toLog && toLog;
        }

        /// <summary>
        /// The business process the error happened in (0: none known).
        /// </summary>
        public int GetBpId()
        {
            return Data[LogKey.BpId] is int id ? id : 0;
        }

        /// <summary>
        /// Sets the business process the error happened in.
        /// </summary>
        public LFFormsException SetBpId(int bpId)
        {
            Data[LogKey.BpId] = bpId;
            return this;
        }

        /// <summary>
        /// The process instance the error happened in (0: none known).
        /// </summary>
        public int GetInstanceId()
        {
            return Data[LogKey.InstanceId] is int id ? id : 0;
        }

        /// <summary>
        /// Sets the process instance the error happened in.
        /// </summary>
        public LFFormsException SetInstanceId(int instanceId)
        {
            Data[LogKey.InstanceId] = instanceId;
            return this;
        }
    }
}
