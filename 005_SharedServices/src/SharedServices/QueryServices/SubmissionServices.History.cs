using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class SubmissionServices
    {
        /// <summary>
        /// The submission of a step execution (worker instance history entry): its submission when it has one, else the
        /// step's start event as the listing shows it.
        /// </summary>
        public SubmissionDC Get(IWebApiContext webApiContext, cf_bp_worker_instance_history wih)
        {
            // Checked before the entry is looked at, so a call with no signed-in user throws
            // whether or not the entry has a submission.
            if (webApiContext.CurrentLogonUserStub == null)
            {
                throw new System.ArgumentNullException("currentLogonUser");
            }
            // An entry with no submission is shown as its step's start event.
            return wih.submission != null ? ConvertToDataContract(webApiContext, wih.submission) : StartEventConvertToDataContract(webApiContext, wih);
        }
    }
}
