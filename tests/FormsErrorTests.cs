/*
 * Checks how a forms error code becomes an exception. The application exception reports the code's
 * name and the code's resource message. The factory's loggable exception keeps the enum code, the
 * same message, the business process id and the log flag.
 */
using FormsResource.Properties;
using QuaraZo.CommonUtils.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>The forms error codes and the messages the exceptions carry for them.</summary>
    public class FormsErrorTests
    {
        [Fact]
        public void AnExceptionCarriesItsCodeAndTheCodesMessage()
        {
            var appException = new FormsAppException(FormsErrorCode.SubmissionExpired);
            Assert.Equal("SubmissionExpired", appException.GetErrorCode());
            Assert.Equal(Resources.ERR_SUBMISSION_EXPIRED, appException.Message);

            LFFormsException lfException = LFFormsExceptionFactory.Current.NewExceptionToLog(12, FormsErrorCode.SubmissionExpired);
            Assert.Equal(FormsErrorCode.SubmissionExpired, lfException.GetErrorCode());
            // The cast shows that the Data entry under LogKey.ErrorCode holds the enum value
            // itself, not its name.
            Assert.Equal(FormsErrorCode.SubmissionExpired, (FormsErrorCode)lfException.Data[LogKey.ErrorCode]);
            Assert.Equal(appException.Message, lfException.Message);
            Assert.Equal(12, lfException.GetBpId());
            Assert.True(lfException.IsToLog());
        }

        [Fact]
        public void ACodeWithoutAMessageOfItsOwnGetsTheGeneralOneWithTheCode()
        {
            var appException = new FormsAppException(FormsErrorCode.NoStartEvent);
            // The code's name follows the general message in parentheses, after one space.
            Assert.Equal(Resources.STR_UNKNOWN_ERROR + " (NoStartEvent)", appException.Message);
        }
    }
}
