/*
 * Turns the JSON list of payments stored with a submission into data contracts, filling only the
 * fields the query parameters select. IsPopulationNone tells a caller to skip the service when no
 * parameters were given or the listing mode is NONE, and ConvertToDataContract checks it again
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The payment history of a submission: the payments its JSON column holds, with the fields the parameters select.
    /// </summary>
    public class PaymentHistoryServices : ApiQueryServices
    {
        private IPaymentHistoryQueryParameters _PaymentHistoryQueryParameters;

        /// <summary>
        /// Uses the base constructor without a context, so _WebApiContext stays unset; the context
        /// comes as an argument to ConvertToDataContract instead.
        /// </summary>
        public PaymentHistoryServices(IPaymentHistoryQueryParameters param)
        {
            _PaymentHistoryQueryParameters = param;
        }

        public override bool IsPopulationNone
        {
            get
            {
                // Missing parameters count as asking for none.
                return _PaymentHistoryQueryParameters == null || _PaymentHistoryQueryParameters.PaymentHistoryPopulationMode == PaymentHistoryListingMode.NONE;
            }
        }

        /// <summary>
        /// The payments of <paramref name="paymentHistoryJson"/> (cf_submissions.cf_payment_history), oldest first; null when
        /// the parameters ask for none or the submission took no payment.
        /// </summary>
        public PaymentHistoryDCList ConvertToDataContract(string paymentHistoryJson, IWebApiContext webApiContext)
        {
            if (IsPopulationNone || string.IsNullOrWhiteSpace(paymentHistoryJson))
            {
                return null;
            }

            // A JSON null deserializes to null and is replaced by an empty list, so the result is
            // then an empty list rather than null.
            var payments = JsonConvert.DeserializeObject<List<PaymentHistoryDC>>(paymentHistoryJson) ?? new List<PaymentHistoryDC>();
            // The parameters must also implement IFieldsSelector, or this cast throws.
            var selector = (IFieldsSelector)_PaymentHistoryQueryParameters;
            // Serves only as the target of the selector's lambdas that name each field.
            var dc = new PaymentHistoryDC();
            var list = new PaymentHistoryDCList();
            // Payments without a date sort first, as DateTime.MinValue.
            foreach (var payment in payments.OrderBy(p => p.Date ?? DateTime.MinValue))
            {
                // An unselected text field holds "__NA", while an unselected Amount or Date stays
                // null; a selected date is turned from UTC into the user's time zone.
                list.Add(new PaymentHistoryDC
                {
                    TransactionId = selector.IsSelected(() => dc.TransactionId) ? payment.TransactionId : "__NA",
                    Amount = selector.IsSelected(() => dc.Amount) ? payment.Amount : null,
                    Currency = selector.IsSelected(() => dc.Currency) ? payment.Currency : "__NA",
                    Status = selector.IsSelected(() => dc.Status) ? payment.Status : "__NA",
                    Gateway = selector.IsSelected(() => dc.Gateway) ? payment.Gateway : "__NA",
                    Date = selector.IsSelected(() => dc.Date) && payment.Date.HasValue
                        ? webApiContext.CurrentLogonUserStub.LocalizeDateForDC(payment.Date.Value) : (DateTime?)null
                });
            }
            return list;
        }
    }
}
