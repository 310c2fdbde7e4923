using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "paymentHistory", ItemName = "payment", Namespace = "")]
    public class PaymentHistoryDCList : BaseModelList<PaymentHistoryDC>
    {
    }

    /// <summary>
    /// One payment of a submission, as the submission keeps it in its payment history (cf_submissions.cf_payment_history,
    /// a JSON array of these members by their data member names).
    /// </summary>
    [DataContract(Name = "payment", Namespace = "")]
    public class PaymentHistoryDC
    {
        /// <summary>The gateway's identifier of the transaction.</summary>
        [DataMember(Name = "transactionId")]
        [DefaultValue("__NA")]
        public string TransactionId { get; set; }

        [DataMember(Name = "amount")]
        public decimal? Amount { get; set; }

        [DataMember(Name = "currency")]
        [DefaultValue("__NA")]
        public string Currency { get; set; }

        /// <summary>The transaction's status as the gateway reported it.</summary>
        [DataMember(Name = "status")]
        [DefaultValue("__NA")]
        public string Status { get; set; }

        /// <summary>The gateway the payment went through.</summary>
        [DataMember(Name = "gateway")]
        [DefaultValue("__NA")]
        public string Gateway { get; set; }

        /// <summary>When the payment was made (UTC in the history; the signed-in user's time in the data contract).</summary>
        [DataMember(Name = "date")]
        public DateTime? Date { get; set; }
    }
}
