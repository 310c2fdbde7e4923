/*
 * Adds a payment-history selection to the submission parameters. The four-argument constructor
 * runs the two-argument one, then replaces the default selection with one built from the given
 * mode and fields. Each payment-history selection parses its mode and keeps its fields only when
 * that mode is not NONE.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial interface ISubmissionQueryParameters
    {
        /// <summary>What of the submissions' payment history to list.</summary>
        IPaymentHistoryQueryParameters PaymentHistoryParameters { get; }
    }

    public partial class SubmissionQueryParameters
    {
        /// <summary>
        /// Built with no mode, so the parse fails and the mode stays NONE with no fields kept;
        /// callers of the two-argument constructor still get a non-null selection.
        /// </summary>
        private IPaymentHistoryQueryParameters _PaymentHistoryParameters = new PaymentHistoryQueryParameters(null, null);

        public IPaymentHistoryQueryParameters PaymentHistoryParameters
        {
            get { return _PaymentHistoryParameters; }
        }

        /// <param name="paymentHistoryMode">"all" or "none" (the default).</param>
        /// <param name="paymentHistory_fields">Fields of each payment.</param>
        public SubmissionQueryParameters(string submissionMode, string submission_fields, string paymentHistoryMode, string paymentHistory_fields)
            : this(submissionMode, submission_fields)
        {
            _PaymentHistoryParameters = new PaymentHistoryQueryParameters(paymentHistoryMode, paymentHistory_fields);
        }
    }

    public interface IPaymentHistoryQueryParameters : IApiQueryParameters
    {
        PaymentHistoryListingMode PaymentHistoryPopulationMode { get; }
    }

    public enum PaymentHistoryListingMode
    {
        ALL = -1,
        NONE = 0
    }

    public class PaymentHistoryQueryParameters : DCFieldsSelectorBase, IPaymentHistoryQueryParameters
    {
        private PaymentHistoryListingMode _PaymentHistoryMode;

        public PaymentHistoryListingMode PaymentHistoryPopulationMode
        {
            get { return _PaymentHistoryMode; }
        }

        public PaymentHistoryQueryParameters(string paymentHistoryMode, string paymentHistory_fields)
        {
            // Case is ignored, so "all" gives ALL; null, empty or an unknown word fails and leaves
            // the default 0, which is NONE.
            Enum.TryParse(paymentHistoryMode, ignoreCase: true, result: out _PaymentHistoryMode);
            // With NONE the fields string is dropped, so fields sent without a mode list nothing.
            if (_PaymentHistoryMode != PaymentHistoryListingMode.NONE)
            {
                _FieldArrayStr = paymentHistory_fields;
            }
        }
    }
}
