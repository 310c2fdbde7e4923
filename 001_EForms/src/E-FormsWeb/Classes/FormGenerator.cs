/*
 * Turns stored form values into text that form expressions and fields can use. Checkbox references
 * in JSON expression text are swapped for literal values read from the routing XML.
 * Comma-separated choice indexes become choice names, and entered dates become fixed yyyy-MM-dd
 * text. Stored dates are formatted for display, with UTC converted to a given time zone. The class
 * also holds per-instance rendering state and a table mapping payment and billing keys to
 * localized labels. _ReplaceCheckboxMembersInJSON reads _routingXml, so that document must be
 * loaded before it is called, and it rewrites the caller's string through ref.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        /// <summary>
        /// If idMatch is not an integer, jsonData is left unchanged. Otherwise each routing node
        /// whose m_id equals the id gives a replacement for the checkbox token. For example,
        /// idMatch "5", choiceMatch "yes" and a list member holding &lt;yes&gt;checked&lt;/yes&gt;
        /// turn every "LF.f._CBMEM(5,'yes')" into "true". String.Replace rewrites every occurrence,
        /// so after the first matching member no token is left for later ones.
        /// </summary>
        private void _ReplaceCheckboxMembersInJSON(ref string jsonData, string idMatch, string choiceMatch, bool isInCollection)
        {
            int fieldId;
            if (int.TryParse(idMatch, out fieldId))
            {
                // The XPath is built from the parsed int, not the raw idMatch text, so only a
                // number goes into the query. The search covers nodes at any depth.
                XmlNodeList members = _routingXml.SelectNodes("//node()[@m_id='" + fieldId + "']");
                foreach (XmlNode member in members)
                {
                    XmlNode childNode;
                    XmlNode otherDataNode = null;
                    // The "other" choice reads its checked state from _other and its typed text
                    // from _other_data. _other_data is only looked up when _other exists.
                    if (choiceMatch == "other")
                    {
                        childNode = member?.SelectSingleNode(".//_other");
                        otherDataNode = childNode != null ? member.SelectSingleNode(".//_other_data") : null;
                    }
                    else
                    {
                        childNode = member?.SelectSingleNode(".//" + choiceMatch);
                    }
                    string replacementText;
                    // Members whose type is not "list" get the placeholder call LF.f._CBMEM(-1,-1)
                    // in place of a literal.
                    if (member != null && member.Attributes["type"].Value == "list")
                    {
                        if (childNode == null)
                        {
                            // With no child element for the choice, the member's whole text is
                            // compared with the choice name. Text "yes" and choice "yes" gives
                            // "true".
                            replacementText = member.InnerText == choiceMatch ? "true" : "false";
                        }
                        else if (choiceMatch == "other" && otherDataNode != null)
                        {
                            if (childNode.InnerText == "checked")
                            {
                                double fieldValue;
                                // A checked "other" with numeric text is written as a bare number,
                                // and any other text as a quoted literal. For example, "12.5"
                                // stays 12.5, while abc becomes 'abc'.
                                replacementText = double.TryParse(otherDataNode.InnerText, out fieldValue) ? fieldValue.ToString() : _ToExpressionStringLiteral(otherDataNode.InnerText);
                            }
                            else
                            {
                                // An unchecked "other" maps to an empty string, so the token
                                // disappears from the expression text.
                                replacementText = "";
                            }
                        }
                        else
                        {
                            replacementText = childNode.InnerText == "checked" ? "true" : "false";
                        }
                    }
                    else
                    {
                        replacementText = "LF.f._CBMEM(-1,-1)";
                    }

                    // Tokens inside a collection use the _CCBM name, while others use _CBMEM. Both
                    // carry the same id and quoted choice.
                    if (isInCollection)
                    {
                        jsonData = jsonData.Replace("LF.f._CCBM(" + fieldId + ",'" + choiceMatch + "')", replacementText);
                    }
                    else
                    {
                        jsonData = jsonData.Replace("LF.f._CBMEM(" + fieldId + ",'" + choiceMatch + "')", replacementText);
                    }
                }
            }
        }

        private static string _ToExpressionStringLiteral(string text)
        {
            StringBuilder sb = new StringBuilder("'");
            foreach (char c in text)
            {
                if (c == '\\')
                {
                    sb.Append(@"\\\\");
                }
                else if (c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || char.IsControl(c) || c == '\u2028' || c == '\u2029')
                {
                    sb.Append(@"\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append("'").ToString();
        }

        protected enum TokenUserToUse
        {
            CurrentUser,
            SubmissionUser,
            RetainUserToken
        }

        protected int _index = -1;

        protected QuaraZo.CommonUtils.FormDataSet formData = new QuaraZo.CommonUtils.FormDataSet();

        private int _pageCount = 1;
        private bool _allowPaginationButtons = true;

        protected int _wfStepNum = 1;

        private List<int> _prePopulateList = new List<int>();

        /// <summary>
        /// The set matches case-insensitively, so "PNG" matches "png". Entries have no leading dot.
        /// </summary>
        private static readonly HashSet<string> imgExtension = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gif", "jpg", "jpeg", "jpe", "jfif", "png", "svg", "bmp", "dib", "pdf", "tif", "tiff"
        };

        private Dictionary<string, object> formDataCachedPage = new Dictionary<string, object>();

        /// <summary>
        /// Maps short keys to localized resource strings. The "address" label joins two resources
        /// with a space.
        /// </summary>
        private Dictionary<string, string> resourceDI = new Dictionary<string, string>()
        {
            {"note" , FormsResource.Properties.Resources.STR_NOTE},
            {"sandbox" , FormsResource.Properties.Resources.STR_SANDBOX_MODE},
            {"amount" , FormsResource.Properties.Resources.STR_PAYMENT_PRICE},
            {"paymentMethod" , FormsResource.Properties.Resources.STR_PAYMENT_METHOD},

            {"total" , FormsResource.Properties.Resources.STR_TOTAL},
            {"paymentIgnoreInfo" , FormsResource.Properties.Resources.STR_PAYMENT_IGNORED_INFO},
            {"confirmPayment" , FormsResource.Properties.Resources.STR_PAYMENT_BTN_CONFIRM},
            {"close" , FormsResource.Properties.Resources.STR_PAYMENT_BTN_CLOSE},

            {"confirm" , FormsResource.Properties.Resources.STR_BTN_CONFIRM},
            {"cardNum" , FormsResource.Properties.Resources.STR_PAYMENT_CARD_NUMBER},
            {"expDate" , FormsResource.Properties.Resources.STR_PAYMENT_EXPIRATION_DATE},
            {"cardCode" , FormsResource.Properties.Resources.STR_PAYMENT_CARD_CODE},

            {"lastName" , FormsResource.Properties.Resources.STR_LAST_NAME},
            {"firstName" , FormsResource.Properties.Resources.STR_FIRST_NAME},
            {"zip" , FormsResource.Properties.Resources.STR_POSTAL_ZIP},
            {"company" , FormsResource.Properties.Resources.STR_COMPANY_NAME},

            {"address" , string.Format("{0} {1}",FormsResource.Properties.Resources.STR_BILLING_INFO,FormsResource.Properties.Resources.STR_PANEL_ADDRESS)},
            {"city" , FormsResource.Properties.Resources.STR_CITY},
            {"state" , FormsResource.Properties.Resources.STR_STATE},
            {"country" , FormsResource.Properties.Resources.STR_COUNTRY},

            {"phone" , FormsResource.Properties.Resources.STR_PHONE_NUMBER},
            {"fax" , FormsResource.Properties.Resources.STR_FAX_NUMBER},
            {"email" , FormsResource.Properties.Resources.STR_EMAIL},
            {"customerId" , FormsResource.Properties.Resources.STR_CUSTOMER_ID},
        };

        /// <summary>
        /// Returns false for null options. Otherwise it uses exact, case-sensitive string equality
        /// against each entry.
        /// </summary>
        private static bool OptionChecked(string value, string[] options)
        {
            if (options == null)
            {
                return false;
            }
            return options.Any(o => o == value);
        }

        //Convert Choice value to Form value
        public static string ConvertOptionDefaultToFieldValue(string DefaultVal, string Choices, bool escapeit)
        {
            //Basic idea: 1, 2, 3 
            //should be used to figure which Names to set in field
            string ret = "";

            // Choices must be a JSON array of single-key objects. With Choices
            // [{"Red":""},{"Green":"g"},{"Blue":"b"}], DefaultVal "0,2" yields "Red,b".
            WebCommonCtrls.CommonUtility.IgnoreExceptions(() =>
            {
                if (DefaultVal.Length > 0)
                {
                    dynamic choices = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize(Choices, typeof(object));

                    string[] values = DefaultVal.Split(new[] { ',' });
                    foreach (string v in values)
                    {
                        int val;
                        // Parts that are not integers are skipped with no comma. The comma is
                        // added before the range check, so an index past the array end still
                        // leaves a comma: "0,9" with three choices yields "Red,".
                        if (int.TryParse(v, out val))
                        {
                            if (ret != "")
                            {
                                ret += ",";
                            }

                            if (choices.Length > val)
                            {
                                KeyValuePair<string, object> choice = (choices[val] as Dictionary<string, object>).FirstOrDefault();
                                // Only the first key/value pair of each choice object is used. An
                                // empty value falls back to the key.
                                string chosen = choice.Value.ToString() == "" ? choice.Key : choice.Value.ToString();
                                if (escapeit)
                                {
                                    chosen = chosen.EscapeXmlName();
                                }

                                ret += chosen;
                            }
                        }
                    }
                }
            });

            return ret;
        }

        //Convert Date value to form field value
        public static string ConvertFormDateToFieldValue(string DefaultVal, string Format)
        {
            DateTime dateVal = new DateTime();

            /// if this is a time format
            if (Format.Contains(',') && DefaultVal.Contains(':') &&
                DefaultVal != "" && DefaultVal != null)
            {
                string re_format = _CheckIsDateTimeFormat(Format);
                dateVal = DateTime.ParseExact(DefaultVal, re_format, System.Globalization.CultureInfo.InvariantCulture);
                return dateVal.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // Otherwise only the format part before the comma is used, and a null value becomes
            // empty. ParseExact throws a FormatException if the value does not match.
            Format = Format.Contains(',') ? Format.Split(',')[0].Trim() : Format;
            DefaultVal = DefaultVal == null ? "" : DefaultVal;
            dateVal = DateTime.ParseExact(DefaultVal.Trim(),
                                        WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(Format),
                                        System.Globalization.CultureInfo.InvariantCulture);
            return dateVal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string _CheckIsDateTimeFormat(string Format)
        {
            if (Format != null)
            {
                string[] formatSplitted = Format.Split(',');
                if (formatSplitted.Length > 1)
                {
                    // The last character is checked before trimming, so a time part with a
                    // trailing space is not rewritten. Replace turns every "a" in the part into
                    // "tt", so " hh:mm a" becomes "hh:mm tt".
                    if (formatSplitted[1].Substring(formatSplitted[1].Length - 1).Equals("a"))
                    {
                        formatSplitted[1] = formatSplitted[1].Trim().Replace("a", "tt");
                    }
                    // Only the date part goes through ConvertDateTimeToCSVersion. The trimmed time
                    // part is appended after a single space.
                    return WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(formatSplitted[0]) + " " + formatSplitted[1].Trim();
                }
            }

            // A null format or one with no comma is converted whole.
            return WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(Format);
        }

        // For converting dates/times in database (universal view) to a machine views.
        public static string ConvertDatabaseToDisplayFormat(string value, string format, string timezone)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // The output format keeps the time part only when the stored format has one after a
            // comma.
            string newFormat = _CheckIsDateTimeFormat(format);

            DateTime dt;

            // the date part
            string[] formatSplitted = format.Split(',');
            // Plain yyyy-MM-dd values are reformatted with no time zone change. Date-time text is
            // accepted only when the format has a time part.
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ||
                (formatSplitted.Length > 1 && DateTime.TryParseExact(value, new[] { "yyyy-MM-dd HH:mm:ss tt", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                )
            {
                return dt.ToString(newFormat, CultureInfo.InvariantCulture);
            }
            else if (DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffffff-00:00", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                // Only "dd-MMM-yy" is written with the current culture, so the month abbreviation
                // is localized. Other formats use the invariant culture.
                if (newFormat == "dd-MMM-yy")
                {
                    // The parsed value is marked UTC and converted from the "UTC" system zone to
                    // timezone, which must be a system time zone id. An unknown id throws
                    // TimeZoneNotFoundException.
                    return 
                        TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(dt, DateTimeKind.Utc), "UTC", timezone)
                            .ToString(newFormat, CultureInfo.CurrentCulture);
                }
                return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(dt, DateTimeKind.Utc), "UTC", timezone)
                        .ToString(newFormat, CultureInfo.InvariantCulture);
            }

            return value; // not a valid date, let someone else try to parse it for us.
        }

        private int MAX_ROWS = 10000;
    }
}
