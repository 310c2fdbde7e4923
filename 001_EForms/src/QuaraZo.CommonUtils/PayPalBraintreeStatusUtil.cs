using System;
using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    /// <summary>The payment amount of a form paid through PayPal/Braintree: where it comes from and how it is sent.</summary>
    public static class PayPalBraintreeStatusUtil
    {
        /// <summary>The currencies PayPal and Braintree take without decimals.</summary>
        private static readonly HashSet<string> ZeroDecimalCurrencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BIF", "CLP", "DJF", "GNF", "HUF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "TWD", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"
        };

        /// <summary>
        /// Whether the step's payment amount setting takes the amount from the variable <paramref name="variablePath"/>
        /// ("Member", or "Parent/Member" in a collection): the setting is then the token "{/dataset/Parent/Member}"
        /// instead of a number.
        /// </summary>
        public static bool IsPaymentAmountVariable(string variablePath, string paymentAmount)
        {
            return !string.IsNullOrEmpty(variablePath) && paymentAmount != null
                && string.Equals(paymentAmount.Trim(), "{/dataset/" + variablePath + "}", StringComparison.Ordinal);
        }

        /// <summary>The amount rounded to what the currency takes: no decimals for a zero-decimal currency, else two.</summary>
        public static decimal FormatAmountInput(decimal amount, string currencyCode)
        {
            int decimals = currencyCode != null && ZeroDecimalCurrencies.Contains(currencyCode) ? 0 : 2;
            return Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
        }
    }
}
