/*
 * Entity for the payment_gateway table: one tenant's named configuration of a payment gateway. It
 * holds the gateway type as the PaymentGateway enum, a sandbox switch, currency, merchant id, key
 * strings and a set of optional field flags.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("payment_gateway")]
    public partial class payment_gateway : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// IsValid has no NotMapped attribute, so Entity Framework maps it as a column like the
        /// rest.
        /// </summary>
        public bool IsValid { get; set; }
        public string api_login_key { get; set; }
        public string currency { get; set; }
        public PaymentGateway gateway_type { get; set; }
        public bool is_sandbox { get; set; }
        public string merchant_id { get; set; }
        /// <summary>
        /// The opt_ flags are nullable booleans, so each has an unset state besides true and false,
        /// and code reading them has to handle null.
        /// </summary>
        public bool? opt_b_address { get; set; }
        public bool? opt_b_city { get; set; }
        public bool? opt_b_company { get; set; }
        public bool? opt_b_country { get; set; }
        public bool? opt_b_customer_id { get; set; }
        public bool? opt_b_email { get; set; }
        public bool? opt_b_fax { get; set; }
        public bool? opt_b_phone { get; set; }
        public bool? opt_b_state { get; set; }
        public bool? opt_card_code { get; set; }
        public bool? opt_full_name { get; set; }
        public bool? opt_zip_code { get; set; }
        public string private_key { get; set; }
        public string public_key { get; set; }
        public string transaction_key { get; set; }
        public string name { get; set; }
        public int tenant_id { get; set; }
    }
}
