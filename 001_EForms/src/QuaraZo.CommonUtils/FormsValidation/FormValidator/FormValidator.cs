/*
 * Checks a submitted form's values against each field's settings and throws the failures. Validate
 * first gathers every value from the posted form and the server-kept values, grouping them by
 * field id and then by the row-index string the parser reads from each posted name. It then walks
 * the fields in position order and passes each one's rows to ValidateField. ValidateField checks
 * the row count and whether the field is filled, then sends each non-blank, trimmed value to
 * ValidateValue. ValidateValue picks a number, date, time, e-mail, choice, file or text check by
 * the field's type. Within a field the first failure ends its checks, while failures across fields
 * are collected and thrown together at the end.
 */
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils.FormsValidation.FieldNameParsers;
using QuaraZo.CommonUtils.FormsValidation.FieldValidators;
using QuaraZo.DataObjects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaraZo.CommonUtils.FormsValidation.FormValidator
{
    /// <summary>
    /// Validates a submitted form against its fields' settings: required fields have a value in every row, numbers and
    /// currencies parse and keep to their ranges and decimal places, dates and times parse and keep to their ranges, text
    /// keeps to its length and pattern, e-mail addresses are well formed, choices are among the field's (or the script's,
    /// the lookup's, the previous submission's) choices, files keep to their size and extensions, collections to their rows.
    /// Throws a <see cref="ValidatorErrorException"/>: the one field that failed, or all of them.
    /// </summary>
    /// <typeparam name="TParser">Reads the posted names: the field and row each value is for.</typeparam>
    public class FormValidator<TParser> where TParser : IFormsFieldNameParser, new()
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$", RegexOptions.Compiled);

        private readonly NameValueCollection requestForm;
        private readonly NameValueCollection formFields;
        private readonly Dictionary<int, FieldProperties> fields;
        private readonly ConcurrentDictionary<FieldProperties, byte> requiredFields;
        private readonly Dictionary<string, SubmissionChoiceData> submissionChoices;
        private readonly Dictionary<string, LookupProperties> lookupData;

        /// <param name="requestForm">The form as posted.</param>
        /// <param name="formFields">The values the server kept or computed (read-only fields), which stand for the posted ones.</param>
        /// <param name="fields">The fields to validate, by field id.</param>
        /// <param name="requiredFields">The fields that must have a value.</param>
        /// <param name="submissionChoices">The choices scripts gave choice fields, by posted name.</param>
        /// <param name="lookupData">What lookup rules gave the fields, by field id (and row).</param>
        public FormValidator(NameValueCollection requestForm, NameValueCollection formFields, Dictionary<int, FieldProperties> fields, ConcurrentDictionary<FieldProperties, byte> requiredFields, Dictionary<string, SubmissionChoiceData> submissionChoices, Dictionary<string, LookupProperties> lookupData)
        {
            // Each null argument becomes an empty collection, so Validate and the checks never
            // test these members for null.
            this.requestForm = requestForm ?? new NameValueCollection();
            this.formFields = formFields ?? new NameValueCollection();
            this.fields = fields ?? new Dictionary<int, FieldProperties>();
            this.requiredFields = requiredFields ?? new ConcurrentDictionary<FieldProperties, byte>();
            this.submissionChoices = submissionChoices ?? new Dictionary<string, SubmissionChoiceData>();
            this.lookupData = lookupData ?? new Dictionary<string, LookupProperties>();
        }

        public void Validate()
        {
            // A fresh parser is made on every call through the new() constraint.
            var parser = new TParser();
            // the posted values of each field, by row
            var values = new Dictionary<int, Dictionary<string, List<string>>>();
            // Keys come from both collections; null keys are dropped, and Distinct makes a key
            // present in both collections be read only once.
            foreach (string key in requestForm.AllKeys.Concat(formFields.AllKeys).Where(k => k != null).Distinct())
            {
                ParsedFieldValue parsed = parser.GetParsedFieldValue(key);
                // A key is skipped when the parser returns null for it, when it carries a suffix,
                // or when it names a field that is not being validated.
                if (parsed == null || !string.IsNullOrEmpty(parsed.Suffix) || !fields.ContainsKey(parsed.FieldId))
                {
                    continue;
                }
                // Server-kept values win over posted ones for the same key; a key with values in
                // neither collection gives an empty list.
                string[] posted = formFields.GetValues(key) ?? requestForm.GetValues(key) ?? new string[0];
                if (!values.TryGetValue(parsed.FieldId, out Dictionary<string, List<string>> rows))
                {
                    values[parsed.FieldId] = rows = new Dictionary<string, List<string>>();
                }
                // A later key that parses to the same field and row indices replaces the earlier
                // key's list.
                rows[parsed.NestedCollectionIndices] = posted.ToList();
            }

            var errors = new List<ValidatorErrorException>();
            // Walking the fields by position makes the collected errors follow the form's order.
            foreach (FieldProperties field in fields.Values.OrderBy(f => f.GetProps().position))
            {
                FieldProps props = field.GetProps();
                values.TryGetValue(field.fieldId, out Dictionary<string, List<string>> rows);
                // A field with no values gets an empty row set; with ignore_row_ids set, rows
                // whose index string is listed in row_ids_to_ignore_or_save are dropped before any
                // check.
                rows = (rows ?? new Dictionary<string, List<string>>())
                    .Where(r => !(props.ignore_row_ids && props.row_ids_to_ignore_or_save != null && props.row_ids_to_ignore_or_save.Contains(r.Key)))
                    .ToDictionary(r => r.Key, r => r.Value);
                ValidatorErrorException error = ValidateField(props, rows, requiredFields.ContainsKey(field));
                if (error != null)
                {
                    errors.Add(error);
                }
            }
            // With one failure that exception is thrown as it is, with several they are wrapped in
            // one exception, and with none Validate returns normally.
            if (errors.Count == 1)
            {
                throw errors[0];
            }
            if (errors.Count > 1)
            {
                throw new ValidatorErrorException(errors);
            }
        }

        private ValidatorErrorException ValidateField(FieldProps props, Dictionary<string, List<string>> rows, bool required)
        {
            string label = props.label;
            string position = props.position.ToString(CultureInfo.InvariantCulture);
            if (props.collection_size_limits != null && props.collection_size_limits.Count > 0)
            {
                // Only the top entry of the limits stack is used.
                CollectionRange range = props.collection_size_limits.Peek();
                int count = rows.Count;
                // The minimum applies only to required fields, but the maximum always applies;
                // with min 2 and max 5, a required field with 1 row fails, an optional one with 0
                // rows passes, and any field with 6 rows fails.
                if ((required && count < range.min) || (range.max.HasValue && count > range.max.Value))
                {
                    return new ValidatorErrorException(ValidatorErrorCodes.CollectionSize, label, position);
                }
            }
            // The field must be both in requiredFields and marked is_required. It then fails when
            // it has no rows, or when any row's values are all blank; a row with an empty list
            // also counts as blank, because All is true on an empty list.
            if (required && props.is_required && (rows.Count == 0 || rows.Values.Any(v => v.All(string.IsNullOrWhiteSpace))))
            {
                return new ValidatorErrorException(ValidatorErrorCodes.Required, label, position);
            }
            foreach (var row in rows)
            {
                // Blank values are skipped here, so formats, ranges and choices are checked only
                // on values that are filled in.
                foreach (string value in row.Value.Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    ValidatorErrorException error = ValidateValue(props, row.Key, value.Trim(), label, position);
                    if (error != null)
                    {
                        return error;
                    }
                }
            }
            return null;
        }

        private ValidatorErrorException ValidateValue(FieldProps props, string rowIndices, string value, string label, string position)
        {
            // Every failure from this value carries the field's label and position.
            Func<ValidatorErrorCodes, ValidatorErrorException> fail = code => new ValidatorErrorException(code, label, position);
            switch (props.type)
            {
                case "number":
                case "currency":
                    {
                        ValidatorErrorCodes invalid = props.type == "number" ? ValidatorErrorCodes.InvalidNumber : ValidatorErrorCodes.InvalidCurrency;
                        // Commas are removed when separators are enabled and always for currency.
                        // Currency also loses every character except digits, '.' and '-', so
                        // "$1,234.50" becomes "1234.50".
                        string number = props.is_separator_enabled || props.type == "currency" ? value.Replace(",", "") : value;
                        if (props.type == "currency")
                        {
                            number = Regex.Replace(number, @"[^0-9.\-]", "");
                        }
                        // Parsing uses the invariant culture, so '.' is the only decimal point;
                        // NumberStyles.Float also allows a leading sign, surrounding whitespace
                        // and an exponent.
                        if (!decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed))
                        {
                            return fail(invalid);
                        }
                        // Decimal places are counted after the first dot with trailing zeros
                        // dropped: "12.3400" counts 2, and "5.000" counts 0.
                        int decimals = number.Contains('.') ? number.Substring(number.IndexOf('.') + 1).TrimEnd('0').Length : 0;
                        // is_digits allows whole numbers only, while max_decimal_digits caps the
                        // number of places.
                        if ((props.is_digits && decimals > 0) || (props.max_decimal_digits.HasValue && decimals > props.max_decimal_digits.Value))
                        {
                            return fail(ValidatorErrorCodes.DecimalDigitsExceeded);
                        }
                        // The decimal-specific bounds take precedence over the general range
                        // bounds.
                        decimal? min = props.range_decimal_min ?? props.range_min;
                        decimal? max = props.range_decimal_max ?? props.range_max;
                        if (min.HasValue && parsed < min.Value)
                        {
                            return fail(ValidatorErrorCodes.BelowMinimum);
                        }
                        if (max.HasValue && parsed > max.Value)
                        {
                            return fail(ValidatorErrorCodes.AboveMaximum);
                        }
                        return null;
                    }
                case "date":
                    {
                        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                        {
                            return fail(ValidatorErrorCodes.InvalidDate);
                        }
                        // Without showtime, both the value and the bounds are cut to the date, so
                        // a time late on the minimum's own day still passes.
                        DateTime day = props.showtime ? parsed : parsed.Date;
                        if (props.range_datetime_min.HasValue && day < (props.showtime ? props.range_datetime_min.Value : props.range_datetime_min.Value.Date))
                        {
                            return fail(ValidatorErrorCodes.BelowMinimum);
                        }
                        if (props.range_datetime_max.HasValue && day > (props.showtime ? props.range_datetime_max.Value : props.range_datetime_max.Value.Date))
                        {
                            return fail(ValidatorErrorCodes.AboveMaximum);
                        }
                        return null;
                    }
                case "time":
                    // NoCurrentDateDefault gives a time-only text the default date instead of
                    // today; only whether the text parses matters here.
                    return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime time)
                        ? null : fail(ValidatorErrorCodes.InvalidTime);
                case "email":
                    // The value may hold several addresses separated by ';' or ','. Each trimmed
                    // address must match the pattern, and then the length and pattern settings
                    // apply to the whole value.
                    if (!value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).All(address => EmailPattern.IsMatch(address.Trim())))
                    {
                        return fail(ValidatorErrorCodes.InvalidEmail);
                    }
                    return CheckText(props, value, fail);
                case "select":
                case "radio":
                case "checkbox":
                    return CheckChoice(props, rowIndices, value, fail);
                case "doc":
                    return CheckFile(props, value, label, position);
                default:
                    return CheckText(props, value, fail);
            }
        }

        private static ValidatorErrorException CheckText(FieldProps props, string value, Func<ValidatorErrorCodes, ValidatorErrorException> fail)
        {
            // A length that is null or 0 means no limit.
            if (props.length.HasValue && props.length.Value > 0 && value.Length > props.length.Value)
            {
                return fail(ValidatorErrorCodes.CharLimitExceeded);
            }
            // The pattern is wrapped so it must match the whole value and any alternation stays
            // inside the group; "a|b" becomes "^(?:a|b)$", which rejects "ab".
            if (!string.IsNullOrEmpty(props.validation_pattern) && !Regex.IsMatch(value, "^(?:" + props.validation_pattern + ")$"))
            {
                return fail(ValidatorErrorCodes.PatternMismatch);
            }
            return null;
        }

        private ValidatorErrorException CheckChoice(FieldProps props, string rowIndices, string value, Func<ValidatorErrorCodes, ValidatorErrorException> fail)
        {
            // Bypassed or read-only choice fields accept any value.
            if (props.bypass_dropdown_validation || props.read_only)
            {
                return null;
            }
            // The allowed set joins the default choices, the previous submission's values, the
            // script choices and the lookup values.
            var allowed = new HashSet<string>(ChoiceValues(props.default_choices));
            allowed.UnionWith(props.dropdown_values_from_prev_submission ?? new List<string>());
            string name = "Field" + props.fieldId + rowIndices;
            // Script choices count when their key is this row's exact posted name or their FieldId
            // is this field's, so a match by id adds choices from every row.
            foreach (var choices in submissionChoices.Where(kv => kv.Value != null && (kv.Key == name || kv.Value.FieldId == props.fieldId)))
            {
                allowed.UnionWith(ChoiceValues(choices.Value.Choices));
            }
            // Lookup keys match the plain id, "Field" plus the id, or the id followed by "(". For
            // field 12 that is "12", "Field12" or "12(0)", but never "123(0)".
            foreach (var lookup in lookupData.Where(kv => kv.Key == props.fieldId.ToString(CultureInfo.InvariantCulture)
                || kv.Key == "Field" + props.fieldId || kv.Key.StartsWith(props.fieldId + "(")))
            {
                allowed.UnionWith(lookup.Value.AllValues());
            }
            // A checkbox value is split on commas and each part trimmed, while other types are
            // checked whole; empty parts are skipped.
            IEnumerable<string> chosen = props.type == "checkbox" ? value.Split(',').Select(v => v.Trim()) : new[] { value };
            foreach (string choice in chosen.Where(c => c.Length > 0))
            {
                // When is_otherallowed is set, a value outside the allowed set still passes.
                if (!allowed.Contains(choice) && !(props.is_otherallowed))
                {
                    return fail(ValidatorErrorCodes.InvalidChoice);
                }
            }
            return null;
        }

        /// <summary>The values of a choice list: JSON (a list of values, or of {label: value}, a value left empty being its label) or one a line.</summary>
        private static IEnumerable<string> ChoiceValues(string choices)
        {
            if (string.IsNullOrWhiteSpace(choices))
            {
                return Enumerable.Empty<string>();
            }
            try
            {
                var result = new List<string>();
                // Text that is not a JSON list makes JArray.Parse throw a JSON exception, which
                // sends the text to the line-based reading below.
                foreach (JToken item in JArray.Parse(choices))
                {
                    if (item is JObject choice)
                    {
                        foreach (var property in choice.Properties())
                        {
                            // Both the key and the value are allowed, so {"Yes":"Y"} accepts "Yes"
                            // and "Y".
                            result.Add(property.Name);
                            result.Add(property.Value.ToString());
                        }
                    }
                    else
                    {
                        result.Add(item.ToString());
                    }
                }
                return result;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Each non-empty line, trimmed, is one choice.
                return choices.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim());
            }
        }

        private static ValidatorErrorException CheckFile(FieldProps props, string value, string label, string position)
        {
            // The value holds attachment ids separated by ',' or ';'.
            foreach (string id in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Ids that don't parse as numbers, or that aren't among this session's
                // attachments, are skipped rather than failed.
                if (props.sessionAttachments == null || !long.TryParse(id.Trim(), out long attachmentId)
                    || !props.sessionAttachments.TryGetValue(attachmentId, out AttachmentMetadata file))
                {
                    continue;
                }
                // The stored size is text; when it doesn't parse as a number, the size check is
                // skipped for that file.
                if (props.file_max_size.HasValue && long.TryParse(file.size_limit, out long size) && size > props.file_max_size.Value)
                {
                    return new ValidatorErrorException(ValidatorErrorCodes.FileSizeExceeded, label, position, null, file.file_name);
                }
                // The extension is compared without its dot and in lower case, so "Report.PDF"
                // gives "pdf".
                string extension = Path.GetExtension(file.file_name ?? string.Empty).TrimStart('.').ToLowerInvariant();
                // A blocked extension always fails. The allowed list restricts extensions only
                // when it has entries, so an empty list lets any extension that isn't blocked
                // pass.
                if ((props.blocked_extensions != null && props.blocked_extensions.Contains(extension))
                    || (props.allowable_extensions != null && props.allowable_extensions.Count > 0 && !props.allowable_extensions.Contains(extension)))
                {
                    return new ValidatorErrorException(ValidatorErrorCodes.FileExtensionNotAllowed, label, position, null, file.file_name);
                }
            }
            return null;
        }
    }
}
