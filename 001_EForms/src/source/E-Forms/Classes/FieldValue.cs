/*
 * Holds the values entered for a form field as an ordered list, together with a default-value
 * flag, a field type and an alternative value. Values are appended by AddValue or AddValues.
 * GetValue reads the first one, GetValues(n) pads or truncates to n entries, and GetValueOrigin
 * reports whether the content is a default, user input or empty.
 */
using System;
using System.Collections.Generic;

namespace E_Forms.Classes
{
    [Serializable()]
    public partial class FieldValue
    {
        public FieldValue()
        {
            // AlternativeValue starts as an empty string rather than null.
            this.AlternativeValue = String.Empty;
        }

        public String AlternativeValue { get; set; }

        List<String> values = new List<String>();

        public Boolean IsDefaultValue { get; set; }

        public String FieldType { get; set; }

        public Boolean HasValue()
        {
            return this.values.Count > 0;
        }

        /// <summary>
        /// IsDefaultValue reflects only the most recent add, so adding user input after a default
        /// resets it to false.
        /// </summary>
        public void AddValue(String v, Boolean isDefault = false)
        {
            this.values.Add(v);
            this.IsDefaultValue = isDefault;
        }

        public void AddValues(String[] val, Boolean isDefault = false)
        {
            this.values.InsertRange(this.values.Count, val);
            this.IsDefaultValue = isDefault;
        }

        public String GetValue()
        {
            if (this.values.Count <= 0) return String.Empty;
            return this.values[0];
        }

        public String[] GetValues()
        {
            return this.values.ToArray();
        }

        /// <summary>
        /// With values ["a","b","c"], GetValues(2) returns ["a","b"] and GetValues(5) returns
        /// ["a","b","c","",""]. A matching length returns a plain copy.
        /// </summary>
        public String[] GetValues(int arrayLength)
        {
            if (this.values.Count == arrayLength)
                return this.values.ToArray();
            var result = new string[arrayLength];
            int i = 0;
            for (int length = Math.Min(arrayLength, this.values.Count); i < length; i++)
            {
                result[i] = this.values[i];
            }
            for (; i < arrayLength; i++)
            {
                result[i] = string.Empty;
            }
            return result;
        }

        internal ValueOrigin GetValueOrigin()
        {
            // The default flag is checked first, so a field marked as default reports DefaultValue
            // even when it holds no values.
            if (this.IsDefaultValue) return ValueOrigin.DefaultValue;
            if (HasValue()) return ValueOrigin.UserInput;
            return ValueOrigin.Empty;
        }
    }
}
