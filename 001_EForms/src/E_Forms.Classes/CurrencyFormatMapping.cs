/*
 * Maps ISO 4217 codes to a currency's display name, symbol and minor unit in one static table. The
 * currency code a field stores is the key, and a CurrencyFormatObject is the value. Each value
 * object is immutable after construction.
 */
using System.Collections.Generic;

namespace E_Forms.Classes
{
    /// <summary>A currency a currency field can be set to: its name, its symbol and its minor unit (the digits after the decimal point).</summary>
    public class CurrencyFormatObject
    {
        /// <summary>
        /// minorUnit is the number of digits after the decimal point. It is 2 for most entries, 0
        /// for JPY, KRW and VND, and 3 for KWD and BHD.
        /// </summary>
        public CurrencyFormatObject(string currency, string symbol, int minorUnit)
        {
            Currency = currency;
            Symbol = symbol;
            MinorUnit = minorUnit;
        }

        public string Currency { get; }
        /// <summary>
        /// Symbols are not unique: "$" serves USD, CAD, AUD and others, so a symbol alone cannot
        /// identify a currency.
        /// </summary>
        public string Symbol { get; }
        public int MinorUnit { get; }
    }

    /// <summary>The currencies of currency fields by the ISO 4217 code the field stores (cf_fields.currency_format).</summary>
    public static class CurrencyFormatMapping
    {
        /// <summary>
        /// The field is readonly, but the dictionary itself can still be changed. It uses the
        /// default ordinal, case-sensitive comparer, so "usd" does not match "USD". A code that is
        /// not listed is absent, and reading it through the indexer throws KeyNotFoundException,
        /// whereas TryGetValue returns false.
        /// </summary>
        public static readonly Dictionary<string, CurrencyFormatObject> CurrencyDict = new Dictionary<string, CurrencyFormatObject>
        {
            ["USD"] = new CurrencyFormatObject("US Dollar", "$", 2),
            ["EUR"] = new CurrencyFormatObject("Euro", "€", 2),
            ["GBP"] = new CurrencyFormatObject("Pound Sterling", "£", 2),
            ["CAD"] = new CurrencyFormatObject("Canadian Dollar", "$", 2),
            ["AUD"] = new CurrencyFormatObject("Australian Dollar", "$", 2),
            ["NZD"] = new CurrencyFormatObject("New Zealand Dollar", "$", 2),
            ["CHF"] = new CurrencyFormatObject("Swiss Franc", "CHF", 2),
            ["JPY"] = new CurrencyFormatObject("Yen", "¥", 0),
            ["CNY"] = new CurrencyFormatObject("Yuan Renminbi", "¥", 2),
            ["HKD"] = new CurrencyFormatObject("Hong Kong Dollar", "$", 2),
            ["TWD"] = new CurrencyFormatObject("New Taiwan Dollar", "$", 2),
            ["SGD"] = new CurrencyFormatObject("Singapore Dollar", "$", 2),
            ["KRW"] = new CurrencyFormatObject("Won", "₩", 0),
            ["INR"] = new CurrencyFormatObject("Indian Rupee", "₹", 2),
            ["MXN"] = new CurrencyFormatObject("Mexican Peso", "$", 2),
            ["BRL"] = new CurrencyFormatObject("Brazilian Real", "R$", 2),
            ["ZAR"] = new CurrencyFormatObject("Rand", "R", 2),
            ["SEK"] = new CurrencyFormatObject("Swedish Krona", "kr", 2),
            ["NOK"] = new CurrencyFormatObject("Norwegian Krone", "kr", 2),
            ["DKK"] = new CurrencyFormatObject("Danish Krone", "kr", 2),
            ["PLN"] = new CurrencyFormatObject("Zloty", "zł", 2),
            ["CZK"] = new CurrencyFormatObject("Czech Koruna", "Kč", 2),
            ["HUF"] = new CurrencyFormatObject("Forint", "Ft", 2),
            ["RUB"] = new CurrencyFormatObject("Russian Ruble", "₽", 2),
            ["TRY"] = new CurrencyFormatObject("Turkish Lira", "₺", 2),
            ["ILS"] = new CurrencyFormatObject("New Israeli Sheqel", "₪", 2),
            ["AED"] = new CurrencyFormatObject("UAE Dirham", "د.إ", 2),
            ["SAR"] = new CurrencyFormatObject("Saudi Riyal", "﷼", 2),
            ["KWD"] = new CurrencyFormatObject("Kuwaiti Dinar", "د.ك", 3),
            ["BHD"] = new CurrencyFormatObject("Bahraini Dinar", ".د.ب", 3),
            ["MYR"] = new CurrencyFormatObject("Malaysian Ringgit", "RM", 2),
            ["THB"] = new CurrencyFormatObject("Baht", "฿", 2),
            ["PHP"] = new CurrencyFormatObject("Philippine Peso", "₱", 2),
            ["IDR"] = new CurrencyFormatObject("Rupiah", "Rp", 2),
            ["VND"] = new CurrencyFormatObject("Dong", "₫", 0)
        };
    }
}
