/*
 * Builds the field values of one submission by loading a form's field definitions and pulling each
 * mapped field's value out of an XML data document. GetDataFromDb works on the inherited _DB
 * context, or on a new one for the call. It first fills fieldDefinitionListData, then walks those
 * definitions in order, adding one FieldEntry per field that has an AttributeNameMapped.
 * Dataset-group, checkbox and plain fields are read from the XML in different ways. FieldEntry
 * serializes as a field element with id and either value or values.
 */
using QuaraZo.Api.DataContract.Status;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Xml;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "fields", ItemName = "field", Namespace = "")]
    [KnownType(typeof(FieldList))]
    public class FieldEntryList : BaseModelList<FieldEntry>
    {
        public int SubmissionId { get; set; }

        /// <summary>
        /// Filled by GetFieldDefinition and read by ConvertBPDataToFormSubmission, so definitions
        /// must be loaded before conversion.
        /// </summary>
        public FieldListData fieldDefinitionListData { get; set; }

        public FieldEntryList() : base() { }

        #region GetSuibmissionData
        public void GetDataFromDb(int formId, List<int> formFieldIdSelected, bool includeFieldStructure, string[] responseElement, XmlDocument bpData)
        {
            if (_DB != null)
            {
                ProcessFieldEntryData(formId, formFieldIdSelected, includeFieldStructure, responseElement, bpData);
            }
            else
            {
                // A context is created only when none was supplied, and it is disposed when this
                // call ends.
                using (_DB = new FormsEntities())
                {
                    ProcessFieldEntryData(formId, formFieldIdSelected, includeFieldStructure, responseElement, bpData);
                }
            }
        }

        private void GetFieldDefinition(int formId, bool includeFieldStructure, string[] fieldStructureElement, List<int> formFieldIdSelected = null)
        {
            fieldDefinitionListData = new FieldListData(formId);
            // responseElement becomes the element selection for the definitions; the load uses the
            // shared _DB, so it must run inside GetDataFromDb.
            fieldDefinitionListData.parameterOptions = new FieldDefinitionOptions(formFieldIdSelected, fieldStructureElement, true);
            fieldDefinitionListData.HasParameterOptions = true;
            fieldDefinitionListData.GetDataFromDb(_DB);
        }

        private void ProcessFieldEntryData(int formId, List<int> formFieldIdSelected, bool includeFieldStructure, string[] responseElement, XmlDocument bpData)
        {
            GetFieldDefinition(formId, includeFieldStructure, responseElement, formFieldIdSelected);
            ConvertBPDataToFormSubmission(bpData);
        }
        private void ConvertBPDataToFormSubmission(XmlDocument bpData)
        {
            foreach (var field in fieldDefinitionListData.FieldList)
            {
                FieldEntry fieldEntry = new FieldEntry() { FieldId = field.FieldId };
                string currentValue = "";
                // Every lookup is rooted here, so a field mapped to "Address" is read from
                // "dataset/Address".
                const string context = "dataset/";

                // Fields without a mapped attribute get no entry at all.
                if (!String.IsNullOrEmpty(field.AttributeNameMapped))
                {
                    if (CommonUtils.DatasetGroup.IsDatasetGroup(field._TYPE))
                    {
                        // Each part of a dataset group is a child node, for example parts a, b and
                        // c with values "x", missing and "z" give "x||z".
                        foreach (string fieldName in CommonUtils.DatasetGroup.DatasetItems(field._TYPE))
                        {
                            XmlNode advanceValue = bpData.SelectSingleNode(context + field.AttributeNameMapped + "/" + fieldName);
                            if (advanceValue != null)
                            {
                                // Only dataset-group parts are HTML-encoded, which needs a live
                                // HTTP request.
                                currentValue += HttpContext.Current.Server.HtmlEncode(advanceValue.InnerText);
                            }

                            // The separator is added even when a part is missing, so the positions
                            // stay aligned.
                            currentValue += "|";
                        }

                        if (currentValue.Length > 0)
                        {
                            // This drops the trailing separator, turning "x||z|" into "x||z".
                            currentValue = currentValue.Remove(currentValue.Length - 1);
                        }

                        fieldEntry.FieldValue = currentValue;
                    }
                    else if (field._TYPE == "checkbox")
                    {
                        //special handling for checkbox field
                        //only captures the keys of the selected values
                        //select all children checkbox node that equals to "checked" to the fieldEntry.FieldValue for the FieldList
                        XmlNodeList checkboxValueList = bpData.SelectNodes(context + field.AttributeNameMapped + "/*");
                        if (checkboxValueList != null)
                        {
                            OptionLabelDictionary optionDictionary = field.Option_Label;
                            // Only child nodes whose text is "checked" count, and each node name
                            // is mapped to its first option key. For example, opt1 checked, opt2
                            // blank and opt3 checked, with keys "1" and "3", give "1,3," and then
                            // "1,3".
                            currentValue = checkboxValueList.Cast<XmlNode>().Where(
                                node => node.InnerText == "checked").Aggregate(
                                    currentValue, (current, node) => current + (optionDictionary.KeysFromValue(node.Name).FirstOrDefault()) + ",");
                            // If nothing is checked, FieldValue stays null and is left out of the
                            // output.
                            if (currentValue.Length > 0)
                            {
                                fieldEntry.FieldValue = currentValue.Substring(0, currentValue.Length - 1);
                            }
                        }
                    }
                    else
                    {
                        XmlNode simpleValue = bpData.SelectSingleNode(context + field.AttributeNameMapped);
                        if (simpleValue != null)
                        {
                            // Plain values are taken as raw text, without HTML encoding.
                            fieldEntry.FieldValue = simpleValue.InnerText;
                        }
                    }

                    // The entry is added even when no node was found; a null FieldValue is then
                    // not serialized.
                    Add(fieldEntry);
                }
            }
        }

        /// <summary>
        /// Only the exact string "True" marks a repeatable field; it gets an empty value list that
        /// GetMultipleValue fills from repeatIdIndex onward, while any other field takes its single
        /// value.
        /// </summary>
        private void ProcessLastFieldEntry(string isRepeatable, cf_data_view fieldData, out FieldEntry fieldEntry, int repeatIdIndex = 0)
        {
            if (isRepeatable == "True")
            {
                fieldEntry = new FieldEntry(fieldData.field_id);
                fieldEntry.FieldMultiValues = new FieldMultiValues();

                GetMultipleValue(fieldData, fieldEntry, ref repeatIdIndex);
            }
            else
                fieldEntry = new FieldEntry(fieldData.field_id, fieldData.value);
        }

        private void GetMultipleValue(cf_data_view cf_submission, FieldEntry submissionEntryField, ref int repeatIdIndex)
        {
            // Pads gaps so that list position equals repeat_id: with repeatIdIndex 0 and a row at
            // repeat_id 2 with value " a ", the list becomes "", "", "a" and the index ends at 3.
            if (cf_submission.repeat_id > repeatIdIndex)
            {
                while (repeatIdIndex < cf_submission.repeat_id)
                {
                    submissionEntryField.FieldMultiValues.Add("");
                    repeatIdIndex += 1;
                }
            }

            // A row whose repeat_id is below the index, such as a duplicate, adds nothing.
            if (cf_submission.repeat_id == repeatIdIndex)
            {
                if (String.IsNullOrEmpty(cf_submission.value))
                {
                    submissionEntryField.FieldMultiValues.Add("");
                }
                else
                    submissionEntryField.FieldMultiValues.Add(cf_submission.value.Trim());

                repeatIdIndex += 1;
            }
        }
        #endregion

    }

    [DataContract(Name = "field", Namespace = "")]
    public class FieldEntry : BaseModel
    {
        /// <summary>
        /// EmitDefaultValue=false leaves out an id of 0 and a null value or values.
        /// </summary>
        [DataMember(Order = 0, Name = "id", EmitDefaultValue = false)]
        public int FieldId { get; set; }

        [DataMember(Order = 1, Name = "value", EmitDefaultValue = false)]
        public string FieldValue { get; set; }

        [DataMember(Order = 2, Name = "values", EmitDefaultValue = false)]
        public FieldMultiValues FieldMultiValues { get; set; }

        /// <summary>
        /// Has no DataMember, so it is never serialized.
        /// </summary>
        public bool IsMultiValue { get; set; }

        public FieldEntry() { }

        public FieldEntry(int fieldId)
        {
            FieldId = fieldId;
        }

        public FieldEntry(int fieldId, string fieldValue) : this(fieldId)
        {
            FieldValue = fieldValue;
        }

        public FieldEntry(int fieldId, FieldMultiValues fieldMultiValues) : this(fieldId)
        {
            FieldMultiValues = fieldMultiValues;
        }
    }
}
