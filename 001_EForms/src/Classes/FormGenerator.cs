using FormsModel.SharedContracts;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using WebCommonCtrls;

namespace E_Forms.Classes
{
    /// <summary>
    /// This file contains all of the generic functions for the FormGenerator
    /// </summary>
    public partial class FormGenerator
    {
        #region Methods

        /// <summary>
        /// read repeatable section
        /// </summary>
        /// <param name="field">field object from form definition</param>
        /// <param name="colItems">field object's ColInteres node from XML data</param>
        /// <param name="previousColItems">field object's items from the previously saved XML data</param>
        /// <param name="maxrows">max row number</param>
        /// <param name="minrows">min row number</param>
        /// <param name="rows">number of row in the field</param>
        /// <param name="repeatableRowsType">repeatable rows type</param>
        /// <param name="extendedProps">used to determine the number of populated rows when resuming a draft</param>
        /// <returns>repeatable rows sub config object</returns>
        protected dynamic GetTableCollectionProperties(Field field, XmlNodeList colItems, XmlNodeList previousColItems, out Nullable<int> maxrows, out Nullable<int> minrows, out int rows, out RepeatableRowsType repeatableRowsType, string extendedProps)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            serializer.RegisterConverters(new[] { new DynamicJsonConverter() });
            // SubLabel holds the field's JSON sub config. The length limit is raised so that large
            // configs do not make the serializer throw.
            dynamic subConfig = serializer.Deserialize(field.SubLabel, typeof(object));
            // A missing repeatableRowsType is treated as DIV_REPEATABLE_NO_OTHER.
            repeatableRowsType = (RepeatableRowsType)(subConfig.repeatableRowsType ?? RepeatableRowsType.DIV_REPEATABLE_NO_OTHER);
            // populatedRows stays -1 until a count is known, which lets the fallback below tell
            // "not found" apart from zero rows.
            int actualRows = colItems != null ? colItems.Count : 0, populatedRows = -1;
            if (_form.IsDraft && repeatableRowsType == RepeatableRowsType.TABLE_REPEATABLE)
            {
                // If we are resuming a draft and it is a repeatable table, we will have to generate the amount of rows based off of the max index populated within the extended props
                Dictionary<int, int> populatedFields;
                // A null result keeps the -1 sentinel, so the row count falls back below. An empty
                // dictionary makes Max throw InvalidOperationException.
                if ((populatedFields = GetPopulatedFieldsInExtendedProps(extendedProps)) != null)
                {
                    // Get the max from a list
                    populatedRows = populatedFields.Values.Max();
                }
            }

            // Set max and min row numbers to original rows
            if (populatedRows == -1)
            {
                // A draft counts the rows saved previously. Otherwise the rows in the current data
                // are used.
                populatedRows = _form.IsDraft ? (previousColItems != null ? previousColItems.Count : 0) : actualRows;
            }
            rows = populatedRows;
            // These are defaults. The mode branches below override rows, minrows and maxrows as
            // needed.
            minrows = maxrows = populatedRows;


