using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The payment a submission made at a step that collects one (the gateway's answer), passed with the routing request
    /// so that the routing engine records it with the worker instance's submission (cf_submissions.cf_payment_history).
    /// </summary>
    [DataContract]
    public class PaymentParams
    {
        /// <summary>The gateway's identifier of the transaction.</summary>
        [DataMember]
        public string TransactionId { get; set; }

        [DataMember]
        public decimal? Amount { get; set; }

        [DataMember]
        public string Currency { get; set; }

        /// <summary>The transaction's status as the gateway reported it.</summary>
        [DataMember]
        public string Status { get; set; }

        /// <summary>The gateway the payment went through.</summary>
        [DataMember]
        public string Gateway { get; set; }
    }
}
