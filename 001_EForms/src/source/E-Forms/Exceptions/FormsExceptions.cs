/*
 * Defines the application's exception types. Each passes false as the second base-constructor
 * argument, and the unauthorized types take fixed resource messages. Static factories build the
 * authorization exceptions for callers to throw.
 */
using System;
using System.Web;
using QuaraZo.CommonUtils.Exceptions;
using FormsResource.Properties;

namespace E_Forms
{
    public class FormsException : FormsAppException
    {
        public FormsException(string message) : base(message, false)
        {
        }

        /// <summary>
        /// Reuses the wrapped exception's message as this exception's message.
        /// </summary>
        public FormsException(Exception e) : base(e.Message, e, false)
        { 
        }

        public FormsException(string message, Exception e) : base(message, e, false)
        {
        }

        /// <summary>
        /// The return type is the base Exception, so callers get a ready object to throw without
        /// naming the concrete type.
        /// </summary>
        public static Exception NewNoAuthorization()
        {
            return new UnauthorizedException();
        }

        public static Exception UnauthorizedActionException()
        {
            return new UnauthorizedActionException();
        }
    }

    /// <summary>
    /// Raised for failures while reading server settings.
    /// </summary>
    public class FormsSettingsException : FormsException
    {
        public FormsSettingsException(string message) : base(message) { }
        public FormsSettingsException(Exception e) : base(e.Message, e) { }
        public FormsSettingsException(string message, Exception e) : base(message, e) { }
    }

    public class UnauthorizedException : FormsException
    {
        public UnauthorizedException() : base(Resources.STR_NO_AUTHORIZATION)
        { }
    }

    public class UnauthorizedActionException : FormsException
    {
        public UnauthorizedActionException() : base(Resources.STR_NO_AUTHORIZATION_ACTION)
        { }
    }
}
