/*
 * Builds the HTML for one form field described by _token, picking the markup by the token's Type:
 * text, number, currency, email, long text, rich text, date, time, file upload, select, custom,
 * address, signature, or checkbox/radio. It first works out the field's DOM id and, through
 * ConstructFieldValue, the stored value (sField), whether the back end marks the field read-only,
 * and the XPath to the field's data. It also builds the aria label and description id lists that
 * every case reuses. After the switch it appends hidden inputs for collection retention and
 * populated members, the sub-label, and read-only output through BuildReadOnlyFields. The method
 * also changes shared state: it can set _token.IsReadOnly and _token.FileMaxSize, register
 * attachments in the session, and set sField.AlternativeValue for radio "Other" answers.
 */
using FormsResource.Properties;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using WebCommonCtrls;
using WebCommonCtrls.XML_Extensions;

namespace E_Forms.Classes
{
public partial class FormGenerator
    {
        /// <summary>
        /// idSuffix identifies a repeated or collection instance and is appended to DOM ids outside
        /// editing mode. collectionField is the enclosing collection or matrix field, or null.
        /// storedBackendCountForField is passed through to ConstructFieldValue. extendedPropsDict
        /// is handed to GetPopulatedFieldHiddenInput. isMatrixField adds the matrix question id to
        /// aria-labelledby. The result is the field's HTML string, or only the surrounding labels
        /// and hidden inputs for an unknown type, because the default case adds nothing.
        /// </summary>
        private string GetFieldsHtml(string idSuffix, Field collectionField, int storedBackendCountForField, Dictionary<string, string> extendedPropsDict = null, bool isMatrixField = false)
        {
            // repeatIds stays null for a top-level field. It is only filled when idSuffix carries
            // repeat information, and is then used to locate the right repeated value in
            // ConstructFieldValue.
            List<int> repeatIds = null;
            if (!string.IsNullOrWhiteSpace(idSuffix))
            {
                repeatIds = VariableXPathBuilder.Current.FieldRepeatIdParser(idSuffix);
            }

            // An empty member name stands in for a missing collection. The checks against null
            // further down therefore always pass, because memberName is never null here.
            string memberName = collectionField == null ? "" : collectionField.MemberName;
            string fieldDomId = (_token.FieldId).ToString();
            // For a nullable int with no value, ToString returns an empty string, so with no
            // collection field the parent id becomes "".
            string parentFieldDomId = (collectionField?.FieldId).ToString() ?? "";
            // In editing mode the id stays as the bare FieldId, so every repeat shares it.
            // Elsewhere the suffix makes each repeat unique. For example, FieldId 12 with suffix
            // "_1" gives "12_1", and the input id becomes "Field12_1".
            if (!_isEditingMode)
            {
                fieldDomId += idSuffix;
            }

            StringBuilder sbField = new StringBuilder();

            // This writes to the shared token. The field is treated as read-only for the rest of
            // this call, including the BuildReadOnlyFields step at the end, whenever the form is
            // locked or the field sits in a read-only section.
            if (_isLockMode || _IsCurrentFieldInReadOnlySection)
            {
                _token.IsReadOnly = true;
            }

            String defaultValue = GetTokenDefaultValue(true);
            var field = FindField(_token.FieldId);

            // ConstructFieldValue produces the value holder used by every case. It also returns
            // two outputs: isBackendReadOnly, which drives the readonly, disabled and
            // backend-readonly attributes, and xpathToField, which only the file upload case uses
            // to find existing attachments in _routingXml.
            var sField = ConstructFieldValue(field, repeatIds, defaultValue, storedBackendCountForField, out bool isBackendReadOnly, out string xpathToField);
            // The returned id list feeds aria-describedby. Several cases extend it with the id of
            // a hidden hint span, so it must be built before the switch.
            String fieldDescAriaByIds = ConstructFieldDescription(fieldDomId, idSuffix);
            
            // Custom tokens render their label as raw content and skip both help labels. Other
            // types get the help text above the input, in a label that is focusable only by
            // script.
            if (_token.Type != "custom" && !string.IsNullOrEmpty(_token.Helptext))
            {
                sbField.Append("<label tabindex='-1' class='cf-helptext ab-help' id='FieldAboveHelp" + fieldDomId + "'>" + _token.Helptext + "</label>");
            }

            // These string fragments serve the cases that build HTML by hand (address, signature
            // and the choice "Other" input). The other cases set the same things through the Tag
            // builder.
            string requiredAttribute = _token.IsRequired ? " required='required'" : "";
            string parsleyLegalChar = _isRequestValidated ? " data-parsley-legal-character" : "";
            // The "noborder" class is only visual and follows the token's read-only flag. Real
            // readonly or disabled attributes come from isBackendReadOnly, so a field can look
            // read-only while still being editable.
            string readOnlyStyle = (_token.IsReadOnly & !_isEditingMode) ? " noborder " : "";
            string readOnlyAttr = isBackendReadOnly ? "readonly='true' backend-readonly='true' disabled='disabled'" : "";
            string fieldLabelAriaByIds = string.Empty;
            // Only the select case sets this. It ends up as the select's default value and is
            // passed to BuildReadOnlyFields; every other type passes null.
            string tokenDefaultValue = null;
            switch (_token.Type)
            {
                case "text":
                    {
                        // The datalist id uses the bare FieldId without the suffix, so repeats of
                        // the same field point at the same id.
                        var dataListId = "datalist" + _token.FieldId;
                        // A matrix cell is labelled by both its own label and the matrix row
                        // question, whose id is "q" plus the parent id plus the suffix. For
                        // example, field 12 in matrix 5 with suffix "_1" gives "FieldLabel12_1
                        // q5_1".
                        fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId +" q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                        // The hint span is only referenced when suggestions will actually be
                        // rendered. The condition must match the one that emits the datalist
                        // below, or aria-describedby would point at an id that does not exist.
                        if (_token.Choices != null && _token.Choices != "[]" && !isBackendReadOnly)
                        {
                            fieldDescAriaByIds = fieldDescAriaByIds == "" ? "FieldAutoSuggestText" + fieldDomId : fieldDescAriaByIds + " FieldAutoSuggestText" + fieldDomId;
                        }
                        // The maximum length defaults to 4000 when the token has none. The pattern
                        // is left empty when the stored expression does not pass
                        // IsRegularExpressionValid, so an invalid regex never reaches the browser.
                        // The list attribute is dropped when choices are null, "[]", or the field
                        // is read-only.
                        sbField.Append(new Tag("input").Type("text").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                            .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                            .AddAttribute("aria-describedby", fieldDescAriaByIds)
                            .Class("singleline", readOnlyStyle, LookupSizeClass(_token.Size), _prePopulateList.Contains(_token.FieldId) ? "prepopulate" : "")
                            .Readonly(isBackendReadOnly)
                            .Required(_token.IsRequired)
                            .Maxlength(_token.Length ?? 4000)
                            .Pattern(IsRegularExpressionValid(_token.ValidationPattern) ? _token.ValidationPattern : "")
                            .DefaultValue(defaultValue)
                            .List((_token.Choices == null | _token.Choices == "[]") || isBackendReadOnly ? null : dataListId)
                            .AddAttribute("data-list-focus", "true")
                            .AddAttribute("data-parsley-legal-character", _isRequestValidated)
                            .AddAttribute("allow-qr", _token.AllowQR)
                            .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                            .Value(sField.GetValue())
                            .ValueOrigin(sField.GetValueOrigin())
                            .Selfclose().Output());

                        // Choices is a JSON-like string, and "[]" means no entries. Read-only
                        // fields get no suggestions at all.
                        if (_token.Choices != null && _token.Choices != "[]" && !isBackendReadOnly)
                        {
                            sbField.Append("<datalist id='" + dataListId + "'><select aria-labelledby='" + dataListId + "'>");
                            OptionLabelDictionary[] choices = OptionLabelDictionaryHelper.GetOptionLabelChoices(_token.Choices);

                            // Each element of the choices array is a dictionary. Only keys become
                            // suggestions, so a choice's separate value (if any) is not offered
                            // here.
                            for (var i = 0; i < choices.Length; i++)
                            {
                                foreach (var item in choices[i])
                                {
                                    sbField.Append(new Tag("option").Value(item.Key).Selfclose().Output());
                                }
                            }

                            sbField.Append("</select></datalist>");
                            // This hidden span is what the aria-describedby reference added above
                            // points to. Screen readers announce it; sighted users never see it.
                            sbField.Append("<span id=\"FieldAutoSuggestText" + fieldDomId + "\" style=\"display:none;\">This field has auto suggestions, use up and down arrows to review and enter to select.</span>");
                        }

                        break;
                    }
                case "number":
                    {
                        // For geo coordinates, the label belongs to the parent location field, so
                        // both the latitude and longitude inputs are labelled by the parent's id
                        // plus the suffix rather than their own.
                        fieldLabelAriaByIds = "FieldLabel" + (_token.MemberName == "geoNumber" ? $"{_token.ParentFieldId}{idSuffix}" : fieldDomId);
                        if (isMatrixField)
                        {
                            fieldLabelAriaByIds += " q" + parentFieldDomId + idSuffix;
                        }

                        // Digits-only tokens get the "digits" class instead of "number". The min
                        // and max attributes are empty strings when no range is set. For geo
                        // fields, a RangeMin of -90 marks the input as latitude; anything else is
                        // treated as longitude. Boolean flags are written in lower case, so
                        // MaxDecimalPlaces of 0 gives decimal-disabled="true", and an enabled
                        // separator gives separator-disabled="false".
                        sbField.Append(new Tag("input").Type("text").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                           .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                           .AddAttribute("aria-describedby", fieldDescAriaByIds)
                            .Class(
                                _token.IsDigits ? "digits" : "number",
                                readOnlyStyle,
                                LookupSizeClass(_token.Size)
                           )
                           .Readonly(isBackendReadOnly)
                           .Required(_token.IsRequired)
                           .Maxlength(_token.Length ?? 4000)
                           .Min(_token.RangeMin == null ? "" : _token.RangeMin.ToString())
                           .Max(_token.RangeMax == null ? "" : _token.RangeMax.ToString())
                           .DefaultValue(defaultValue)
                           .Value(sField.GetValue())
                           .ValueOrigin(sField.GetValueOrigin())
                           .CustomAttr("data-val", sField.GetValue())
                           .CustomAttr("placeholder", memberName.ToString() == "geoNumber" ? (_token.RangeMin == -90 ? Resources.STR_LATITUDE : Resources.STR_LONGITUDE) : "")
                            .CustomAttr(memberName.ToString() == "geoNumber" ? "geo-title" : "", memberName.ToString() == "geoNumber" ? (_token.RangeMin == -90 ? "latitude" : "longitude") : "")
                           .CustomAttr("decimal-disabled", (_token.MaxDecimalPlaces == 0).ToString().ToLower())
                           .CustomAttr("separator-disabled", (!_token.IsSeparatorEnabled).ToString().ToLower())
                           .CustomAttr("data-parsley-valid-format", "number")
                           .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                           .AddAttribute("allow-qr", _token.AllowQR)
                           .Selfclose().Output());
                    }
                    break;
                case "currency":
                    {
                        // The currency input is framed by two empty spans, one before and one
                        // after, as the existing comments describe. This means the output has
                        // three sibling elements, not just one.
                        fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                        //left is a space anchor for cut-off currency for currency number fields
                        sbField.Append(new Tag("span").Class("margin-end").Close().EndTag("span").Output());
                        // Like the number case, the raw value is also copied into data-val. The
                        // currency format is written via ToString, so it appears as whatever that
                        // type prints.
                        sbField.Append(new Tag("input").Type("text").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                           .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                           .AddAttribute("aria-describedby", fieldDescAriaByIds)
                           .Class("number", "currency", readOnlyStyle, LookupSizeClass(_token.Size))
                           .Readonly(isBackendReadOnly)
                           .Required(_token.IsRequired)
                           .Maxlength(_token.Length ?? 4000)
                           .Value(sField.GetValue())
                           .ValueOrigin(sField.GetValueOrigin())
                           .DefaultValue(defaultValue)
                           .CustomAttr("data-val", sField.GetValue())
                           .CustomAttr("currencyFormat", (_token.CurrencyFormat).ToString())
                           .CustomAttr("separator-disabled", (!_token.IsSeparatorEnabled).ToString().ToLower())
                           .CustomAttr("data-parsley-valid-format", "number")
                           .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                           .Selfclose().Output());
                        // right is a space anchor for cut-off currency for currency number fields
                        sbField.Append(new Tag("span").AddAttribute("aria-hidden","true").Class("currencyfix").Close().EndTag("span").Output());
                    }
                    break;
                case "email":
                    // The email case only differs from plain text in its type, its class, and the
                    // data-parsley-email attribute. It has no datalist and no pattern.
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                    sbField.Append(new Tag("input").Type("email").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                           .Class("email", readOnlyStyle, LookupSizeClass(_token.Size))
                           .AddAttribute("data-parsley-legal-character", _isRequestValidated)
                           .AddAttribute("data-parsley-email")
                           .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                           .AddAttribute("aria-describedby", fieldDescAriaByIds)
                           .Readonly(isBackendReadOnly)
                           .Required(_token.IsRequired)
                           .Maxlength(_token.Length ?? 4000)
                           .ValueOrigin(sField.GetValueOrigin())
                           .DefaultValue(defaultValue)
                           .Value(sField.GetValue())
                           .Selfclose().Output());
                    break;
                case "longtext":
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                    // A zero column count falls back to 40 and a zero row count to 3. Unlike the
                    // other cases, the size class is looked up from the column count rather than
                    // _token.Size.
                    int? longtextCols = _token.Cols != 0 ? _token.Cols : 40;
                    int? longtextRows = _token.Rows != 0 ? _token.Rows : 3;

                    // Maxlength receives the raw Length with no default. The stored value is
                    // written as the element's text content between the opening and closing
                    // textarea tags, not as a value attribute.
                    sbField.Append(new Tag("textarea").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                          .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                          .AddAttribute("aria-describedby", fieldDescAriaByIds)
                           .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                           .Class(readOnlyStyle, LookupSizeClass(longtextCols))
                           .AddAttribute("data-parsley-legal-character", _isRequestValidated)
                           .Readonly(isBackendReadOnly)
                           .Required(_token.IsRequired)
                           .Rows(longtextRows)
                           .Maxlength(_token.Length)
                           .ValueOrigin(sField.GetValueOrigin())
                           .DefaultValue(defaultValue)
                           .Close()
                           .Text(sField.GetValue())
                           .EndTag("textarea")
                           .Output());
                    break;
                case "richtext":

                    // The Rows setting is reused as the editor height in pixels, with 15 used when
                    // it is zero. For example, Rows 200 gives "height:200px".
                    int? LongTextRowsInPixel = _token.Rows == 0 ? 15 : _token.Rows;
                    // The "panel" class is only kept for editable rich text. The back-end
                    // read-only variant drops it.
                    string[] classses = new string[] { readOnlyStyle, LookupSizeClass(_token.Size), "cf-rich-text", "panel" };
                    if (isBackendReadOnly)
                    {
                        classses = new string[] { readOnlyStyle, LookupSizeClass(_token.Size), "cf-rich-text" };
                    }
                    // This changes the shared token, so the data-parsley-file-size attribute below
                    // is always "1" for rich text. The token keeps that value after this method
                    // returns.
                    _token.FileMaxSize = 1;
                    // The outer container is opened with Close and no end tag. It stays open until
                    // the two closing tags appended after the stored value.
                    sbField.Append(new Tag("div").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                           .Class(classses)
                           .Readonly(isBackendReadOnly)
                           .Required(_token.IsRequired)
                           .CustomAttr("data-parsley-file-size", _token.FileMaxSize.ToString())
                           .CustomAttr("data-parsley-valid-file", "true")
                           .CustomAttr("data-parsley-validate-if-empty", "true")
                           .Maxlength(_token.Length ?? 1048576)
                           .Type("richtext")
                           .Close()
                           .Output());
                    // The toolbar is closed right away by the following "</div>". Its data-target
                    // points to the editor div created next, through the matching
                    // "RTFEditor-Field" id.
                    if (!isBackendReadOnly)
                    {
                        sbField.Append(new Tag("div").Id("RTFToolbar-Field" + fieldDomId)
                           .Class("rtoolbar", "editor-toolbar", "col-xs-12")
                           .CustomAttr("data-role", "editor-toolbar")
                           .CustomAttr("data-target", "#RTFEditor-Field" + fieldDomId)
                           .Close()
                           .Output()); sbField.Append("</div>");
                    }
                    // Only the editable editor gets the class and the pixel height. The read-only
                    // editor is a bare div with the same id, so client code finds it either way.
                    if (!isBackendReadOnly)
                    {
                        sbField.Append(new Tag("div").Id("RTFEditor-Field" + fieldDomId).Name("RTFEditor" + fieldDomId)
                           .Class("rich-text-editor")
                           .CustomAttr("style", "height:" + LongTextRowsInPixel + "px")
                           .Type("richtext")
                           .ValueOrigin(sField.GetValueOrigin())
                           .DefaultValue(defaultValue)
                           .Close()
                           .Output());
                    }
                    else
                    {
                        sbField.Append(new Tag("div").Id("RTFEditor-Field" + fieldDomId).Name("RTFEditor" + fieldDomId)
                          .Type("richtext")
                          .ValueOrigin(sField.GetValueOrigin())
                          .DefaultValue(defaultValue)
                          .Close()
                           .Output());
                    }
                    // The stored value is appended as markup inside the still-open editor div. The
                    // next append then closes the editor and the outer container in that order.
                    sbField.Append(sField.GetValue());
                    sbField.Append(" </div> </div>");
                    break;
                case "date":
                    // fieldDefaultValue holds the raw stored value. It is kept apart from the
                    // formatted display values below and is written to altval.
                    string fieldDefaultValue = sField.GetValue();

                    var (dateFormatFromField, timeFormat) = GetDateAndTimeFormat();

                    var (minTimeValue, maxTimeValue) = GetMinAndMaxTime(field, timeFormat);

                    String displayDateVal = "";

                    var dateFieldDisplayValue = "";
                    var displayTimeVal = "";
                    // These starting values only survive when the display value is not computed,
                    // which happens in the captured-at-submission branches. In that case the AM
                    // option keeps "selected" and PM gets nothing.
                    var ampm = "selected";
                    var selected = "";

                    // When the stored value is the "current_date" marker, the field is back-end
                    // read-only and no typed formula applies, a note says the date will be
                    // captured on submission. The inputs below are still rendered, but with empty
                    // display values.
                    if (fieldDefaultValue == "current_date" && isBackendReadOnly && field.field_typed_formula == null)
                    {
                        sbField.Append("<span class='date-submission'>" + Resources.STR_DATE_CAPTURED_SUBMISSION + "</span>");
                    }
                    else if (fieldDefaultValue == "current_datetime" && isBackendReadOnly && field.field_typed_formula == null)
                    {
                        sbField.Append("<span class='date-submission'>" + Resources.STR_DATETIME_CAPTURED_SUBMISSION + "</span>");
                    }
                    else
                    {
                        // GetDateFieldDisplayValue also fills in the time text and the AM/PM
                        // selection strings, which the time picker and the 12-hour dropdown use
                        // further down.
                        dateFieldDisplayValue = GetDateFieldDisplayValue(fieldDefaultValue, field, dateFormatFromField, timeFormat, out displayTimeVal, out ampm, out selected);
                        displayDateVal = dateFieldDisplayValue.ToString();

                        // If the formatted value contains a space, the part before it becomes the
                        // date text and the part after it becomes the time text. This overrides
                        // the time produced by GetDateFieldDisplayValue. A value with no space is
                        // used entirely as the date.
                        var dateFieldValue = displayDateVal.Split(' ');
                        if (dateFieldValue.Length != 1)
                        {
                            displayDateVal = dateFieldValue[0];
                            displayTimeVal = dateFieldValue[1];
                        }                        
                    }

                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                    

                    // start date field
                    sbField.Append("<div class='cf-date-field-date'>");
                    // The min and max are years, computed as the current year plus the range
                    // offset. For example, RangeMin -5 and RangeMax 5 allow a span from five years
                    // before to five years after the current year. The moment-style pattern is
                    // converted from the field's date format for the client-side calendar.
                    sbField.Append(new Tag("input").Type("text").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                                .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                                .AddAttribute("aria-describedby", fieldDescAriaByIds)
                                .Class("cf-small calendar", LookupSizeClass(_token.Size), readOnlyStyle)
                                .Readonly(isBackendReadOnly)
                                .Required(_token.IsRequired)
                                .Min(_token.RangeMin == null ? "" : (DateTime.Now.Year + _token.RangeMin.Value).ToString(CultureInfo.InvariantCulture))
                                .Max(_token.RangeMax == null ? "" : (DateTime.Now.Year + _token.RangeMax.Value).ToString(CultureInfo.InvariantCulture))
                                .AddAttribute("momentPattern", DateTimeFormatConverter.ConvertDateTimeToMomentVersion(dateFormatFromField))
                                .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                                .DefaultValue(defaultValue)

                                .Value(displayDateVal)
                                .ValueOrigin(sField.GetValueOrigin())
                                .AddAttribute("altval", fieldDefaultValue)
                                .CustomAttr("data-parsley-valid-format", "date")
                                .Selfclose().Output());
                    // The date type appends its hidden inputs here, inside the date wrapper. The
                    // shared block after the switch skips the date type so these are not added
                    // twice.
                    if (_retainCollection != null)
                    {
                        sbField.Append(GetEmptyFieldHiddenInput(fieldDomId));
                    }

                    if (memberName != null)
                    {
                        sbField.Append(GetPopulatedFieldHiddenInput(fieldDomId, extendedPropsDict));
                    }
                    sbField.Append("</div>");
                    //end data field

                    if (!field.ShowTime)
                    {
                        break;
                    }

                    // The time picker hint span id is added only now. It therefore appears in the
                    // time input's aria-describedby list but not in the date input's, which was
                    // already written.
                    fieldDescAriaByIds = fieldDescAriaByIds == "" ? "FieldAutoSuggestText" + fieldDomId : fieldDescAriaByIds + " FieldAutoSuggestText" + fieldDomId;

                    // start time field
                    sbField.Append("<div class='cf-date-field-time'>");
                    // The time input takes its id and name from the "DateTimeField" prefix. It
                    // shares the date's label ids and gets its min and max from GetMinAndMaxTime
                    // for the same field and time format.
                    sbField.Append(new Tag("input").Type("text").Id("DateTimeField" + fieldDomId).Name("DateTimeField" + fieldDomId)
                        .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                        .AddAttribute("aria-describedby", fieldDescAriaByIds)
                        .Class("cf-small hasTimePicker", LookupSizeClass(_token.Size), readOnlyStyle)
                        .Readonly(isBackendReadOnly)
                        .Required(_token.IsRequired)
                        .Min(minTimeValue)
                        .Max(maxTimeValue)
                        .AddAttribute("timepattern", timeFormat)
                        .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                        .DefaultValue(defaultValue)
                        .Value(displayTimeVal)
                        .ValueOrigin(sField.GetValueOrigin())
                        .AddAttribute("altval", sField.GetValue())
                        .List("timePickerDatalist" + _token.FieldId)
                        .CustomAttr("data-parsley-valid-format", "time")
                        .Selfclose().Output());

                    // Only these four 12-hour patterns get the AM/PM selector. The ampm and
                    // selected strings go right after each option's value attribute to mark which
                    // one starts selected.
                    if (String.Equals("h:mm:ss a", timeFormat) || String.Equals("hh:mm:ss a", timeFormat) || String.Equals("h:mm a", timeFormat) || String.Equals("hh:mm a", timeFormat))
                    {
                        // At size 75 the selector is styled as its own block with a small vertical
                        // margin.
                        string TimeFormatDropDownStyle = _token.Size == 75 ? "style =\"margin: 3px 0;display: block;\"" : "";
                        string disabled = isBackendReadOnly ? "readonly='true' backend-readonly='true' " : "";
                        sbField.Append("<select id=\"DateTime12Field" + fieldDomId + "_TimeFormatDropdownField\" " +
                                    $"name=\"DateTime12Field{fieldDomId}_TimeFormatDropdownField\" " +
                                    $"{TimeFormatDropDownStyle} " +
                                    "class=\"timepicker-type-dropdown \"" + disabled + ">" +
                                   $"<option value='am'{ampm}>" + Resources.STR_AM + "</option>" +
                                    $"<option value='pm'{selected}>" + Resources.STR_PM + "</option>" +
                               "</select>");
                    }

                    sbField.Append("<p class='screen-reader-legend'></p>");
                    sbField.Append("<span id=\"FieldAutoSuggestText" + fieldDomId + "\" style=\"display:none;\">This field has time picker, use up and down arrows to review and enter to select.</span>");
                    sbField.Append("</div>"); // End time field

                    break;
                case "time":
                    // The time case mirrors the date case's time part but uses "Field" ids and
                    // checks the token's Format instead of the date's time format.
                    var fieldDefaultValuePart1 = sField.GetValue();
                    var dayTimePickerDropDownDisplayVal = "selected";
                    var selectPmValue = "";
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                    // For the "current_time" marker on a back-end read-only field with no typed
                    // formula, only a captured-at-submission note is shown, and the displayed
                    // value stays as the marker. Otherwise GetTimeFieldDisplayValue converts the
                    // value and supplies the AM/PM selection strings.
                    if (fieldDefaultValuePart1 == "current_time" && isBackendReadOnly != false && field.field_typed_formula == null)
                    {
                        sbField.Append("<span class='time-submission'>" + Resources.STR_TIME_CAPTURED_SUBMISSION + "</span>");
                    }
                    else
                    {
                        fieldDefaultValuePart1 = GetTimeFieldDisplayValue(fieldDefaultValuePart1, out dayTimePickerDropDownDisplayVal, out selectPmValue);
                    }
                    // RangeMin and RangeMax are minutes after midnight. For example, 90 becomes
                    // "01:30:00", and 1020 becomes "17:00:00". A null range stays null so each
                    // branch below can fall back to a full-day bound.
                    string formatedRangeMin = _token.RangeMin == null ? null : TimeSpan.FromMinutes((double)_token.RangeMin).ToString(@"hh\:mm\:ss");
                    string formatedRangeMax = _token.RangeMax == null ? null : TimeSpan.FromMinutes((double)_token.RangeMax).ToString(@"hh\:mm\:ss");
                    string timeDisplayFormat = GetTimeFormat(_token.Format);
                    string clientFormatedRangeMin;
                    string clientFormatedRangeMax;
                    
                    // Each format family gets its own default bounds covering the whole day in
                    // that notation. A set bound is parsed back from the 24-hour string and
                    // reformatted with timeDisplayFormat, so the client compares values in the
                    // same notation it shows.
                    if (String.Equals("h:mm:ss a", _token.Format) || String.Equals("hh:mm:ss a", _token.Format))
                    {
                        clientFormatedRangeMin = formatedRangeMin == null ? $"00:00:00 AM" : DateTime.ParseExact(formatedRangeMin, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                        clientFormatedRangeMax = formatedRangeMax == null ? $"11:59:59 PM" : DateTime.ParseExact(formatedRangeMax, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                    }
                    else if (String.Equals("h:mm a", _token.Format) || String.Equals("hh:mm a", _token.Format))
                    {
                        clientFormatedRangeMin = formatedRangeMin == null ? $"00:00 AM" : DateTime.ParseExact(formatedRangeMin, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                        clientFormatedRangeMax = formatedRangeMax == null ? $"11:59 PM" : DateTime.ParseExact(formatedRangeMax, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                    }
                    else if (String.Equals("H:mm", _token.Format) || String.Equals("HH:mm", _token.Format))
                    {
                        clientFormatedRangeMin = formatedRangeMin == null ? $"00:00" : DateTime.ParseExact(formatedRangeMin, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                        clientFormatedRangeMax = formatedRangeMax == null ? $"23:59" : DateTime.ParseExact(formatedRangeMax, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        clientFormatedRangeMin = formatedRangeMin == null ? $"00:00:00" : DateTime.ParseExact(formatedRangeMin, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                        clientFormatedRangeMax = formatedRangeMax == null ? $"23:59:59" : DateTime.ParseExact(formatedRangeMax, "HH:mm:ss", CultureInfo.InvariantCulture).ToString(timeDisplayFormat, CultureInfo.InvariantCulture);
                    }

                    // As in the date case, the time picker hint span is added to the description
                    // list before the input is built, so this input refers to it.
                    fieldDescAriaByIds = fieldDescAriaByIds == "" ? "FieldAutoSuggestText" + fieldDomId : fieldDescAriaByIds + " FieldAutoSuggestText" + fieldDomId;

                    // start time field
                    sbField.Append(new Tag("input").Type("text").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                        .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                        .AddAttribute("aria-describedby", fieldDescAriaByIds)
                        .Class("cf-small hasTimePicker", LookupSizeClass(_token.Size), readOnlyStyle)
                        .Readonly(isBackendReadOnly)
                        .Required(_token.IsRequired)
                        .Min(clientFormatedRangeMin)
                        .Max(clientFormatedRangeMax)
                        .AddAttribute("timepattern", _token.Format)
                        .AddAttribute("prev-data-unsubmitted", sField.isMissingFromSubmittedDraft ? "true" : "")
                        .DefaultValue(defaultValue)
                        .Value(fieldDefaultValuePart1)
                        .AddAttribute("altval", sField.GetValue())
                        .ValueOrigin(sField.GetValueOrigin())
                        .CustomAttr("data-parsley-valid-format", "time")
                        .Selfclose().Output());

                    // The AM/PM selector here depends on RangeType being "12hours", not on the
                    // format string. Its id starts with "Field" rather than the date case's
                    // "DateTime12Field".
                    if (String.Equals(_token.RangeType, "12hours"))
                    {
                        string disabled = isBackendReadOnly ? "readonly='true' backend-readonly='true' " : "";
                        sbField.Append("<select id=\"Field" + fieldDomId + "_TimeFormatDropdownField\" " +
                                       $"name=\"Field{fieldDomId}_TimeFormatDropdownField\" " +
                                       "class=\"timepicker-type-dropdown\"" + disabled + ">" +
                                       $"<option value='am'{dayTimePickerDropDownDisplayVal}>" + Resources.STR_AM + "</option>" +
                                       $"<option value='pm'{selectPmValue}>" + Resources.STR_PM + "</option>" +
                                       "</select>");
                    }

                    sbField.Append("<p class='screen-reader-legend'></p>");
                    sbField.Append("<span id=\"FieldAutoSuggestText" + fieldDomId + "\" style=\"display:none;\">This field has time picker, use up and down arrows to review and enter to select.</span>");
                    break;
                case "doc":
                    StringBuilder sbFileFieldEntry = new StringBuilder();
                    // This reuses IsAllowOther for file uploads. Further down it decides whether
                    // image or PDF previews are rendered.
                    bool othrEnabled = _token.IsAllowOther;
                    
                    // With RangeMin 1, the preview width is a pixel value from RangeMax, or 200
                    // when RangeMax is null. Any other RangeMin is a percentage. For example,
                    // RangeMin 50 gives "50%".
                    string fileUploadMaxwidth = _token.RangeMin == 1? (_token.RangeMax != null? _token.RangeMax.ToString():200.ToString()) : (_token.RangeMin.ToString() + "%");

                    // Existing attachments are only looked up when there is stored data to show: a
                    // routing instance, a draft form, or a submission.
                    if (_routingInstanceId != 0 || _form.IsDraft || _submission != null)
                    {
                        XmlNodeList nodeList = _routingXml.SelectNodes(xpathToField + "/*");
                        if (nodeList != null)
                        {
                            // These are template rows with empty placeholders, such as title="",
                            // href="" and value="". Each attachment gets a copy, and the
                            // placeholders are filled in by exact string replacements. Any edit to
                            // the templates must keep every searched substring identical, or the
                            // replacements below stop matching.
                            string filePreviewRow = "<tr><td class=\"imgPreview\" colspan=\"3\"><div style=\"width:100%; overflow:auto;\"><div style=\"\"><img src=\"\" width=\"\" class=\"previewImage\" style=\"display:block; margin:auto;\"/></div></div></td></tr>";
                            string fileEntryRow = "<tr class=\"file\"><td><a title=\"\" href=\"\" target=\"_blank\" class=\"filename ellipsis\"></a></td><td><div title=\"\"></div><input id=\"File_Field\" name=\"File_Field\" value=\"\" type=\"hidden\" /></td><td class=\"delCell\" style=\"text-align:right;\"><a aid=\"\" title=\"\" href=\"javascript: void(0)\" class=\"file-del selectable lfi-times\">&times;</a></td></tr>" +
                                            filePreviewRow;

                            foreach (XmlNode childNode in nodeList)
                            {
                                StringBuilder sbFileSubField = new StringBuilder();

                                var filename = childNode.InnerText;
                                // The extension is the text after the last dot, lower-cased. For
                                // example, "Scan.PDF" gives "pdf", and a name with no dot gives
                                // "".
                                var fileExtension = filename.LastIndexOf('.') >= 0 ? filename.Substring(filename.LastIndexOf('.')).ToLowerInvariant().Trim('.') : "";
                                bool imageExtension = imgExtension.Contains(fileExtension);
                                // Child nodes without an attachment_id attribute produce no row at
                                // all.
                                if (childNode.Attributes["attachment_id"] != null)
                                {
                                    // Registering the attachment in the session returns the id
                                    // used in the download URL, the hidden input value and the
                                    // delete link. The per-field count is bumped once for each
                                    // attachment rendered.
                                    var ssAtt = SessionVariables.Get(this.UniqueId, _Identity);
                                    var attachId = ssAtt.Attachments.AddAttach(childNode.Attributes["attachment_id"].Value);
                                    ssAtt.FieldAttCount.AddAttachmentCount(this.UniqueId, fieldDomId); // onload count attachment, for later on update
                                    string url = HttpContext.Current.Request.ApplicationPath + "/";
                                    var urlDownload = url + "handlers/downloadattachment.ashx?req=DownLoad&aid=" + attachId.ToString() + "&authkey=" + this.UniqueId;
                                    bool isAndroid = HttpContext.Current.Request.UserAgent.Contains("Android");
                                    string fileSizeUnit;
                                    var fileSize = StringFormatter.FormatFileSize(childNode.Attributes["length"].Value, out fileSizeUnit);
                                    sbFileSubField.Append(fileEntryRow);

                                    // Downloads are hidden when the flag is set, or outside
                                    // preview mode for an anonymous user when public download is
                                    // turned off.
                                    bool isDownloadDisabled = _hideDownloadUrl || (_formMode != FormsModel.SharedContracts.FormSetting.Mode.Preview && !_isUserAuthenticated && !_isPublicUserDownloadEnabled);

                                    if (isDownloadDisabled)
                                    {
                                        // When downloads are disabled, the anchor is rewritten as
                                        // a div that shows the encoded file name. This is done in
                                        // two replacements: one for the opening tag and one for
                                        // the closing "></a>".
                                        sbFileSubField.Replace("a title=\"\" href=\"\"", "div title=\"" + HttpUtility.HtmlEncode(filename) + "\"");
                                        sbFileSubField.Replace("></a>", ">" + HttpUtility.HtmlEncode(filename) + "</div>");
                                    }
                                    else if (childNode.Attributes["attachment_id"].Value == "-1")
                                    {
                                        // Attachment has been partial deleted.
                                        sbFileSubField.Replace("a title=\"\" href=\"\"", "div title=\"" + Resources.STR_FILE_PARTIAL_DELETED + "\" class=\"archived\"");
                                        sbFileSubField.Replace("></a>", ">" + HttpUtility.HtmlEncode(filename) + "</div>");
                                    }
                                    else
                                    {
                                        // The normal path keeps the anchor and fills in its
                                        // encoded title and download URL. The "-1" attachment id
                                        // branch above shows a div with an archived class instead.
                                        sbFileSubField.Replace("title=\"\" href=\"\"", "title=\"" + HttpUtility.HtmlEncode(filename) + "\" href=\"" + urlDownload + "\"");
                                       
                                         sbFileSubField.Replace("></a>", ">" + HttpUtility.HtmlEncode(filename) + "</a>");
                                    }

                                    // An empty unit means FormatFileSize produced display text,
                                    // which is shown directly. Otherwise an empty div carries the
                                    // unit, the formatted size and the raw byte length as
                                    // attributes.
                                    if (fileSizeUnit == "")
                                    {
                                        sbFileSubField.Replace("<div title=\"\"></div>", "<div title=\"" + fileSize + "\">" + fileSize + "</div>");
                                    }
                                    else
                                    {
                                        sbFileSubField.Replace("<div title=\"\"></div>", "<div class=\"fileUploadSize\" fsize=\"" + fileSizeUnit + "\" res=\"" + fileSize + "\" sizeInByte=\"" + childNode.Attributes["length"].Value + "\"></div>");
                                    }

                                    // The hidden input is renamed per field and carries the
                                    // session attachment id, so posting the form sends the list of
                                    // kept attachments under "File_Field" plus the DOM id.
                                    sbFileSubField.Replace("id=\"File_Field\" name=\"File_Field\" value=\"\"", "id=\"File_Field" + fieldDomId + "\" name=\"File_Field" + fieldDomId + "\" value=\"" + attachId.ToString() + "\"");
                                    // A preview is only kept for image-type extensions when
                                    // IsAllowOther is on. PDF and TIFF files get no preview on
                                    // Android user agents.
                                    if (othrEnabled && imageExtension && !(fileExtension == "pdf" && isAndroid) && !(fileExtension.Contains("tif") && isAndroid))
                                    {
                                        if (isDownloadDisabled)
                                        {
                                            // When downloads are blocked, the preview row is
                                            // dropped in lock mode and replaced with a no-preview
                                            // message otherwise.
                                            string replacementstr = _isLockMode ? "" : $"<tr><td colspan=\"3\"><div style=\"width:100%; overflow:auto;\">{Resources.STR_NO_PREVIEW_DRAFTS_PUBLIC_USER}</div></td></tr>";

                                            sbFileSubField.Replace(filePreviewRow, replacementstr);
                                        }
                                        else
                                        {
                                            string calimgHeight = "";
                                            // PDFs are embedded instead of shown as an img, and
                                            // need an explicit height. For a percentage width, the
                                            // height is form_width × 0.0085 × RangeMin; for
                                            // example, 800 × 0.0085 × 50 = 340. For a pixel width,
                                            // it is width × 11 / 8.5; for example, 200 gives about
                                            // 258.8.
                                            if (fileExtension == "pdf")
                                            {
                                                sbFileSubField.Replace("<img", "<embed type=\"application/pdf\"");

                                                if (fileUploadMaxwidth.Contains('%'))
                                                {
                                                    calimgHeight = ((_FormEntity.form_width * 0.0085) * _token.RangeMin).ToString();
                                                }
                                                else
                                                {
                                                    calimgHeight = (Convert.ToDouble(fileUploadMaxwidth) * 11 / 8.5).ToString();
                                                }

                                                // The added fragment asks the PDF viewer to hide its
                                                // toolbar, navigation panes and scrollbar. It only
                                                // affects the preview source set below, since the
                                                // link was already filled in earlier.
                                                urlDownload += "#toolbar=0&navpanes=0&scrollbar=0\"";

                                            }
                                            sbFileSubField.Replace("style=\"\"", "style=\"margin:auto;\"");
                                            // The preview image gets the download URL, the
                                            // computed width and, for PDFs only, a height. For
                                            // images the height attribute stays empty.
                                            sbFileSubField.Replace("src=\"\" width=\"\"", "src=\"" + urlDownload + "\" width=\"" + fileUploadMaxwidth + "\" height=\"" + calimgHeight + "\" alt=\"\"");
                                        }
                                    }
                                    else
                                    {
                                        string replacementstr = "";
                                        sbFileSubField.Replace(filePreviewRow, replacementstr);
                                    }

                                    // Locked or back-end read-only fields lose the delete cell.
                                    // The preview row's colspan drops from 3 to 2 so it still
                                    // spans the remaining cells.
                                    if (_isLockMode | isBackendReadOnly)
                                    {
                                        sbFileSubField.Replace("<td class=\"delCell\" style=\"text-align:right;\"><a aid=\"\" title=\"\" href=\"javascript: void(0)\" class=\"file-del selectable lfi-times\">&times;</a></td>", "");
                                        sbFileSubField.Replace("colspan=\"3\"", "colspan=\"2\"");
                                    }
                                    else
                                    {
                                        // The delete link carries the session attachment id so
                                        // client code can tell which file to remove.
                                        sbFileSubField.Replace("aid=\"\" title=\"\"", "aid=\"" + attachId.ToString() + "\" title=\"" + Resources.STR_BTN_DELETE + "\"");
                                    }

                                    sbFileFieldEntry.Append(sbFileSubField);
                                }
                            }
                        }
                    }
                    // The upload button and its wrapper div only exist outside lock mode. In lock
                    // mode the case breaks before the wrapper's closing tag, so the open and close
                    // stay paired.
                    if (!_isLockMode)
                    {
                        fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId + " q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                        sbField.Append("<div style='position: relative;'>");
                        // OtherChoice is reused as the button caption, with the standard upload
                        // text when it is empty. The per-file size limit is the smaller of the
                        // field's limit and the global limit, and Length is used as the maximum
                        // number of files.
                        sbField.Append(new Tag("input").Type("button")
                            .Value(string.IsNullOrEmpty(_token.OtherChoice) ? Resources.STR_UPLOAD : _token.OtherChoice)
                            .Multiple(true)
                            .Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                            .AddAttribute("Org", fieldDomId)
                            .Readonly(isBackendReadOnly)
                            .Disabled(isBackendReadOnly)
                            .Required(_token.IsRequired)
                            .Class("fileuploader")
                            .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                            .AddAttribute("aria-describedby", fieldDescAriaByIds)
                            .CustomAttr("data-parsley-file-size", (_token.FileMaxSize.HasValue ? Math.Min(_token.FileMaxSize.Value, _globalMaxFileSize) : _globalMaxFileSize).ToString())
                            .CustomAttr("data-parsley-file-type", "true")
                            .CustomAttr("file-type-allowed", HttpUtility.HtmlEncode(_token.FileExtension))
                            .CustomAttr("file-type-blocked", NoTranslate.STR_TOKEN_BLOCKED_FILE_EXTENSION)
                            .CustomAttr("global-file-type-allowed", NoTranslate.STR_TOKEN_ALLOWED_FILE_EXTENSION)
                            .CustomAttr("data-parsley-max-file", _token.Length.ToString())
                            .CustomAttr("data-parsley-valid-file", "true")
                            .CustomAttr("data-parsley-validate-if-empty", "true")
                            .Selfclose().Output());
                        // This hidden message shows the same Length as the maximum file count,
                        // formatted into the resource text.
                        sbField.Append("<div id=\"reachUploadLimitField" + fieldDomId + "\" style=\"display: none\">" + string.Format(Resources.STR_REACH_MAX_UPLOAD_FILE_NUMBER, _token.Length) + "</div>");
                    }
                    // With no rendered attachments, a single hidden empty File_Field input is
                    // still emitted so the field name is always posted.
                    if (sbFileFieldEntry.Length == 0)
                    {
                        sbFileFieldEntry.Append("<tr><td><input type=\"hidden\" id=\"File_Field" + fieldDomId + "\" name=\"File_Field" + fieldDomId + "\" value=\"\"/></td><tr>");
                    }

                    // The three column widths match the three cells of each file row: name, size
                    // and delete.
                    sbField.Append("<table class='files'><colgroup><col width='60%'><col width='30%'><col width='10%'></colgroup>" + sbFileFieldEntry + "</table>");

                    if (_isLockMode) break;

                    sbField.Append("</div>"); // End multi-file gap
                    break;
                case "select":
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId +" q"+parentFieldDomId+ idSuffix : "FieldLabel" + fieldDomId;
                    // targetValue starts at -1, meaning no default. A non-integer DefaultValue
                    // makes TryParse set it to 0, which targets the first option.
                    var options = OptionLabelDictionaryHelper.GetOptionLabelChoices(_token.Choices);
                    var targetValue = -1;
                    if (!string.IsNullOrEmpty(_token.DefaultValue))
                    {
                        int.TryParse(_token.DefaultValue, out targetValue);
                    }
                    // Prepopulated selects render no regular options here. The hint attribute
                    // instead carries the key of the entry at position targetValue in the options
                    // array, when that index is valid.
                    var isAutoSelect = _prePopulateList.Contains(_token.FieldId);
                    var selectToken = new Tag("select").Id("Field" + fieldDomId).Name("Field" + fieldDomId)
                            .AddAttribute("aria-labelledby", fieldLabelAriaByIds)
                            .AddAttribute("aria-describedby", fieldDescAriaByIds)
                            .Class("form-item-field", LookupSizeClass(_token.Size), isAutoSelect ? "prepopulate" : "", _token.IsNumberStringUsedAsText ? "number-string-used-as-text" : "")
                            .AddAttribute("hint", isAutoSelect && targetValue != -1 && options.Length > targetValue ? options[targetValue].SingleOrDefault().Key : null)
                            .Readonly(isBackendReadOnly)
                            .Required(_token.IsRequired)
                            .ValueOrigin(sField.GetValueOrigin());

                    var optionIndex = 0;
                    bool selectedMatchedValueFound = false;
                    var innerHtml = "";

                    if (!isAutoSelect)
                    {
                        for (var k = 0; k < options.Length; k++)
                        {
                            foreach (var item in options[k])
                            {
                                var option = item.Key;
                                var optionValue = string.IsNullOrEmpty(item.Value) ? option : item.Value;
                                // When form data is appended, an option is selected by matching
                                // its value to the stored value. Otherwise it is selected by
                                // position against the default index. optionIndex counts across
                                // every entry of every dictionary.
                                var isSelected = _appendFormData ? optionValue == sField.GetValue() : targetValue == optionIndex;
                                if (isSelected)
                                {
                                    selectedMatchedValueFound = true;
                                }
                                innerHtml += new Tag("option").Selected(isSelected).Value(optionValue).AddAttribute("title", option).Close().Text(option).EndTag("option").Output();
                                // The option at the default index supplies the select's default
                                // value and the value later passed to BuildReadOnlyFields.
                                if (targetValue == optionIndex)
                                {
                                    tokenDefaultValue = optionValue;
                                }

                                optionIndex++;
                            }
                        }
                    }

                    // If nothing matched, including every prepopulated case, a selected option
                    // carrying the stored value is put first and hidden for required fields. For
                    // example, a stored "Blue" with options Red and Green gives a leading "Blue"
                    // option. When something did match and the field is optional, an empty choice
                    // is put first so it can be cleared.
                    if (!selectedMatchedValueFound)
                    {
                        innerHtml = new Tag("option").Selected(true).Hidden(_token.IsRequired).Value(sField.GetValue()).Close().Text(sField.GetValue()).EndTag("option").Output() + innerHtml;
                    }
                    else if (!_token.IsRequired)
                    {
                        innerHtml = new Tag("option").Selected(false).Value("").Close().Text("").EndTag("option").Output() + innerHtml;
                    }
                    // The default value is attached only now because tokenDefaultValue is found
                    // inside the option loop.
                    sbField.Append(selectToken.DefaultValue(tokenDefaultValue).Close().Output());
                    sbField.Append(innerHtml);
                    sbField.Append("</select>");
                    break;
                case "custom":
                    // Custom tokens output their label markup as is, with no input.
                    sbField.Append(_token.Label);
                    break;
                case "address":
                    // The address is split into six stored parts, indexed 0 to 5. They are matched
                    // in order to the dataset classes in dsg and to the street, second street,
                    // city, state, postal code and country inputs.
                    var addressValues = sField.GetValues(6);
                    var dsg = DatasetGroup.DatasetItems("address");
                    // Outside a matrix, the group is labelled by the first sub-field's label id.
                    // Each input adds its own sub-label id after that.
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId +" q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId + "_DSG0";
                    // Stored parts have "%7C" turned back into "|" and double quotes written as
                    // &#34; before being placed in the value attribute. The second street line is
                    // the only part that never gets the required attribute.
                    sbField.Append("<div class='cf-address cf-fluid clearfix'>" +
                        "<div class='cf-full cf-val'>" +
                           "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG0\" for =\"Field" + fieldDomId + "_DSG0\">" + Resources.STR_STREET_ADDRESS + "</label>" +
                            "<input id='Field" + fieldDomId + "_DSG0' name='Field" + fieldDomId + "_DSG0' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG0\" type=\"text\" style=\"margin-bottom: 3px;\"" + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[0] + "\" value=\"" + addressValues[0].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + requiredAttribute + parsleyLegalChar + " />" +
                        "</div>" +
                        "<div class='cf-full cf-val'>" +
                           "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG1\" for=\"Field" + fieldDomId + "_DSG1\">" + Resources.STR_STREET_ADDRESS2 + "</label>" +
                            "<input id='Field" + fieldDomId + "_DSG1' name='Field" + fieldDomId + "_DSG1' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG1\" type=\"text\" style=\"margin-bottom: 5px;\"" + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[1] + "\" value=\"" + addressValues[1].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + parsleyLegalChar + " />" +
                        "</div>" +
                        "<div class='cf-full cf-subfield-group'>" +
                            "<div class='pull-left cf-val'>" +
                                "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG2\" for=\"Field" + fieldDomId + "_DSG2\">" + Resources.STR_CITY + "</label>" +
                                "<input id='Field" + fieldDomId + "_DSG2' name='Field" + fieldDomId + "_DSG2' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG2\" type=\"text\" " + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[2] + "\" value=\"" + addressValues[2].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + requiredAttribute + parsleyLegalChar + " />" +
                            "</div>" +
                            "<div class='pull-right cf-val'>" +
                                "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG3\" for=\"Field" + fieldDomId + "_DSG3\">" + Resources.STR_STATE_CITY + "</label>" +
                                "<input id='Field" + fieldDomId + "_DSG3' name='Field" + fieldDomId + "_DSG3' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG3\" type=\"text\" " + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[3] + "\" value=\"" + addressValues[3].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + requiredAttribute + parsleyLegalChar + " />" +
                            "</div>" +
                        "</div>" +
                        "<div class='cf-full cf-subfield-group'>" +
                            "<div class='pull-left cf-val'>" +
                                "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG4\" for=\"Field" + fieldDomId + "_DSG4\">" + Resources.STR_POSTAL_ZIP + "</label>" +
                                "<input id='Field" + fieldDomId + "_DSG4' name='Field" + fieldDomId + "_DSG4' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG4\" type=\"text\" " + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[4] + "\" value=\"" + addressValues[4].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + requiredAttribute + "pattern=\".*\"" + parsleyLegalChar + " />" +
                            "</div>" +
                            "<div class='pull-right cf-val'>" +
                                "<label class=\"cf-helptext\" id=\"FieldSubLabel" + fieldDomId + "_DSG5\" for=\"Field" + fieldDomId + "_DSG5\">" + Resources.STR_COUNTRY + "</label>" +
                                "<input id='Field" + fieldDomId + "_DSG5' name='Field" + fieldDomId + "_DSG5' aria-labelledby=\"" + fieldLabelAriaByIds + " FieldSubLabel" + fieldDomId + "_DSG5\" type=\"text\" " + readOnlyAttr + " class=\"form-item-field " + readOnlyStyle + dsg[5] + "\" value=\"" + addressValues[5].Replace("%7C", "|").Replace("\"", "&#34;") + "\"" + requiredAttribute + parsleyLegalChar + " />" +
                            "</div>" +
                        "</div>" +
                    "</div>");
                    break;
                case "signature":
                    // Tokens that do not load a default signature get an "inPerson" class, and
                    // drafts get a "draft" class. These are on the hidden data input that holds
                    // the encoded signature value.
                    var loadDefaultSignature = _token.LoadDefaultSignature ? "" : "inPerson";
                    var draftSignature = _form.IsDraft ? "draft " : "";
                    var sigVerify = " data-parsley-signature";
                    fieldLabelAriaByIds = isMatrixField ? "FieldLabel" + fieldDomId +" q"+parentFieldDomId + idSuffix : "FieldLabel" + fieldDomId;
                    // A back-end read-only signature gets the read-only attributes instead of
                    // required. The visible sign button gets both fragments, so it can end up
                    // readonly and required at once.
                    sbField.Append("<div class='clearfix'>" + "<input autocomplete='nope' id='Field" + fieldDomId + "' name='Field" + fieldDomId + "' aria-describedby='" + fieldDescAriaByIds + "' aria-labelledby='" + fieldLabelAriaByIds + "' class=\"form-item-field Dataurl_Sig screen-reader-legend " +
                        draftSignature + loadDefaultSignature + "\" value=\"" +
                        HttpUtility.HtmlEncode(sField.GetValue()) + "\" " +
                        (isBackendReadOnly ? readOnlyAttr : requiredAttribute) + sigVerify + "/>" +
                    "<input type=\"button\" class=\"form-item-field Sign_Sig cf-medium \" " +
                    "value=\"" + Resources.STR_CLICK_TO_SIGN + "\"" + readOnlyAttr + requiredAttribute + "/>" +
                      "</div>");
                    break;
                case "checkbox":
                case "radio":
                    //  initialize variables
                    var isCheckbox = _token.Type == "checkbox";
                    var inputType = _token.Type == "checkbox" ? "checkbox" : "radio";
                    // selectedValues are the stored choices, used when form data is appended.
                    // Otherwise defaults are taken from defaultValue as comma-separated indexes.
                    var selectedValues = sField.GetValues();
                    var rangeSelectedValues = new List<string>();
                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        // For example, a default of "0,2" checks the options from the first and
                        // third dictionaries, because the check below compares against the
                        // dictionary index k, not choicesIndex.
                        rangeSelectedValues = defaultValue.Split(',').ToList();
                    }

                    // start choice fieldset
                    sbField.Append("<div id='Field" + fieldDomId + "'><fieldset class='radio-checkbox-fieldset'>");
                    sbField.Append("<legend class='screen-reader-legend'>" + _token.Label + "</legend>");

                    // start for loop

                    //The match is established on the assumption that Values are unique
                    //because if Key is unique, Value will not be added to the dictionary used in the front end.
                    bool aggregateMatchSelectValues = false;
                    int choicesIndex = 0;
                    var optionLabelDict = OptionLabelDictionaryHelper.GetOptionLabelChoices(_token.Choices);
                    for (var k = 0; k < optionLabelDict.Length; k++)
                    {
                        foreach (var item in optionLabelDict[k])
                        {
                            var option = item.Key;
                            var optionValue = item.Value == "" ? option : item.Value;

                            if (isCheckbox)
                            {
                                // Checkbox values are passed through EscapeXmlName before both
                                // rendering and the OptionChecked comparison, so stored values are
                                // matched in their escaped form.
                                optionValue = WebCommonCtrls.XML_Extensions.DocumentExtensions.EscapeXmlName(optionValue);
                            }

                            // print the choice label
                            sbField.Append("<span class='choice'>");

                            // print the html input
                            string choiceFieldDomId = "Field" + fieldDomId;
                            // fieldDomId already includes idSuffix outside editing mode, so adding
                            // it only in editing mode gives the input name the suffix exactly once
                            // in either mode.
                            if(_isEditingMode)
                            {
                                choiceFieldDomId += idSuffix;
                            }

                            // Each choice gets a unique id from the running choicesIndex, which
                            // the following label's for attribute must match. All choices share
                            // one name, so they post as a group.
                            Tag pagers = new Tag("input").Name(choiceFieldDomId).Id("Field" + fieldDomId + "-" + choicesIndex.ToString())
                                   .Type(inputType)
                                   .Readonly(isBackendReadOnly);
                            if (_token.IsRequired)
                            {
                                pagers.Required(_token.IsRequired).Class("group-required");
                            }

                            // aggregateMatchSelectValues records whether any regular choice
                            // matched. For radios, that decides below whether the stored value
                            // must belong to "Other".
                            bool isMatched = _appendFormData ? OptionChecked(optionValue, selectedValues) : rangeSelectedValues.Contains(k.ToString());

                            aggregateMatchSelectValues |= isMatched;

                            // Parentheses in the DOM id are escaped because the parsley handler
                            // and error container values are used as CSS selectors. Read-only
                            // choices are both readonly and disabled.
                            sbField.Append(pagers
                                   .Checked(isMatched)
                                   .Value(optionValue)
                                   .Disabled(isBackendReadOnly)
                                   .ValueOrigin(sField.GetValueOrigin())
                                   .Class(_token.IsNumberStringUsedAsText ? "number-string-used-as-text" : "")
                                   .CustomAttr("data-parsley-class-handler", "#Field" + fieldDomId.Replace("(", "\\(").Replace(")", "\\)"))
                                   .CustomAttr("data-parsley-errors-container", "#Field" + fieldDomId.Replace("(", "\\(").Replace(")", "\\)"))
                                   .Selfclose().Output());

                            // print the choice label text
                            sbField.Append("<label class='form-option-label' for='Field" + fieldDomId + "-" + choicesIndex.ToString() + "'>" + option + "</label></span>");

                            // end for loop
                            choicesIndex++;
                        }
                    }

                    // A checkbox checks Other when the stored values include "_other". A radio
                    // checks Other when no regular choice matched and there is a non-empty stored
                    // value. For example, a stored "Purple" with options Red and Blue checks
                    // Other.
                    bool shouldCheckOther = inputType == "checkbox" ? selectedValues.Contains("_other") : !aggregateMatchSelectValues && selectedValues.Length != 0 && (selectedValues.Length != 1 || selectedValues[0].Length != 0);

                    // print the optional 'Other' choice
                    if (_token.IsAllowOther)
                    {
                        // For radio buttons, entire selected value is in _SFD_STATE_. There is no XPath with individual values for each choice
                        if (shouldCheckOther && inputType == "radio")
                        {
                            // A radio stored as just "_other" had Other selected with no text, so
                            // the text box gets an empty value. Any other unmatched value becomes
                            // the Other text.
                            if (sField.GetValue() == "_other")
                            {
                                // this should mean that they had 'other' selected, but didn't enter text
                                sField.AlternativeValue = string.Empty;
                            }
                            else
                            {
                                sField.AlternativeValue = sField.GetValue();
                            }
                        }

                        // The Other input is built by hand with the same name as the regular
                        // choices, so it posts in the same group with the value "_other".
                        var optionOtherIdSuffix = "Field" + fieldDomId + "_other";
                        StringBuilder sbOthr = new StringBuilder(64);
                        sbOthr.Append("<span class='choice'><input id='");
                        sbOthr.Append(optionOtherIdSuffix);
                        sbOthr.Append("'");
                        sbOthr.Append("otherchoice-depends");
                        sbOthr.Append(" type='");
                        sbOthr.Append(inputType);
                        sbOthr.Append("' name='Field");
                        sbOthr.Append(fieldDomId);
                        sbOthr.Append("'");

                        if (_token.IsRequired && isCheckbox)
                        {
                            sbOthr.Append(" class='group-required'");

                            // Choices is a string here, so a length of 2 means a two-character
                            // list such as "[]" with no entries. Only then does the Other checkbox
                            // itself carry required and the parsley error handlers.
                            if (_token.Choices.Length == 2)
                            {
                                sbOthr.Append(" required='True'");
                                sbOthr.Append(" vo='e'");
                                sbOthr.Append(" data-parsley-class-handler='#Field" + fieldDomId + "'");
                                sbOthr.Append(" data-parsley-errors-container='#Field" + fieldDomId + "'");
                            }
                        }

                        // For radios, the shared required fragment goes straight onto the Other
                        // input. Checkboxes handle required through the group class above instead.
                        sbOthr.Append(string.Equals(inputType, "radio") ? requiredAttribute : "");
                        sbOthr.Append(" value='_other' ");
                        sbOthr.Append(_appendFormData && shouldCheckOther ? "checked = 'checked'" : "");
                        sbOthr.Append(readOnlyAttr);
                        sbOthr.Append("/><label for='Field");
                        sbOthr.Append(fieldDomId);
                        sbOthr.Append("_other' class='form-option-label'>");
                        sbOthr.Append(_token.OtherChoice + "</label>");

                        // print the text field next to the optional 'Other' choice
                        sbOthr.Append("<input id='");
                        sbOthr.Append(optionOtherIdSuffix);
                        sbOthr.Append("_value' type='text' ");

                        // The free-text box stays disabled and read-only unless Other is checked.
                        // Disabled inputs are not posted, so no stray text is sent.
                        if (!shouldCheckOther)
                        {
                            sbOthr.Append("disabled readonly=\"readonly\"");
                        }

                        sbOthr.Append(_token.IsNumberStringUsedAsText ? " class='otherchoice number-string-used-as-text'" : " class='otherchoice'");

                        //Seems the value is not submitted due to the req 'required' attribute set. Require field's content only when the freetext is check.
                        if (_token.IsRequired && shouldCheckOther)
                        {
                            sbOthr.Append(" required");
                        }
                        
                        sbOthr.Append(" name='OtherField" + fieldDomId + "'");
                        sbOthr.Append(" aria-labelledby='OtherField" + fieldDomId + "'");
                        sbOthr.Append(parsleyLegalChar);
                        sbOthr.Append(" value = '");
                        // The Other text is HTML-encoded and filled in only when form data is
                        // appended and Other is checked.
                        sbOthr.Append(_appendFormData && shouldCheckOther ? HttpUtility.HtmlEncode(sField.AlternativeValue) : "");
                        sbOthr.Append("'");
                        sbOthr.Append(readOnlyAttr);
                        sbOthr.Append("/></span>");

                        sbField.Append(sbOthr.ToString());
                    }
                    // end choice fieldset

                    sbField.Append("</fieldset></div>");
                    // Unchecked checkboxes and radios are not posted. This hidden empty input with
                    // the same name makes sure the field name always reaches the server.
                    sbField.Append("<input style=\"display: none\" id=\"Field" + fieldDomId + "_hidden\" name=\"Field" + fieldDomId + "\" value=\"\">");
                    break;
                default:
                    break;
            }

            // The date case appends these hidden inputs inside its own wrapper, so they are
            // skipped here to avoid emitting them twice.
            if (_token.Type != "date")
            {
                // Ideally, the code used to handle hidden input for retain collection should be in a more general condition.
                // But code to add hidden input must be before code to add ariaDescribedBy below is because otherwise new fields
                // associate with old hidden fields when rendering a collection field in the preview or Lock mode. This caused bugs
                // where the aria-describedby list contained disconnected IDs when you had collection fields.
                if (_retainCollection != null)
                {
                    sbField.Append(GetEmptyFieldHiddenInput(fieldDomId));
                }

                if (memberName != null)
                {
                    sbField.Append(GetPopulatedFieldHiddenInput(fieldDomId, extendedPropsDict));
                }
            }

            // The sub-label goes after the input and hidden fields. Like the help text above,
            // custom tokens skip it.
            if (_token.Type != "custom" && !string.IsNullOrEmpty(_token.SubLabel))
            {
                sbField.Append("<label tabindex='-1' class='cf-helptext un-help' id='FieldBelowHelp" + fieldDomId + "'>" + _token.SubLabel + "</label>");
            }

            // This checks the token's read-only flag, which may have been forced on at the start
            // of the method by lock mode or a read-only section. Only the select case passes a
            // non-null default value here.
            if (_token.IsReadOnly)
            {
                BuildReadOnlyFields(sField, tokenDefaultValue);
            }
            // Each case appends its markup to this one builder, so the returned string holds the
            // help label, field markup, hidden inputs and sub-label in that order.
            return sbField.ToString();
        }
}
}
