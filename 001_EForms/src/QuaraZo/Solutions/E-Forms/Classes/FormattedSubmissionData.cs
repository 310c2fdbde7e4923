/*
 * Plain data holders with no logic of their own: one holds a field's values and flags, the other
 * maps string keys to those and to choice data.
 */
using System;
using System.Collections.Generic;
using System.Web;
using QuaraZo.DataObjects;

namespace E_Forms.Classes
{
    public class CurrentFieldData
    {
        public string CurValue { get; set; }
        public string UserInputValue { get; set; }
        public Boolean KeepData { get; set; }
        public int StoreNumber { get; set; }
        public CurrentFieldData() { }
    }

    public class FormattedSubmissionData
    {
        /// <summary>
        /// Both dictionaries start null, since the constructor assigns nothing, so callers must set
        /// them before reading or adding entries.
        /// </summary>
        public Dictionary<string, CurrentFieldData> FieldData { get; set; }
        public Dictionary<string, SubmissionChoiceData> ChoiceData { get; set; }
        public FormattedSubmissionData() { }
    }
}
