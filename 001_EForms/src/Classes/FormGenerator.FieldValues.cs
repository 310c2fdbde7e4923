/*
 * Builds the value and display pieces for one form field while a form is rendered, plus the inline
 * script that carries the whole form's JSON to the browser. The field being processed is always
 * the shared `_token`. Stored values come from `_routingXml` and `_routingXmlNavigator`, while
 * `_defaultFormSettings`, `_fieldsReadonly` and the mode flags `_isLockMode`, `_isEditingMode` and
 * `_appendFormData` shape and collect the results. `ConstructFieldValue` takes a fallback default
 * string of the kind `GetTokenDefaultValue` produces, and `BuildReadOnlyFields` accumulates those
 * values per field id. The date and time helpers turn stored or keyword values into display
 * strings and AM/PM selection flags. `JsonString` rebuilds the form JSON when none is given,
 * resolves formula member references through `ReplaceFormulaMembers`, strips audit keys and wraps
 * the result in a script tag.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using static QuaraZo.CommonUtils.PayPalBraintreeStatusUtil;
using QuaraZo.CommonUtils;
using FormsModel.SharedContracts;
using E_Forms.Infrastructure;
using WebCommonCtrls;
using FormsResource.Properties;
using QuaraZo.FormsModel.AttributeTokens;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Classes
{
    public partial class FormGenerator
    {
        // Get default value from tokens: if DefaultValue is updated, need to update them before passed to javascript
        protected string GetTokenDefaultValue(bool retainCurrentUserToken = true)
        {
            // The raw token text is kept as is in editing mode, so only the non-editing, non-lock
            // path below parses tokens.
            string defaultVal = _token.DefaultValue;
            if (_isLockMode)
            {
                // In lock mode no default is offered at all, so `ConstructFieldValue` can only
                // show what is stored in the routing data.
                defaultVal = null;
            }
            else if (!_isEditingMode)
            {
                // The routing step name and number are passed so that tokens which depend on the
                // current step can be resolved.
                ParseTokenOptions parseOptions = new ParseTokenOptions()
                {
                    StepName = this._routingStepName,
                    StepId = this._wfStepNum,
                };
                // The current culture is saved so the finally block can restore it. For number and
                // currency fields the thread switches to en-US, so a default such as 1234.5 is
                // read with a period as decimal separator even under a culture like de-DE.
                var preCulture = Thread.CurrentThread.CurrentCulture;
                if (_token.AttributeType == "number" || _token.AttributeType == "currency")
                {
                    // need to use en-us number format when parsing number tokens
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                }

                // The try/finally restores the thread culture even when token parsing throws; the
                // exception itself still propagates to the caller.
                try
                {
                    int formId = _token.FormId;
                    // If no process is found for the form, process id 0 is used and passed on to
                    // the name lookup.
                    int processId = cf_bp_processes.GetProcessByFormId(FormsAppContext.Current, formId)?.bp_id ?? 0;
                    string processName = cf_business_processes.GetBusinessProcessNameByBpId(FormsAppContext.Current, processId);
                    AttributeTokenParsingInfo attributeTokenParsingInfo = new AttributeTokenParsingInfo(AttributeTokenParsingMode.TokenParsingAttribute, _token.FieldId, processId, processName);
                    // Date and time tokens are converted to local time in Time mode and all other
                    // types in DateTime mode. The timezone skip reads the culture after the
                    // possible en-US switch, but it only applies to text and longtext fields,
                    // which never switch.
                    defaultVal = AttributeToken.Current.ParseTokensDecoded(
                        _routingXml, _token.DefaultValue, LogonUser,
                        false, Tz: _timezone,
                        parsingDependencyLevel: -1,
                        convertToLocalDateTime: _token.Type == "date" || _token.Type == "time" ? ConvertToLocalDateFormat.Time : ConvertToLocalDateFormat.DateTime,
                        parseNamespace: true,
                        parseConcatArray: false,
                        completeFormFields: null,
                        parseFirstMemberFromArray: false,
                        parseOptions: parseOptions,
                        retainCurrentUserToken: retainCurrentUserToken,
                        parseCurrentDateTime: true,
                        parsingFormulaDependencyLevel: 0,
                        skipConvertTimezone: CultureInfo.CurrentCulture.Name == "th-TH" && (_token.Type == "text" || _token.Type == "longtext"),
                        errorDefaultEmptyForSwitch: true,
                        attributeTokenParsingInfo: attributeTokenParsingInfo);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = preCulture;
                }
            }
            // The result is null in lock mode, the raw token text in editing mode, and the parsed
            // text otherwise.
            return defaultVal;
        }
        // Construct fieldvalue from xml data for valid mapped fields, and generate default value from token DefaultValue if can't find in xml
        protected FieldValue ConstructFieldValue(cf_fields field, List<int> repeatIds, string defaultVal, int storedBackendCountForField, out bool IsElementReadOnly, out string xpath)
        {
            FieldValue fieldValue = new FieldValue();
            // If the field is unmapped, xpath stays at this base value and is returned through the
            // out parameter unchanged.
            xpath = "dataset/";
            // This is set only for a variable payment amount field in lock mode; the plain-value
            // branch then uses the stored value as the amount, once.
            bool isPaymentAmountFromRoutingData = false;
            // This records whether the value came from a default rather than stored data; the
            // preserved-data read-only rule at the end depends on it.
            bool isDefaultApplied = false;

            // Only fields mapped to a dataset member with a member path read stored data; all
            // others can only receive the default fallback further down.
            if (field != null && field.cf_bp_dataset != null && _token.MemberPath != null)
            {
                if(field.cf_bp_dataset.member != null)
                {
                    var member = field.cf_bp_dataset.member;
                    var entityName = member.parent_entity?.name;
                    var memberName = member.name;
                    // The name is built as "parent/member" when a parent entity exists, e.g.
                    // parent Order and member Total give "Order/Total"; otherwise it is just the
                    // member name. It is matched against the configured payment amount.
                    entityName = !string.IsNullOrEmpty(entityName) ? entityName + "/" + memberName : memberName;
                    // This requires an "enablePayment" entry that holds a bool true; the
                    // "paymentAmount" entry is then read through ToString.
                    bool isVariablePaymentAmountField = _defaultFormSettings != null && _defaultFormSettings.ContainsKey("enablePayment") && (bool)_defaultFormSettings["enablePayment"] &&
                     PayPalBraintreeStatusUtil.IsPaymentAmountVariable(entityName, _defaultFormSettings["paymentAmount"].ToString());
                    if (isVariablePaymentAmountField)
                    {
                        // These ids are written into the shared settings, which `JsonString`
                        // serializes into the formSetting script variable in editing mode.
                        _defaultFormSettings["paymentAmountField"] = field.field_id;
                        _defaultFormSettings["paymentAmountVariable"] = field.attribute_id;
                        isPaymentAmountFromRoutingData = _isLockMode;
                        if (!_isLockMode)
                        {
                            // A failed parse leaves 0, so a non-numeric field default sets the
                            // payment amount to 0. The parse uses the thread's current culture.
                            decimal.TryParse(field.default_value, out decimal defaultPaymentAmount);
                            _defaultFormSettings["paymentAmount"] = defaultPaymentAmount;
                        }
                    }
                }

                // repeatIds select the repeated row or section instance, so the same member path
                // yields a different element per row.
                xpath = VariableXPathBuilder.Current.MemberPathToXPath(_token.MemberPath, repeatIds);
                // Among associated-entity fields, only the system default address entity is read
                // here. Other associated entities get no stored value in this method and can only
                // receive the default fallback below.
                if(field.cf_bp_dataset.member?.entity_associated != null)
                {
                    if(field.cf_bp_dataset.member.entity_associated.IsSystemDefaultAddressEntity())
                    {
                        var hasValues = false;
                        // only read fields that remain (i.e. any cf_members that were deleted will not be included)
                        var addrFields = new List<string>() { "Address1", "Address2", "City", "State", "Postal", "Country" };
                        // IndexOf returns -1 for a name missing from the list, so such members
                        // sort ahead of Address1. For example, members Country, City and Extra
                        // come out as Extra, City, Country. OrderBy is stable, so ties keep their
                        // original order.
                        var orderedMembers = field.cf_bp_dataset.member.entity_associated.members.OrderBy(m => m, Comparer<member>.Create((m1, m2) => addrFields.IndexOf(m1.name).CompareTo(addrFields.IndexOf(m2.name)))); // order in the order of Address1,Address2,City,State,Postal,Country
                        foreach (var m in orderedMembers)
                        {
                            // Each address part is its own child element, found by its member id
                            // under the field's element.
                            var memberXpath = $"{xpath}/*[@m_id={m.id}]"; // get the element that has member id equal to the id of this member
                            var node = _routingXml.SelectSingleNode(memberXpath);
                            if(node != null)
                            {
                                hasValues = true;
                            }
                            // A missing part still adds an empty string so positions stay aligned.
                            // For example, without an Address2 node the second value is "".
                            fieldValue.AddValue(node == null ? "" : node.InnerText);
                        }
                        // When no part exists at all, the placeholders are removed so the field
                        // counts as empty and the default fallback below can apply.
                        if(!hasValues)
                        {
                            fieldValue.ClearValues();
                        }
                        fieldValue.isMissingFromSubmittedDraft = !hasValues;
                    } 
                }
                else if (_token.Type == "checkbox")
                {
                    // The list element's "choice" attribute is copied only when it is present and
                    // non-empty.
                    var listNode = _routingXml.SelectSingleNode(xpath);
                    if (listNode != null)
                    {
                        string choiceVal = null;
                        choiceVal = listNode.Attributes["choice"]?.Value;
                        if (!string.IsNullOrEmpty(choiceVal))
                        {
                            fieldValue.Choices = choiceVal;
                        }
                    }
                    // Each child element is named after an option, and an InnerText of "checked"
                    // marks it as selected.
                    var nodeList = _routingXml.SelectNodes(xpath + "/*");
                    if (nodeList != null)
                    {
                        // This is cleared as soon as the list query returns, even when the element
                        // has no children.
                        fieldValue.isMissingFromSubmittedDraft = false;
                        foreach (XmlNode node in nodeList.Cast<XmlNode>().Where(node => node.InnerText == "checked"))
                        {
                            fieldValue.AddValue(node.Name);
                        }
                        // A child named "_other_data" holds the free text typed for the "other"
                        // option.
                        var otherNode = nodeList.Cast<XmlNode>().FirstOrDefault(node => node.Name == "_other_data");
                        if (otherNode != null)
                        {
                            fieldValue.AlternativeValue = otherNode.InnerText;
                        }
                        // With no stored children, the default is converted to option names and
                        // split on commas, e.g. "A,B" becomes two default values. This marks the
                        // default as applied.
                        if (nodeList.Count == 0 && !string.IsNullOrEmpty(defaultVal))
                        {
                            fieldValue.AddValues(ConvertOptionDefaultToFieldValue(defaultVal, _token.Choices, true).Split(','), true); // Generate choice name 
                            isDefaultApplied = true;
                        }
                        else if (nodeList.Count > 0)
                        {
                            // The empty entry is appended after any checked names, so with option
                            // B checked the values become [B, ""].
                            fieldValue.AddValue(""); // need an array to indicate checkbox mapped to empty backend value
                        }
                    }
                }
                else
                {
                    // Every other field type reads the first matching node through the navigator
                    // over the same routing data.
                    XPathNavigator node = _routingXmlNavigator.SelectSingleNode(xpath);
                    if (node != null)
                    {
                        fieldValue.isMissingFromSubmittedDraft = false;
                        // In a draft, a stored value that still equals a keyword default
                        // (current_location, current_date or current_datetime, current_time) is
                        // kept as that keyword and flagged as a default. Display code such as
                        // `GetDateFieldDisplayValue` then resolves it to the current moment
                        // instead of showing the saved text. The date and time cases apply only to
                        // read-only fields.
                        if ((_form.IsDraft && _token.Type == "number" && _token.MemberName == "geoNumber" && defaultVal == "current_location" && node.Value == defaultVal) ||
                            (_form.IsDraft && _token.IsReadOnly && _token.Type == "date" && (defaultVal == "current_date" || defaultVal == "current_datetime") && node.Value == defaultVal) ||
                            (_form.IsDraft && _token.IsReadOnly && _token.Type == "time" && defaultVal == "current_time" && node.Value == defaultVal))
                        {
                            fieldValue.AddValue(defaultVal, true);
                        }
                        else
                        {
                            // time field default will be converted to decimal/double number when saved to backend. here we convert it back when getting field value
                            if (_formMode == FormSetting.Mode.Public && _token.Type == "time")
                            {
                                // An OLE Automation date number is a fraction of a day, so 0.5
                                // becomes 12:00:00 and 0.75 becomes 18:00:00.
                                if (double.TryParse(node.Value, out double timeCellValue))
                                {
                                    fieldValue.AddValue(DateTime.FromOADate(timeCellValue).ToString("HH:mm:ss")); // use static time because this fieldvalue got sent to browser
                                }
                                else
                                {
                                    fieldValue.AddValue(node.Value); // value is already a valid time
                                }
                            }
                            else
                            {                             
                                fieldValue.AddValue(node.Value);
                                var choice = node.GetAttribute("choice", string.Empty); // in xml routing data, attribute "choice" stores the actual selected options' option_name, while node.Value stores the options' displayed names. we store this info here for populating options with display name when editing
                                // GetAttribute returns an empty string when the attribute is
                                // absent, so Choices is then "".
                                fieldValue.Choices = choice;
                                // In lock mode the stored value replaces the payment amount as a
                                // string. The flag is reset so this happens only once per call.
                                if (isPaymentAmountFromRoutingData)
                                {
                                    _defaultFormSettings["paymentAmount"] = node.Value; // the default value is gotten from the routing xml content
                                    isPaymentAmountFromRoutingData = false;
                                }
                            }
                        }                      
                    }
                    else if (!string.IsNullOrEmpty(defaultVal))
                    {
                        // Radio and select defaults are converted to a single option value without
                        // comma splitting, while checkboxes split into several values.
                        if(_token.Type == "radio" || _token.Type == "select")
                        {
                            fieldValue.AddValues(new string[] { ConvertOptionDefaultToFieldValue(defaultVal, _token.Choices, false) }, true);
                        }
                        else
                        {
                            fieldValue.AddValue(defaultVal, true);
                        }
                        isDefaultApplied = true;
                    }
                }
            }

            // Missing-from-draft is forced to false for non-draft forms.
            fieldValue.isMissingFromSubmittedDraft &= _form.IsDraft; // a missing field must belong to incomplete form
            // if not in append mode, then we change fieldvalue data to default value
            if (!_appendFormData)
            {
                if (!fieldValue.HasValue() && !string.IsNullOrEmpty(defaultVal)) // no value passed to assign and token has default value
                {
                    fieldValue.AddValue(defaultVal, true);
                    isDefaultApplied = true;
                }
            }

            // The value is reset only when the field id is in `_autoPopulatedCurrentUser`, the
            // form is not a draft, and IsDefaultValue is false. FieldType and the read-only flag
            // are set afterwards, so they also apply to the fresh empty value.
            if (_autoPopulatedCurrentUser.Contains(_token.FieldId) && !_form.IsDraft && !fieldValue.IsDefaultValue)
            {
                fieldValue = new FieldValue(); // if finalized form doesn't have values in mapped backend field, clear FieldValue so we don't populate current user
            }

            fieldValue.FieldType = _token.Type;

            // Read-only starts from the token setting and can only be tightened below, never
            // relaxed.
            IsElementReadOnly = _token.IsReadOnly;

            // A row whose index is within the stored backend count and that holds stored,
            // non-default data is locked. For example, with a count of 3, row 2 is locked while a
            // new row 4 stays editable. Only the first repeat id is checked, and non-repeated
            // fields never lock here.
            if (_token.IsPreviousDataPreserved && !isDefaultApplied && fieldValue.HasValue() && repeatIds != null && repeatIds.Count > 0 && repeatIds[0] <= storedBackendCountForField)
            {
                IsElementReadOnly = true;
            }

            return fieldValue;
        }

        protected void BuildReadOnlyFields(FieldValue fieldValue, string defaultedValue)
        {
            // The first call stores this FieldValue object itself under the field id; later calls
            // append values to it, so repeated rows of one field accumulate in one entry.
            if (!_fieldsReadonly.ContainsKey(_token.FieldId.ToString()))
            {
                _fieldsReadonly[_token.FieldId.ToString()] = fieldValue;
            }
            else
            {
                _fieldsReadonly[_token.FieldId.ToString()].AddValues(fieldValue.GetValues());
            }

            // A non-null defaulted value is appended after the field's own values.
            if (defaultedValue != null)
            {
                _fieldsReadonly[_token.FieldId.ToString()].AddValue(defaultedValue);
            }
        }
        private string ConstructFieldDescription(string id, string idSuffix)
        {
            string fieldDesc = "";
            // For a geoNumber sub-field, the help ids come from the parent field, built from the
            // parent's id plus idSuffix rather than the given id.
            if (_token.MemberName == "geoNumber")
            {
                var parentField = _form.Fields.FirstOrDefault(f => f.FieldId == _token.ParentFieldId);
                if (parentField != null)
                {
                    fieldDesc += (!string.IsNullOrEmpty(parentField.Helptext) && _token.Type != "custom") ? $"FieldAboveHelp{parentField.FieldId}{idSuffix} " : "";
                    fieldDesc += (!string.IsNullOrEmpty(parentField.SubLabel) && _token.Type != "custom") ? $"FieldBelowHelp{parentField.FieldId}{idSuffix}" : "";
                }
            }
            else
            {
                // Custom fields never get help ids. With both texts and id "12", the result is
                // "FieldAboveHelp12 FieldBelowHelp12".
                fieldDesc += (!string.IsNullOrEmpty(_token.Helptext) && _token.Type != "custom") ? "FieldAboveHelp" + id + " " : "";
                fieldDesc += (!string.IsNullOrEmpty(_token.SubLabel) && _token.Type != "custom") ? "FieldBelowHelp" + id : "";
            }
            // Trim removes the trailing space left when only the above-help text exists.
            fieldDesc = fieldDesc.Trim();
            return fieldDesc;
        }
        protected (string,string) GetDateAndTimeFormat()
        {
            // Split the format into pieces (sometimes it will contain the date and time together)
            string dateFormat = _token.Format;
            string timeFormat = null;
            // For example, "MM/dd/yyyy, h:mm a" gives ("MM/dd/yyyy", "h:mm a"). Pieces after the
            // second are ignored. With no comma the whole format, possibly null, is the date
            // format and the time format is null.
            if (_token.Format != null && _token.Format.Contains(','))
            {
                var pieces = _token.Format.Split(',');
                dateFormat = pieces[0].Trim();
                timeFormat = pieces[1].Trim();
            }
            return (dateFormat, timeFormat);
        }
        protected (string, string) GetMinAndMaxTime(cf_fields field, string timeFormat)
        {
            string minTime = null;
            string maxTime = null;
            // The field must not be null. Without ShowTime both bounds stay null; otherwise the
            // bounds follow the precision and clock style of the time format, and any unrecognised
            // format falls back to the 24-hour bounds with seconds.
            if (field.ShowTime)
            {
                if(string.Equals("h:mm:ss a", timeFormat) || string.Equals("hh:mm:ss a", timeFormat))
                {
                    minTime = "00:00:00 AM";
                    maxTime = "11:59:59 PM";
                }
                else if(string.Equals("h:mm a", timeFormat) || string.Equals("hh:mm a", timeFormat))
                {
                    minTime = "00:00 AM";
                    maxTime = "11:59 PM";
                }
                else if (string.Equals("H:mm", timeFormat) || string.Equals("HH:mm", timeFormat))
                {
                    minTime = "00:00";
                    maxTime = "23:59";
                }
                else
                {
                    minTime = "00:00:00";
                    maxTime = "23:59:59";
                }
            }
            return (minTime, maxTime);
        }
        string GetTimeFormat(string timeFormat)
        {
            // The "a" AM/PM marker of the four 12-hour formats maps to .NET's "tt" specifier. Any
            // other format, including null, is returned unchanged.
            if (string.Equals("h:mm:ss a", timeFormat))
            {
                return "h:mm:ss tt";
            }
            else if (string.Equals("hh:mm:ss a", timeFormat))
            {
                return "hh:mm:ss tt";
            }
            else if (string.Equals("h:mm a", timeFormat))
            {
                return "h:mm tt";
            }
            else if (string.Equals("hh:mm a", timeFormat))
            {
                return "hh:mm tt";
            }
            return timeFormat;
        }
        protected string GetDateFieldDisplayValue(string dateData, cf_fields field, string dateFormat ,string timeFormat, out string time, out string am, out string pm)
        {
            // The outputs start as an empty time with AM selected, which is also what callers get
            // when nothing below parses.
            time = "";
            am = "selected";
            pm = "";
            var displayValue = "";
            // This is the format that is stored in the field.cf_options_fields and routing xml data value 
            var datetimeFormat = "yyyy-MM-dd h:mm:ss tt";
            var dateFormatInvariant = "yyyy-MM-dd";
            // we need ALL DATE vlaues with timestamp, the previous code flow broke applying invariant datetime format
            // and result remining datetimes/utc in graph fields 
            var dateTimeFormatInvariant = "yyyy-MM-dd HH:mm:ss";
            var dateTimeAsStringFormatInvariant = "yyyy-MM-ddTHH:mm:ss.fffffffZ"; // this is ISO8601/CI date time format.
            // The current moment in the process timezone is computed once and used by the
            // current_datetime branch.
            DateTime timezoneConvertedTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", _timezone);
            DateTime parsedValue = default(DateTime);
            var displayDateTime = _CheckIsDateTimeFormat(_token.Format);
            DateTime dateValue = default(DateTime);

            // For current_datetime, the date and time are produced separately: the date through
            // ConvertDatabaseToDisplayFormat and the time into the out parameter. In 12-hour
            // formats the designator is dropped and shown by the am/pm flags. dateValue stays
            // MinValue here, so the flag block at the end does not overwrite these flags.
            if (dateData == "current_datetime")
            {
                dateData = timezoneConvertedTime.ToString(dateFormatInvariant, CultureInfo.InvariantCulture);
                displayValue = ConvertDatabaseToDisplayFormat(dateData, dateFormat, _timezone);
                var onlyTimeFormat = string.Equals("h:mm:ss a", timeFormat) ? "h:mm:ss" : string.Equals("hh:mm:ss a", timeFormat) ? "hh:mm:ss" : string.Equals("h:mm a", timeFormat) ? "h:mm" : "hh:mm";
                time = string.Equals("h:mm:ss a", timeFormat) || string.Equals("hh:mm:ss a", timeFormat) || string.Equals("h:mm a", timeFormat) || string.Equals("hh:mm a", timeFormat) ? timezoneConvertedTime.ToString(onlyTimeFormat) : timezoneConvertedTime.ToString(timeFormat);
                if (string.Equals("h:mm:ss a", timeFormat) || string.Equals("hh:mm:ss a", timeFormat) || string.Equals("h:mm a", timeFormat) || string.Equals("hh:mm a", timeFormat))
                {
                    string amPS = timezoneConvertedTime.ToString("tt", CultureInfo.InvariantCulture);
                    am = amPS == "AM" ? "selected" : "";
                    pm = amPS == "PM" ? "selected" : "";
                }
            }
            else if (dateData == "current_date")
            {
                // current_date formats with the whole token format rather than the split date
                // format, and leaves time empty.
                dateData = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", _timezone).ToString(dateFormatInvariant, CultureInfo.InvariantCulture);
                displayValue = ConvertDatabaseToDisplayFormat(dateData, _token.Format, _timezone);
            }
            else
            {
                // The branches are tried in order, so it matters which comes first. For example,
                // "2024-03-05 14:30:00" keeps its time when ShowTime is set. Without ShowTime it
                // fails the date-only format and reaches the third branch, which keeps only
                // "2024-03-05".
                if (field.ShowTime && DateTime.TryParseExact(dateData, dateTimeFormatInvariant, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                        dateValue = DateTime.ParseExact(dateData, dateTimeFormatInvariant, CultureInfo.InvariantCulture);
                    displayValue = dateValue.ToString(displayDateTime, CultureInfo.InvariantCulture);

                }
                else if (DateTime.TryParseExact(dateData, dateFormatInvariant, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                        dateValue = DateTime.ParseExact(dateData, dateFormatInvariant, CultureInfo.InvariantCulture);
                    displayValue = dateValue.ToString(WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(dateFormat), CultureInfo.InvariantCulture);
                }
                else if (!field.ShowTime && DateTime.TryParseExact(dateData, dateTimeFormatInvariant, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                        dateValue = DateTime.ParseExact(dateData.Split(' ')[0], dateFormatInvariant, CultureInfo.InvariantCulture);
                    displayValue = dateValue.ToString(WebCommonCtrls.DateTimeFormatConverter.ConvertDateTimeToCSVersion(dateFormat), CultureInfo.InvariantCulture);
                }
                else if (field.ShowTime && DateTime.TryParseExact(dateData, datetimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                        // The stored "yyyy-MM-dd h:mm:ss tt" form, such as "2024-03-05 2:30:00
                        // PM", is matched here only with ShowTime; otherwise it falls through to
                        // the loose parse at the end.
                        dateValue = DateTime.ParseExact(dateData, datetimeFormat, CultureInfo.InvariantCulture);
                    displayValue = dateValue.ToString(displayDateTime, CultureInfo.InvariantCulture);
                }
                    // if IS08601/API Date and Time provided, parse as ISO and convert to timezone.
                else if (DateTime.TryParseExact(dateData, dateTimeAsStringFormatInvariant, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                    // An ISO value such as "2024-03-05T22:30:00.0000000Z" is passed through
                    // ToUniversalTime and then converted into _timezone before display.
                    dateValue = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(parsedValue.ToUniversalTime(), "UTC", _timezone);
                    displayValue = dateValue.ToString(displayDateTime, CultureInfo.InvariantCulture);
                }
                    // date time like 31 March 2023 or any invariant parsable datetime 
                else if (DateTime.TryParse(dateData, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedValue))
                {
                        dateValue = DateTime.Parse(dateData, CultureInfo.InvariantCulture);
                    displayValue = dateValue.ToString(displayDateTime, CultureInfo.InvariantCulture);
                }
            }
            // The flags follow the parsed value's hour; a date-only value is midnight and
            // therefore selects AM.
            if(dateValue != DateTime.MinValue)
            {
                string amPS = dateValue.ToString("tt", CultureInfo.InvariantCulture);
                am = amPS == "AM" ? "selected" : "";
                pm = amPS == "PM" ? "selected" : "";
            }

            return displayValue;
        }

        protected string GetTimeFieldDisplayValue(string timeData, out string amSelected, out string pmSelected)
        {
            amSelected = "selected";
            pmSelected = "";
            var timeFormat = "HH:mm:ss";
            DateTime timeValue = default(DateTime);
            bool isParsedTime = false;
            string timeValueToBind;
            // current_time resolves to the current moment in the process timezone.
            if (timeData == "current_time")
            {
                timeValue = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", _timezone);
                isParsedTime = true;
            }
            else if (DateTime.TryParse(timeData, out timeValue))
            {
                DateTime parsedTime = timeValue;
                // The loose parse uses the current culture. If the text also matches "HH:mm:ss"
                // exactly under the invariant culture, that reading replaces it.
                if (DateTime.TryParseExact(timeData, timeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime))
                {
                    timeValue = parsedTime;
                }
                isParsedTime = true;
            }
            // In 12-hour mode the designator is dropped from the text and shown by the flags. For
            // example, 14:05:00 with "h:mm a" gives "2:05" with PM selected, and any unlisted
            // format falls back to "hh:mm".
            if (isParsedTime && string.Equals("12hours", _token.RangeType))
            {
                var onlyTimeFormat = string.Equals("h:mm:ss a", _token.Format) ? "h:mm:ss" : string.Equals("hh:mm:ss a", _token.Format) ? "hh:mm:ss" : string.Equals("h:mm a", _token.Format) ? "h:mm" : "hh:mm";
                var amPM = timeValue.ToString("tt", CultureInfo.InvariantCulture);
                timeValueToBind = timeValue.ToString(onlyTimeFormat);
                amSelected = amPM == "AM" ? "selected" : "";
                pmSelected = amPM == "PM" ? "selected" : "";
            }
            else if (isParsedTime && string.Equals("24hours", _token.RangeType))
            {
                timeValueToBind = timeValue.ToString(_token.Format);
            }
            else
            {
                // Unparseable text, or a range type other than 12hours or 24hours, is returned
                // exactly as given.
                timeValueToBind = timeData;
            }
            return timeValueToBind;
        }
        private string GetPopulatedFieldHiddenInput(string fieldId, Dictionary<string, string> extendedPropsDict)
        {
            // The hidden input is emitted only when the extended properties hold a
            // "PopulatedField" entry for this id, and the stored value is inserted into the markup
            // as is.
            if (extendedPropsDict != null && extendedPropsDict.ContainsKey($"PopulatedField{fieldId}")) {
                return $"<input type=\"hidden\" name=\"PopulatedField{fieldId}\" value=\"{extendedPropsDict["PopulatedField" + fieldId]}\" id=\"PopulatedField{fieldId}\">";
            }

            return "";
        }
        private string GetEmptyFieldHiddenInput(string fieldId)
        {
            string emptyFieldName = $"EmptyField{fieldId}";
            // The empty-field marker is emitted only when `_retainCollection` has an entry under
            // this name.
            if (_retainCollection[emptyFieldName] != null) // Null check since ETempForms were created before EmptyFieldNames were introduced
            {
                return $"<input type='hidden' name='{emptyFieldName}' val='true' id='{emptyFieldName}'>";
            }
            return "";
        }
        private string HideSecureFormData(string jsonData)
        {
            // need to hide some fields that might contain config API or PayPal/Braintree info
            jsonData = Regex.Replace(jsonData, "\"dateUpdated\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            // Each non-greedy pattern removes a key and its value up to the next `,"`, keeping the
            // opening quote of the following key. For example, `"createdby":"x","name"` becomes
            // `"name"`.
            jsonData = Regex.Replace(jsonData, "\"updatedby\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            jsonData = Regex.Replace(jsonData, "\"updatedby_sid\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            jsonData = Regex.Replace(jsonData, "\"createdby\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            jsonData = Regex.Replace(jsonData, "\"createdby_sid\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            jsonData = Regex.Replace(jsonData, "\"dateCreated\":.*?,\"", "\"", RegexOptions.IgnoreCase);
            // The externaldatabase entry is removed up to and including the first `},` after it,
            // with no quote kept.
            jsonData = Regex.Replace(jsonData, "\"externaldatabase\":.*?},", "", RegexOptions.IgnoreCase);

            return jsonData;
        }
        private string JsonString(string jsonData)
        {
            // combine process error and form error list
            // construct json data if its session data has expired (handle .net caching)
            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            // The script is appended to ret only as the last step, so a failure anywhere earlier
            // in the body appends nothing and an empty string is returned.
            WebCommonCtrls.CommonUtility.IgnoreExceptions(() =>
            {
                if (jsonData == null)
                {
                    // When no JSON is given, the custom error message is rebuilt from the process
                    // list (or []) and the form's previous message (or an object with two empty
                    // lists). The old form message is read before it is overwritten.
                    _form.CustomErrorMsg = "{\"process\":" + (string.IsNullOrEmpty(FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByProcessId(_processId).custom_error_msg) ? "[]" : FormsAppContext.Current.BusinessProcessRepository.GetBusinessProcessByProcessId(_processId).custom_error_msg) + ",\"form\":" + (string.IsNullOrEmpty(_form.CustomErrorMsg) ? "{\"disabledProcessErrorList\": [], \"formErrorList\": []}" : _form.CustomErrorMsg) + "}";

                    // Table and collection fields move their tooltip into SubLabel. Document
                    // fields are capped by the global size, e.g. 50 with a global of 20 gives 20,
                    // and a missing size takes the global value.
                    foreach (Field f in _form.Fields)
                    {
                        if (f.Type == "table" || f.Type == "collection")
                        {
                            f.SubLabel = f.ToolTip;
                            f.ToolTip = null;
                        }
                        if (f.Type == "doc")
                        {
                            f.FileMaxSize = f.FileMaxSize.HasValue ? Math.Min(f.FileMaxSize.Value, _globalMaxFileSize) : _globalMaxFileSize;
                        }
                    }
                    jsonData = _form.GenerateJsonData();
                }

                if (jsonData != null)
                {
                    // Formula members are resolved before the audit keys are stripped, so the
                    // stripping also sees the substituted text.
                    jsonData = ReplaceFormulaMembers(jsonData);
                    jsonData = HideSecureFormData(jsonData);
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                // The form settings object and maxId are emitted as script variables only in
                // editing mode.
                var formSettingString = _isEditingMode ? $"; var formSetting = {serializer.Serialize(_defaultFormSettings)};var maxId = {_maxId.ToString()}" : "";
                try
                {
                    // make sure we catch invalid timezone info
                    TimeZoneInfo.FindSystemTimeZoneById(_timezone);
                }
                catch (Exception)
                {
                    // An unknown timezone id surfaces as the Forms TimezoneIsInvalid error instead
                    // of the lookup's own exception.
                    throw LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.TimezoneIsInvalid);
                }
                var processUtcOffset = TimeZoneInfo.FindSystemTimeZoneById(_timezone).GetUtcOffset(DateTime.UtcNow).ToString(); // examples: -08:00:00 or +05:30:00
                // TimeSpan.ToString gives negative offsets a "-" but positive ones no sign, so
                // "05:30:00" becomes "+05:30:00".
                if(!processUtcOffset.StartsWith("-") && !processUtcOffset.StartsWith("+"))
                {
                    processUtcOffset = "+" + processUtcOffset;
                }
                // The offline flag is emitted as the lowercase string 'true' or 'false', and only
                // when the settings contain the key.
                string offlineScript = _defaultFormSettings.ContainsKey("isOfflineEnabled") ? $";var isOfflineEnabled = '{((bool)_defaultFormSettings["isOfflineEnabled"]).ToString().ToLowerInvariant()}';" : "";
                string allowedBlockedFileExtensionsScript = $";var blockedFileExtension = '{NoTranslate.STR_TOKEN_BLOCKED_FILE_EXTENSION}';var allowedFileExtension = '{NoTranslate.STR_TOKEN_ALLOWED_FILE_EXTENSION}';";
                ret.Append($"<script type=\"text/javascript\">var processUtcOffset = '{processUtcOffset}'; var jsonForm = {jsonData}{formSettingString}{offlineScript}{allowedBlockedFileExtensionsScript}</script>");
            });
            return ret.ToString();
        }

        protected string ReplaceFormulaMembers(string jsonData)
        {
            //using single quote may cause the losing quotes issue for the attributes value
            const string placeholder = "@#$UniqueSingleQuote&*";
            // Each `_MEMB(n)` is replaced by the values of every routing node whose m_id is n,
            // converted by the node's type attribute. The match list is taken from the text as it
            // was before the loop, so later matches for an id already replaced find nothing left
            // to replace.
            foreach (var memberFunction in Regex.Matches(jsonData, @"_MEMB\(\d+\)"))
            {
                var memberIdString = Regex.Match(memberFunction.ToString(), @"\d+").Value;
                int memberId = 0;
                if (int.TryParse(memberIdString, out memberId))
                {
                    var nodeList = _routingXml.SelectNodes("//node()[@m_id='" + memberId.ToString() + "']");
                    string replacement = "";

                    foreach (XmlNode xmlNode in nodeList)
                    {
                        var type = xmlNode.Attributes["type"].Value;
                        switch (type)
                        {
                            case "list":
                            case "text":
                                // Text that looks like a plain number is wrapped in LF.f._BN,
                                // otherwise it is quoted. For example, "42" becomes LF.f._BN(42)
                                // and "abc" becomes 'abc'.
                                replacement += !Regex.IsMatch(xmlNode.InnerText, @"^\d+(\.\d+)?$") ? "'" + xmlNode.InnerText.Replace("'", placeholder) + "'," : "LF.f._BN(" + xmlNode.InnerText + "),";
                                break;
                            case "float":
                            case "currency":
                                // A value that fails FormulaNumberLiteral is emptied, so "x"
                                // becomes LF.f._BN().
                                replacement += "LF.f._BN(" + FormulaNumberLiteral(xmlNode.InnerText) + "),";
                                break;
                            case "datetime":
                                if (string.IsNullOrWhiteSpace(xmlNode.InnerText))
                                {
                                    break;
                                }

                                // "2024-03-05" splits into 3 parts and yields a 3-argument DATE.
                                // "2024-03-05 14:30:00" also splits on space and colon into 6
                                // parts and yields a 6-argument DATE.
                                var parts = xmlNode.InnerText.Contains(":") ? xmlNode.InnerText.Split('-', ' ', ':') : xmlNode.InnerText.Split('-'); // the add operator expects dates in the format "YYYY, M, DD, HH, MM, SS" 
                                parts = parts.Select(FormulaNumberLiteral).ToArray();
                                replacement += parts.Length == 3 ? "LF.f.DATE(LF.f._BN(" + parts[0] + "),LF.f._BN(" + parts[1] + "),LF.f._BN(" + parts[2] + "))," : "LF.f.DATE(LF.f._BN(" + parts[0] + "),LF.f._BN(" + parts[1] + "),LF.f._BN(" + parts[2] + "),LF.f._BN(" + parts[3] + "),LF.f._BN(" + parts[4] + "),LF.f._BN(" + parts[5] + ")),";
                                break;
                            case "time":
                                if (!string.IsNullOrWhiteSpace(xmlNode.InnerText))
                                {
                                    // "14:30:00" becomes LF.f.TIME with three wrapped numbers;
                                    // fewer than three parts add nothing.
                                    var time = xmlNode.InnerText.Split(':').Select(FormulaNumberLiteral).ToArray(); // the add opeartor expects time in the format "HH,MM,SS"
                                    if (time.Length >= 3)
                                    {
                                        replacement += "LF.f.TIME(LF.f._BN(" + time[0] + "),LF.f._BN(" + time[1] + "),LF.f._BN(" + time[2] + ")),";
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    // The trailing comma is removed; more than one node yields an array literal,
                    // while a single node stays a bare expression.
                    replacement = replacement.TrimEnd(',');
                    if (nodeList.Count > 1)
                    {
                        replacement = "[" + replacement + "]";
                    }

                    // With no matching nodes the reference is left in the text untouched.
                    if (nodeList.Count > 0)
                    {
                        jsonData = jsonData.Replace($"LF.f._MEMB({memberId.ToString()})", replacement.Replace(@"\", @"\\\\").Replace("\r", "\\\\r").Replace("\n", "\\\\n").Replace("\n", "\\\\n").Replace(placeholder, @"\\'").Replace("\"", "\\\"").Replace("<", "\\u003c"));
                    }
                }

            }
            // Checkbox member references of the forms `_CBMEM(id,'choice')` and
            // `_CCBM(id,'choice')` are handed to `_ReplaceCheckboxMembersInJSON` with the last
            // argument false and true respectively.
            foreach (var member in Regex.Matches(jsonData, @"_CBMEM\(\d+,'\w+'\)"))
            {
                string memberID = Regex.Match(member.ToString(), @"_CBMEM\((\d+),").Groups[1].Value;
                string choice = Regex.Match(member.ToString(), @",'(\w+)'\)").Groups[1].Value;

                _ReplaceCheckboxMembersInJSON(ref jsonData, memberID, choice, false);
            }
            foreach (var member in Regex.Matches(jsonData, @"_CCBM\(\d+,'\w+'\)"))
            {
                string memberID = Regex.Match(member.ToString(), @"_CCBM\((\d+),").Groups[1].Value;
                string choice = Regex.Match(member.ToString(), @",'(\w+)'\)").Groups[1].Value;

                _ReplaceCheckboxMembersInJSON(ref jsonData, memberID, choice, true);
            }
            return jsonData;
        }

        private static string FormulaNumberLiteral(string value)
        {
            // The value is returned unchanged only when it is a single decimal or exponent number,
            // optionally surrounded by whitespace, e.g. "05" or "1e3"; anything else, such as
            // "12abc" or null, becomes "".
            return value != null && Regex.IsMatch(value, @"^\s*[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?\s*$") ? value : "";
        }
    }
}
