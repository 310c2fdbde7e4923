using System;
using System.Collections.Generic;

namespace QuaraZo.CommonUtils.FormsValidation
{
    /// <summary>What a field's submitted values are held to (from the field's settings, less what rules change on the form).</summary>
    public class FieldProps
    {
        public string type;
        public bool is_required;
        public int fieldId;
        public int? range_min;
        public int? range_max;
        public DateTime? range_datetime_min;
        public DateTime? range_datetime_max;
        public decimal? range_decimal_min;
        public decimal? range_decimal_max;
        public int? max_decimal_digits;
        public bool is_digits;
        public bool is_separator_enabled;
        public int? length;
        public string validation_pattern;
        /// <summary>The field's choices, as the form designer keeps them (JSON: a list of {label: value}).</summary>
        public string default_choices;
        public string other_choice;
        public bool is_otherallowed;
        public string format;
        public int? size;
        public string timezone;
        /// <summary>The rows of each collection the field is in, the innermost on top.</summary>
        public Stack<CollectionRange> collection_size_limits;
        public int position;
        public string label;
        public string currency_format;
        public Dictionary<long, AttachmentMetadata> sessionAttachments;
        public HashSet<string> allowable_extensions;
        public HashSet<string> blocked_extensions;
        public int? file_max_size;
        public bool showtime;
        /// <summary>The rows (their "(n)" indices) not validated, where <see cref="ignore_row_ids"/>.</summary>
        public HashSet<string> row_ids_to_ignore_or_save;
        public bool ignore_row_ids;
        public List<string> dropdown_values_from_prev_submission;
        public int attr_id;
        public bool bypass_dropdown_validation;
        public bool read_only;
        public bool bypass_address_validation;
    }

    /// <summary>A field to validate, with its <see cref="FieldProps"/>.</summary>
    public class FieldProperties
    {
        private readonly FieldProps props;

        public FieldProperties(FieldProps props)
        {
            this.props = props;
        }

        public int fieldId
        {
            get { return props.fieldId; }
        }

        public FieldProps GetProps()
        {
            return props;
        }
    }
}
