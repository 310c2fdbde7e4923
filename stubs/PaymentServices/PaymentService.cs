// Stand-in for the payment services the forms' payment step talks to (Braintree/PayPal and Authorize.Net). They cannot be
// reached from here; this plain stand-in lets the forms' own payment code run: it takes the merchant's credentials as
// given, hands out a client token that names them, and answers every charge as not paid.
using System;
using System.Text;

namespace PaymentServices
{
    /// <summary>A merchant account at a payment service (its sandbox or its live service).</summary>
    public class PaymentService
    {
        public PaymentService(string serviceName, bool sandbox, string merchantId, string publicKey, string privateKey)
        {
            ServiceName = serviceName;
            Sandbox = sandbox;
            MerchantId = merchantId;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string ServiceName { get; }
        public bool Sandbox { get; }
        public string MerchantId { get; }
        public string PublicKey { get; }
        public string PrivateKey { get; }

        /// <summary>Whether the service takes the credentials: all of them must be given (the stand-in cannot check them further).</summary>
        public bool Authenticate()
        {
            return !string.IsNullOrEmpty(MerchantId) && !string.IsNullOrEmpty(PublicKey) && !string.IsNullOrEmpty(PrivateKey);
        }

        /// <summary>The token the browser's payment form opens the service with (it names the merchant and the environment).</summary>
        public string GenerateClientToken()
        {
            if (!Authenticate())
            {
                throw new InvalidOperationException("AuthenticationException");
            }
            string environment = Sandbox ? "sandbox" : "production";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"service\":\"" + ServiceName + "\",\"environment\":\"" + environment + "\",\"merchantId\":\"" + MerchantId + "\"}"));
        }

        /// <summary>A charge of <paramref name="amount"/>: the stand-in answers it as not paid.</summary>
        public PaymentResult Charge(decimal amount, string currency, string paymentNonce)
        {
            return new PaymentResult(false, "The payment service cannot be reached: nothing was paid (" + amount + " " + currency + ").");
        }
    }

    public class PaymentResult
    {
        public PaymentResult(bool isPaid, string message, string transactionId = null)
        {
            IsPaid = isPaid;
            Message = message;
            TransactionId = transactionId;
        }

        public bool IsPaid { get; }
        public string Message { get; }

        /// <summary>The service's identifier of the charge (none when nothing was charged).</summary>
        public string TransactionId { get; }
    }
}
