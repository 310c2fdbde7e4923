using System;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What the server keeps of a form it handed out, under the form's unique id (uqid) in the session, until the form
    /// comes back: which form, process, step and instance it belongs to, how it was shown, and the submission state.
    /// </summary>
    [Serializable]
    public partial class FormDataSet
    {
        public int? formid { get; set; }
        public int? processId { get; set; }
        /// <summary>The step (user task) the form was opened for.</summary>
        public int? xstep { get; set; }
        public string stepName { get; set; }
        public int? routingInstanceId { get; set; }
        public int? workerInstanceId { get; set; }
        /// <summary>The task resume the submission continues.</summary>
        public string routingResumeId { get; set; }
        public int? submitid { get; set; }
        public int? prev_submission_id { get; set; }

        /// <summary>How the form was shown (a FormSetting.Mode value).</summary>
        public int FormMode { get; set; }
        public bool? IsLocked { get; set; }
        /// <summary>The user's time zone id.</summary>
        public string Timezone { get; set; }
        /// <summary>The process data (XML) the user saw when the form was shown.</summary>
        public string XDocumentSeenByUser { get; set; }

        public bool? enablePayment { get; set; }
        public bool? paymentInUserTask { get; set; }
        /// <summary>The id of the payment gateway the form pays through.</summary>
        public string selectedPaymentGateway { get; set; }
        public bool? isReCaptchaNeeded { get; set; }

        /// <summary>Set once the form was submitted, so a second post of it is not submitted again.</summary>
        public bool alreadySubmitted { get; set; }
        /// <summary>The key that lets the submitter open the submission afterwards (shown on the thank-you page).</summary>
        public string showSubAuthKey { get; set; }
        /// <summary>Where the browser goes after the submission.</summary>
        public string RedirectUrl { get; set; }
    }
}
