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

        /// <summary>How the form was shown (a FormSetting.Mode value; see also <see cref="CommonUtils.FormMode"/>); null when not set.</summary>
        public int? FormMode { get; set; }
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

        /// <summary>The name of the business process, the submitter's snapshot and the date of the submission (a submitted form's e-mail).</summary>
        public string process_name { get; set; }
        public int? submitterSnapshotId { get; set; }
        public DateTime? submissionDate { get; set; }

        /// <summary>The read-only values and the page's values as the form was submitted (printed with the submission), when kept.</summary>
        public ExtractedReadonlyValueResult ExtractedReadonlyValueResult { get; set; }
        public ExtractedPageValueResult ExtractedPageValueResult { get; set; }
    }

    /// <summary>The values of a form's read-only fields as they were shown, by field id.</summary>
    [Serializable]
    public class ExtractedReadonlyValueResult
    {
        public System.Collections.Generic.Dictionary<string, string> Values { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    /// <summary>The values of a form's page (labels and their values) as it was submitted, by field id.</summary>
    [Serializable]
    public class ExtractedPageValueResult
    {
        public System.Collections.Generic.Dictionary<string, string> Values { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    /// <summary>
    /// The modes a form's lookups tell apart in <see cref="FormDataSet.FormMode"/>: a form shown anew (None) and a
    /// form whose saved values are being changed (Update, 3), whose lookups may change filled-in values.
    /// </summary>
    public static class FormMode
    {
        public const int None = 0;
        public const int Update = 3;
    }
}
