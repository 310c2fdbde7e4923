using System;
using System.Text.RegularExpressions;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// This class maps a fleid name to fleid Id with index of repeatble fields.
    /// </summary>
    /// <remarks>This class is designed to replace string parsing into multiple string split operations.</remarks>
    public class InputFieldNameMap
    {
        /// <summary>
        /// Gets field Id.
        /// </summary>
        public string FieldId { get; }
        /// <summary>
        /// Gets field Id as int.
        /// The value of this property equals intparse of <see cref="FieldId"/> property.
        /// </summary>
        public int FieldIdInt { get; }

        /// <summary>
        /// Gets repeatble index.
        /// </summary>
        public int? RepeatId { get; }

        /// <summary>
        /// Gets the original field name input.
        /// </summary>
        public string FieldName { get; }

        /// <summary>
        /// Pharse a raw field name into fieldId and repeatId
        /// </summary>
        /// <param name="rawFieldName">raw field name.</param>
        public InputFieldNameMap(string rawFieldName)
        {
            // The parameter name reported in both argument exceptions is "key", not the
            // constructor's own parameter name.
            if (rawFieldName == null)
            {
                throw new ArgumentNullException("key");
            }

            if (rawFieldName == string.Empty)
            {
                throw new ArgumentException("Empty string is an invalid argument.", "key");
            }

            // Keeps the input exactly as given, untrimmed, unlike the text that is parsed.
            FieldName = rawFieldName;

            // Takes the first run of digits as the field id, optionally followed by a repeat index
            // in parentheses. For example, "12(3)" gives FieldId "12" and RepeatId 3, and "12"
            // gives RepeatId null.
            string pattern = @"(\d+)(\((\d+)\))?";
            // Input with no digits has no match, so indexing [0] throws. A digit run beyond int
            // range makes int.Parse throw OverflowException.
            Match m = Regex.Matches(rawFieldName.Trim(), pattern)[0];

            FieldId = m.Groups[1].Value;
            FieldIdInt = int.Parse(FieldId);
            if (m.Groups[2].Success)
            {
                RepeatId = int.Parse(m.Groups[3].Value);
            }
        }

        /// <summary>
        /// Pharse a input field name from fieldId and optional repeatId->fieldName
        /// </summary>
        /// <param name="fieldId">field id.</param>
        /// <param name="repeatId">repeatable index</param>
        public InputFieldNameMap(int fieldId, int? repeatId)
        {
            FieldIdInt = fieldId;
            FieldId = fieldId.ToString();
            RepeatId = repeatId;

            if (repeatId.HasValue)
            {
                // For example, (12, 3) gives "12(3)" and (12, null) gives "12", the same form the
                // string constructor parses.
                FieldName = string.Format("{0}({1})", FieldId, repeatId.Value);
            }
            else
            {
                FieldName = FieldId;
            }
        }
    }
}