            if (_isEditingMode)
            {
                // If we are in editing mode, only show one row at a time
                rows = 1;
            }
            else if (repeatableRowsType == RepeatableRowsType.TABLE_REPEATABLE)
            {
                if (_formMode == FormSetting.Mode.AwaitingInput || _isLockMode)
                {
                    // We base the rows only on the actual number of repeated entries if a task is in AWAITINGINPUT mode or the form itself is in an uninitiatlized mode and we only allowed to lock fields.
                    rows = actualRows;
                }
                else
                {
                    // This is null when the sub config has no rowMaxAdd, which selects MAX_ROWS
                    // below.
                    int? rowMaxAdd = subConfig.rowMaxAdd;
                    // On modern forms the populated rows are the minimum, otherwise, for classic forms, rowMinAdd is added to the populated rows
                    minrows = populatedRows + (_isModernForm ? 0 : (subConfig.rowMinAdd ?? 0));
                    // Ensure rows is greater than min
                    rows = Math.Max(actualRows, minrows.Value);
                    // rowMaxAdd is added to the populated rows, without it the maximum is MAX_ROWS
                    maxrows = rowMaxAdd.HasValue ? populatedRows + subConfig.rowMaxAdd : MAX_ROWS;
                }
            }
            else // div repeating fields
            {
                // For fields that are repeatable with divs, even if they show up on the form as repeatable divs in Forms Processor, no rows tag will be added to the xml in the back-end.
                // 1) If a range minimum is set, use it as the minimum rows
                if (field.RangeMin != null) minrows = field.RangeMin;

                // 2) Keep the rows between the range minimum and maximum, and if a row holds preserved or read-only data, don't let the minimum drop below the populated rows
                if (repeatableRowsType == RepeatableRowsType.DIV_REPEATABLE_NO_OTHER)
                {
                    // The minimum is applied before the maximum, so RangeMax wins when the two
                    // conflict. For example, RangeMin 2, 5 actual rows and RangeMax 4 give 4 rows.
                    rows = Math.Max(field.RangeMin.GetValueOrDefault(), actualRows);
                    rows = Math.Min(rows, field.RangeMax == null ? MAX_ROWS : field.RangeMax.GetValueOrDefault());
                    // Test if any of the fields in the row are preserved or read-only
                    if (TestOneRowIsPreservedOrReadonly(colItems))
                    {
                        // minrows is never null here because it was set from populatedRows
                        // earlier. Rows holding preserved or read-only data cannot be removed
                        // below the populated count.
                        minrows = Math.Max(minrows.Value, populatedRows);
                    }
                }
                // 3) otherwise let the rows equal the range minimum
                else if (field.RangeMin != null)
                    rows = field.RangeMin.Value;

                // 4) Let the maximum rows number set to the "rangeMax"
                if (field.RangeMax != null)
                    maxrows = field.RangeMax;
                else
                    maxrows = MAX_ROWS;
            }

            // Locked, read-only or awaiting-input fields get a fixed row count, so rows can be
            // neither added nor removed.
            if (_isLockMode || _IsCurrentFieldInReadOnlySection || _formMode == FormSetting.Mode.AwaitingInput)
            {
                // This runs after every branch above, so it overrides the min and max they
                // computed.
                minrows = maxrows = rows;
            }
            return subConfig;
        }

        private bool TestOneRowIsPreservedOrReadonly(XmlNodeList colItems)
        {
            if (colItems != null && colItems.Count > 0)
            {
                // Only the first row's children are inspected, on the basis that every repeated
                // row carries the same set of fields.
                foreach (XmlNode temp in colItems[0].ChildNodes)
                {
                    int attributeId = 0;
                    // Children with no a_id attribute, or one that is not an integer, are skipped
                    // rather than treated as a match.
                    XmlAttribute xmlAttr = temp.Attributes["a_id"];
                    if (xmlAttr != null && Int32.TryParse(xmlAttr.Value, out attributeId))
                    {
                        var field = FindFieldByAttributeId(attributeId);
                        if (field != null)
                        {
                            // if preserved or readonly
                            if (field.IsPreviousDataPreserved || field.IsReadOnly)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        protected bool TestAttibuteIdExists(XmlNodeList colItems, int? attributeId)
        {
            // Returns false for a null or empty list or a null id.
            if (colItems != null && colItems.Count > 0 && attributeId != null)
                foreach (XmlNode item in colItems[0].ChildNodes)
                {
                    if (attributeId != null && item.SelectSingleNode(String.Format("//*[@a_id ={0}]", attributeId)) != null)
                    {
                        return true;
                    }
                }
            return false;
        }

        private void FormatBackendRowCountAttr(ref string backendRowCountAttr, XmlNodeList list, Field token, int ColTableCount)
        {
            if (!string.IsNullOrEmpty(backendRowCountAttr))
            {
                // Entries are comma-separated. The first entry gets no leading comma.
                backendRowCountAttr += ",";
            }

            bool attributeIdExists = TestAttibuteIdExists(list, _token.AttributeId);

            // This appends an entry such as "12":3, or "12":0 when the attribute id is not found.
            backendRowCountAttr += "\"" + _token.FieldId.ToString() + "\":" + (attributeIdExists ? ColTableCount.ToString() : "0");
        }

        /// <summary>
        /// Get the subtext from the field
        /// </summary>
        /// <param name="field">A field that could contain an object with the key of "subText"</param>
        /// <returns></returns>
        private string GetSubText(Field field)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            serializer.RegisterConverters(new[] { new DynamicJsonConverter() });
            dynamic subConfig = serializer.Deserialize(field.SubLabel, typeof(object));
            return (String)subConfig.subText;
        }
        #endregion
    }
}
