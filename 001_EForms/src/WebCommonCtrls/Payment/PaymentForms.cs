/*
 * Writes the HTML of the payment dialogs for forms paid through Braintree (PayPal) or
 * Authorize.Net, and keeps the merchant account each gateway uses. A Set method on a gateway class
 * builds a PaymentService and stores it. Its Current property then hands that service to
 * PayPalBraintreeForm, for a client token, and to AuthorizeNetTransaction, to check the keys. The
 * build-info classes carry what a dialog shows. Each form class builds its own body of inputs and
 * passes it to PaymentFormBase.Dialog, which wraps it in the shared frame, amount, note and
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using PaymentServices;

namespace WebCommonCtrls
{
    /// <summary>The Braintree (PayPal) merchant account the payment form being written pays into.</summary>
    public static class PayPalBraintreeGateway
    {
        /// <summary>
        /// The account set last by any thread; Current falls back to it on a thread that has set
        /// none of its own.
        /// </summary>
        private static PaymentService shared;

        /// <summary>
        /// One value per thread, so a thread that set an account keeps reading it even after
        /// another thread sets a different one.
        /// </summary>
        [ThreadStatic]
        private static PaymentService perThread;

        public static PaymentService Current
        {
            // Example: thread A sets account X, then thread B sets Y; A still reads X, while a
            // thread that never called Set reads Y. Before any Set call both fields are null, and
            // so is Current.
            get { return perThread ?? shared; }
            // Private, so only SetPayPalBraintreeGateway writes here; each write replaces the
            // shared value for every thread without an account of its own.
            private set { perThread = value; shared = value; }
        }

        public static void SetPayPalBraintreeGateway(bool isSandbox, string merchantId, string publicKey, string privateKey)
        {
            // Each call creates a new service object rather than updating the existing one.
            Current = new PaymentService("braintree", isSandbox, merchantId, publicKey, privateKey);
        }
    }

    /// <summary>The Authorize.Net merchant account the payment form being written pays into.</summary>
    public static class AuthorizeNetGateWay
    {
        /// <summary>
        /// Same scheme as the Braintree gateway: the shared value is the fallback and the
        /// per-thread value takes precedence.
        /// </summary>
        private static PaymentService shared;

        [ThreadStatic]
        private static PaymentService perThread;

        public static PaymentService Current
        {
            get { return perThread ?? shared; }
            // Only SetAuthorizeNetMerchantAuthentication writes here, updating both this thread's
            // value and the shared one.
            private set { perThread = value; shared = value; }
        }

        public static void SetAuthorizeNetMerchantAuthentication(bool isSandbox, string merchantId, string apiLoginKey, string transactionKey)
        {
            Current = new PaymentService("authorize.net", isSandbox, merchantId, apiLoginKey, transactionKey);
        }
    }

    public static class AuthorizeNetTransaction
    {
        /// <summary>Whether Authorize.Net takes the account's API login and transaction keys.</summary>
        public static bool VerifyAPIKeys()
        {
            // Returns false instead of throwing when no account has been set; Authenticate runs
            // only when there is one.
            return AuthorizeNetGateWay.Current != null && AuthorizeNetGateWay.Current.Authenticate();
        }
    }

    /// <summary>What every payment form shows: the account's mode, the amount and where it is read from.</summary>
    public abstract class PaymentBuildInfo
    {
        public bool isSandBoxAPI { get; set; }
        /// <summary>The field the amount is read from (-1: the amount is fixed).</summary>
        public int triggerFieldId { get; set; }
        public decimal paymentAmount { get; set; }
        public string paymentCurrency { get; set; }
        public bool isLockMode { get; set; }
    }

    /// <summary>What the Braintree payment form shows and sends.</summary>
    public class BraintreePaymentBuildInfo : PaymentBuildInfo
    {
        public bool isSecureConnection { get; set; }
        public string buttonText { get; set; }
        /// <summary>The token the browser's payment form opens the account's session with (the modern form's).</summary>
        public string clientToken { get; set; }
    }

    /// <summary>Which billing details the Authorize.Net form asks for.</summary>
    public class AuthorizePaymentFormBuildAddressInfo
    {
        public bool optZipCode { get; set; }
        public bool optFullName { get; set; }
        public bool optCompany { get; set; }
        public bool optAddress { get; set; }
        public bool optCity { get; set; }
        public bool optState { get; set; }
        public bool optCountry { get; set; }
        public bool optPhone { get; set; }
        public bool optFax { get; set; }
        public bool optEmail { get; set; }
        public bool optCustomerId { get; set; }
    }

    /// <summary>What the Authorize.Net payment form shows and sends.</summary>
    public class AuthorizeNetPaymentBuildInfo : PaymentBuildInfo
    {
        public bool optCardCode { get; set; }
        public AuthorizePaymentFormBuildAddressInfo optBillingInfo { get; set; }
        public string publicKey { get; set; }
        public string apiLoginKey { get; set; }
    }

    /// <summary>The parts both payment dialogs share: the frame (with "{0}" where the close button goes), the amount and the confirm button.</summary>
    public abstract class PaymentFormBase
    {
        /// <summary>
        /// Falls back to the key itself when the dictionary is null or lacks the key, so a missing
        /// "total" shows as "total". The text is HTML-encoded in both cases.
        /// </summary>
        protected static string Res(Dictionary<string, string> resources, string key)
        {
            string text;
            return HttpUtility.HtmlEncode(resources != null && resources.TryGetValue(key, out text) ? text : key);
        }

        protected static string Dialog(string id, bool sandbox, int triggerFieldId, decimal amount, string currency, string body, Dictionary<string, string> resources, bool isLockMode)
        {
            var html = new StringBuilder();
            // Written with the invariant culture, so the fixed-amount marker -1 always appears as
            // "-1".
            html.Append("<div id='" + id + "' class='payment-modal modal' role='dialog' trigger-field='" + triggerFieldId.ToString(CultureInfo.InvariantCulture) + "'>");
            html.Append("<div class='modal-header'>{0}<h4>" + Res(resources, "paymentMethod") + "</h4></div><div class='modal-body'>");
            if (sandbox)
            {
                // The sandbox note appears only for a sandbox account, built from the "note" and
                // "sandbox" texts.
                html.Append("<p class='payment-sandbox'>" + Res(resources, "note") + " " + Res(resources, "sandbox") + "</p>");
            }
            // The amount uses the invariant culture, so 12.50m is written as "12.50" even where
            // the current culture would write "12,50". The currency is attribute-encoded in
            // data-currency and HTML-encoded as visible text.
            html.Append("<p class='payment-amount'>" + Res(resources, "total") + ": <span class='amount' data-currency='" + HttpUtility.HtmlAttributeEncode(currency) + "'>"
                + amount.ToString(CultureInfo.InvariantCulture) + "</span> " + HttpUtility.HtmlEncode(currency) + "</p>");
            html.Append(body);
            html.Append("<p class='payment-ignored'>" + Res(resources, "paymentIgnoreInfo") + "</p></div><div class='modal-footer'>");
            // In lock mode the confirm button is rendered disabled; the close button is
            // unaffected.
            html.Append("<button type='button' class='payment-confirm'" + (isLockMode ? " disabled='disabled'" : "") + ">" + Res(resources, "confirmPayment") + "</button>");
            html.Append("<button type='button' class='payment-close' data-dismiss='modal'>" + Res(resources, "close") + "</button></div></div>");
            return html.ToString();
        }
    }

    /// <summary>The payment dialog of a form paid through Braintree (PayPal): the service's payment form opens with the account's client token.</summary>
    public class PayPalBraintreeForm : PaymentFormBase
    {
        /// <summary>A client token of the account set last on this thread (PayPalBraintreeGateway).</summary>
        public static string GenerateClientToken()
        {
            // Reads Current, so it uses this thread's account if one was set, else the account set
            // last on any thread.
            return PayPalBraintreeGateway.Current.GenerateClientToken();
        }

        public string GeneratePayPalForm(BraintreePaymentBuildInfo input, Dictionary<string, string> resources)
        {
            string clientToken = GenerateClientToken();
            // The secure flag is written as lowercase "true" or "false". The nonce input starts
            // empty. The amount repeats the dialog's invariant-culture value in a hidden field so
            // it is posted with the form.
            string body = "<div id='braintree-dropin' data-client-token='" + HttpUtility.HtmlAttributeEncode(clientToken) + "' data-secure='"
                + input.isSecureConnection.ToString().ToLowerInvariant() + "'></div>"
                + "<input type='hidden' name='payment_method_nonce' value='' />"
                + "<input type='hidden' name='paymentAmount' value='" + input.paymentAmount.ToString(CultureInfo.InvariantCulture) + "' />";
            // The submit button is appended after the dialog's closing tags, outside the modal
            // markup.
            return Dialog("paypal-braintree-payment", input.isSandBoxAPI, input.triggerFieldId, input.paymentAmount, input.paymentCurrency, body, resources, input.isLockMode)
                + "<input type='submit' class='action-btn payment-submit' value='" + HttpUtility.HtmlAttributeEncode(input.buttonText) + "' />";
        }
    }

    /// <summary>The payment dialog of a form paid through Authorize.Net: the card's number, expiry and code, and the billing details the account asks for.</summary>
    public class AuthorizeNetForm : PaymentFormBase
    {
        public string GeneratePaymentForm(AuthorizeNetPaymentBuildInfo input, Dictionary<string, string> resources)
        {
            var body = new StringBuilder();
            // The API login and client key go into data attributes, attribute-encoded.
            body.Append("<div class='authorize-net' data-api-login='" + HttpUtility.HtmlAttributeEncode(input.apiLoginKey) + "' data-client-key='" + HttpUtility.HtmlAttributeEncode(input.publicKey) + "'>");
            // Card number and expiry date are always shown; the card code only when optCardCode is
            // set.
            body.Append(Input(resources, "cardNum", "cardNumber", true));
            body.Append(Input(resources, "expDate", "expDate", true));
            body.Append(Input(resources, "cardCode", "cardCode", input.optCardCode));
            // With no billing info, a default object whose flags are all false is used, so only
            // the card inputs appear.
            AuthorizePaymentFormBuildAddressInfo billing = input.optBillingInfo ?? new AuthorizePaymentFormBuildAddressInfo();
            // optFullName controls both the first-name and the last-name inputs.
            body.Append(Input(resources, "firstName", "firstName", billing.optFullName));
            body.Append(Input(resources, "lastName", "lastName", billing.optFullName));
            body.Append(Input(resources, "company", "company", billing.optCompany));
            body.Append(Input(resources, "address", "address", billing.optAddress));
            body.Append(Input(resources, "city", "city", billing.optCity));
            body.Append(Input(resources, "state", "state", billing.optState));
            body.Append(Input(resources, "zip", "zip", billing.optZipCode));
            body.Append(Input(resources, "country", "country", billing.optCountry));
            // Here the label key and the input name differ ("phone" versus "phoneNumber"), as with
            // fax below.
            body.Append(Input(resources, "phone", "phoneNumber", billing.optPhone));
            body.Append(Input(resources, "fax", "faxNumber", billing.optFax));
            body.Append(Input(resources, "email", "email", billing.optEmail));
            body.Append(Input(resources, "customerId", "customerId", billing.optCustomerId));
            body.Append("</div>");
            return Dialog("authorize-net-payment", input.isSandBoxAPI, input.triggerFieldId, input.paymentAmount, input.paymentCurrency, body.ToString(), resources, input.isLockMode);
        }

        private static string Input(Dictionary<string, string> resources, string label, string name, bool shown)
        {
            // A field that is not shown yields an empty string rather than a hidden input, so
            // nothing is posted under its name.
            return shown ? "<label>" + Res(resources, label) + "<input type='text' name='" + name + "' autocomplete='off' /></label>" : "";
        }
    }
}
