/*
 * Maps a form field between its database row (cf_fields) and the serialized API contract, in both
 * directions. GetDataFromDb reads the inherited parameter options and decides whether
 * GetAllDataFromDb copies every column or only the ones the caller selected. Columns that are not
 * selected get 0, null or false, so EmitDefaultValue=false drops most of them from the output.
 * GetAllDataFromDb also derives the attribute id, mapped attribute name and repeatable flag from
 * the linked dataset, and parses the choices JSON into a label dictionary. It then loads the
 * lookup parent list and the form generator data, in that order. WriteDataToDb copies the writable
 * properties back onto an entity and writes lookup rules only when a rule map is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using WebCommonCtrls;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "field", Namespace = "")]
    public partial class Field: BaseModel
    {
        /// <summary>
        /// Because EmitDefaultValue is false, a FormId of 0 is left out of the serialized output.
        /// </summary>
        [DataMember(Order = 0, Name = "formId", EmitDefaultValue = false)]
        public int FormId { get; set; }

        /// <summary>
        /// This member has no EmitDefaultValue=false, so fieldId is always serialized, even when it
        /// holds 0 because it was not selected.
        /// </summary>
        [DataMember(Order = 1, Name = "fieldId")]
        public int FieldId { get; set; }

        [DataMember(Order = 2, Name = "position", EmitDefaultValue = false)]
        public int Position { get; set; }

        [DataMember(Order = 3, Name = "label", EmitDefaultValue = false)]
        public string Label { get; set; }

        [DataMember(Order = 4, Name = "subLabel", EmitDefaultValue = false)]
        public string SubLabel { get; set; }

        [DataMember(Order = 5, Name = "helpText", EmitDefaultValue = false)]
        public string Helptext { get; set; }

        [DataMember(Order = 6, Name = "tooltip", EmitDefaultValue = false)]
        public string ToolTip { get; set; }

        [DataMember(Order = 7, Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>
        /// False is the default for bool and is not emitted. A client therefore cannot tell an
        /// unselected flag from one that is really false.
        /// </summary>
        [DataMember(Order = 8, Name = "isRequired", EmitDefaultValue = false)]
        public bool IsRequired { get; set; }

        [DataMember(Order = 9, Name = "isHidden", EmitDefaultValue = false)]
        public bool IsHidden { get; set; }

        [DataMember(Order = 10, Name = "isUnique", EmitDefaultValue = false)]
        public bool IsUnique { get; set; }

        /// <summary>
        /// For int? the default is null, so null is omitted but an explicit 0 is still emitted.
        /// </summary>
        [DataMember(Order = 11, Name = "size", EmitDefaultValue = false)]
        public int? Size { get; set; }

        [DataMember(Order = 12, Name = "length", EmitDefaultValue = false)]
        public int? Length { get; set; }

        [DataMember(Order = 13, Name = "cols", EmitDefaultValue = false)]
        public int? Cols { get; set; }

        [DataMember(Order = 14, Name = "rows", EmitDefaultValue = false)]
        public int? Rows { get; set; }

        [DataMember(Order = 15, Name = "defaultvalue", EmitDefaultValue = false)]
        public string DefaultValue { get; set; }

        [DataMember(Order = 16, Name = "format", EmitDefaultValue = false)]
        public string Format { get; set; }

        [DataMember(Order = 17, Name = "rangeType", EmitDefaultValue = false)]
        public string RangeType { get; set; }

        [DataMember(Order = 18, Name = "rangeMin", EmitDefaultValue = false)]
        public int? RangeMin { get; set; }

        [DataMember(Order = 19, Name = "rangeMax", EmitDefaultValue = false)]
        public int? RangeMax { get; set; }

        [DataMember(Order = 20, Name = "Settings", EmitDefaultValue = false)]
        public string Settings { get; set; }

        [DataMember(Order = 21, Name = "layout", EmitDefaultValue = false)]
        public string Layout { get; set; }

        [DataMember(Order = 22, Name = "choices", EmitDefaultValue = false)]
        public string Choices { get; set; }

        [DataMember(Order = 23, Name = "subfields", EmitDefaultValue = false)]
        public string Subfields { get; set; }

        [DataMember(Order = 24, Name = "classNames", EmitDefaultValue = false)]
        public string ClassNames { get; set; }

        [DataMember(Order = 25, Name = "isReadonly", EmitDefaultValue = false)]
        public bool IsReadOnly { get; set; }

        [DataMember(Order = 26, Name = "lfField", EmitDefaultValue = false)]
        public string LFField { get; set; }

        [DataMember(Order = 27, Name = "useVal", EmitDefaultValue = false)]
        public bool IsUseVal { get; set; }

        [DataMember(Order = 28, Name = "isDigits", EmitDefaultValue = false)]
        public bool IsDigits { get; set; }

        [DataMember(Order = 29, Name = "isAllowOther", EmitDefaultValue = false)]
        public bool IsAllowOther { get; set; }

        [DataMember(Order = 30, Name = "otherChoice", EmitDefaultValue = false)]
        public string OtherChoice { get; set; }

        [DataMember(Order = 31, Name = "customFieldName", EmitDefaultValue = false)]
        public string CustomFieldName { get; set; }

        [DataMember(Order = 32, Name = "validationPattern", EmitDefaultValue = false)]
        public string ValidationPattern { get; set; }

        /// <summary>
        /// Filled only for a fixed set of field types in GetAllDataFromDb. For every other type it
        /// stays null and is omitted.
        /// </summary>
        [DataMember(Order = 33, Name = "optionLabel", EmitDefaultValue = false)]
        public OptionLabelDictionary Option_Label { get; set; }

        /// <summary>
        /// Holds the text "Yes" or "No" rather than a bool. "Yes" is set only when the linked
        /// dataset is a cf_bp_collection_attributes.
        /// </summary>
        [DataMember(Order = 34, Name = "isRepeatable", EmitDefaultValue = false)]
        public string isRepeatable { get; set; }

        /// <summary>
        /// Set from the matching dataset's attribute_id. For table or collection fields with no
        /// dataset, it is taken from the size column.
        /// </summary>
        [DataMember(Order = 35, Name = "attributeID", EmitDefaultValue = false)]
        public int attributeID { get; set; }

        [DataMember(Order = 36, Name = "attributeNameMapped", EmitDefaultValue = false)]
        public string AttributeNameMapped { get; set; }

        [DataMember(Order = 37, Name = "lookupPopulatedParentList", EmitDefaultValue = false)]
        public LookupPopulatedParentFieldList LookupPopulatedParentList { get; set; }

        [DataMember(Order = 38, Name = "fileExtension", EmitDefaultValue = false)]
        public string FileExtension { get; set; }

        /// <summary>
        /// When not selected, this gets 0 instead of null. 0 is not the default of int?, so it is
        /// still serialized.
        /// </summary>
        [DataMember(Order = 39, Name = "fileMaxSize", EmitDefaultValue = false)]
        public int? FileMaxSize { get; set; }

        [DataMember(Order = 40, Name = "currencyFormat", EmitDefaultValue = false)]
        public string CurrencyFormat { get; set; }

        /// <summary>
        /// Carries no DataMember, so it is not serialized. It takes the linked dataset's raw
        /// attribute_id whatever the selection is and whatever the group-name matching decides.
        /// </summary>
        public int AttributeIdMapped { get; set; }

        /// <summary>
        /// Lower-cased copy of the stored type, used for every type comparison below. It is set
        /// even when Type itself is not selected, and it is not serialized.
        /// </summary>
        public string _TYPE { get; set; }

        public Field() { }

        /// <summary>
        /// Entry point for loading from the database. A selection array is passed on only when
        /// parameter options exist and name selected elements; otherwise every column is copied.
        /// </summary>
        public void GetDataFromDb(cf_fields cf_field)
        {
            if (HasParameterOptions)
            {
                // The options are read as FieldDefinitionOptions; ElementSelected is the list of
                // property names the caller asked for.
                var fieldDefinitionOption = parameterOptions as FieldDefinitionOptions;
                if (fieldDefinitionOption.ElementSelected != null)
                {
                    GetAllDataFromDb(cf_field, fieldDefinitionOption.ElementSelected);
                }
                else
                {
                    GetAllDataFromDb(cf_field);
                }
            }
            else
            {
                GetAllDataFromDb(cf_field);
            }
        }

        /// <summary>
        /// A null elementsSelected means a full copy. A non-null array keeps a column only when
        /// IsSelected reports that property as chosen, and resets it to its type's empty value
        /// otherwise.
        /// </summary>
        public void GetAllDataFromDb(cf_fields cfField, string[] elementsSelected=null)
        {
            var selectedArr = elementsSelected;
            // Every assignment below follows the same pattern. With no array, the column is
            // copied. With an array, the column is kept if IsSelected matches the property from
            // the lambda, and otherwise 0, null or false is used.
            FieldId = selectedArr != null ? (this.IsSelected(f => f.FieldId, selectedArr) ? cfField.field_id : 0 ) : cfField.field_id;
            Position = selectedArr != null ? (this.IsSelected(f => f.Position, selectedArr) ? cfField.position : 0) : cfField.position;
            Label = selectedArr != null ? (this.IsSelected(f => f.Label, selectedArr) ? cfField.label : null) : cfField.label;
            SubLabel = selectedArr != null ? (this.IsSelected(f => f.SubLabel, selectedArr) ? cfField.sublabel : null) : cfField.sublabel;
            Helptext = selectedArr != null ? (this.IsSelected(f => f.Helptext, selectedArr) ? cfField.helptext : null) : cfField.helptext;
            ToolTip = selectedArr != null ? (this.IsSelected(f => f.ToolTip, selectedArr) ? cfField.tooltip : null) : cfField.tooltip;
            // Set before, and independent of, the selected Type, so the type checks below still
            // work when the client did not ask for Type.
            _TYPE = cfField.type.ToLower();
            Type = selectedArr != null ? (this.IsSelected(f => f.Type, selectedArr) ? cfField.type : null) : cfField.type;
            IsRequired = selectedArr != null ? (this.IsSelected(f => f.IsRequired, selectedArr) ? cfField.IsRequired : false) : cfField.IsRequired;
            IsHidden = selectedArr != null ? (this.IsSelected(f => f.IsHidden, selectedArr) ? cfField.IsHidden : false) : cfField.IsHidden;
            IsUnique = selectedArr != null ? (this.IsSelected(f => f.IsUnique, selectedArr) ? cfField.IsUnique : false) : cfField.IsUnique;
            Size = selectedArr != null ? (this.IsSelected(f => f.Size, selectedArr) ? cfField.size : (int?)null) : cfField.size;
            Length = selectedArr != null ? (this.IsSelected(f => f.Length, selectedArr) ? cfField.length : (int?)null) : cfField.length;
            Cols = selectedArr != null ? (this.IsSelected(f => f.Cols, selectedArr) ? cfField.cols : (int?)null) : cfField.cols;
            Rows = selectedArr != null ? (this.IsSelected(f => f.Rows, selectedArr) ? cfField.rows : (int?)null) : cfField.rows;
            DefaultValue = selectedArr != null ? (this.IsSelected(f => f.DefaultValue, selectedArr) ? cfField.default_value : null) : cfField.default_value;
            Format = selectedArr != null ? (this.IsSelected(f => f.Format, selectedArr) ? cfField.format : null) : cfField.format;
            RangeType = selectedArr != null ? (this.IsSelected(f => f.RangeType, selectedArr) ? cfField.range_type : null) : cfField.range_type;
            RangeMin = selectedArr != null ? (this.IsSelected(f => f.RangeMin, selectedArr) ? cfField.range_min : (int?)null) : cfField.range_min;
            RangeMax = selectedArr != null ? (this.IsSelected(f => f.RangeMax, selectedArr) ? cfField.range_max : (int?)null) : cfField.range_max;
            Settings = selectedArr != null ? (this.IsSelected(f => f.Settings, selectedArr) ? cfField.settings : null) : cfField.settings;
            Layout = selectedArr != null ? (this.IsSelected(f => f.Layout, selectedArr) ? cfField.layout : null) : cfField.layout;
            Choices = selectedArr != null ? (this.IsSelected(f => f.Choices, selectedArr) ? cfField.choices : null) : cfField.choices;
            Subfields = selectedArr != null ? (this.IsSelected(f => f.Subfields, selectedArr) ? cfField.subfields : null) : cfField.subfields;
            ClassNames = selectedArr != null ? (this.IsSelected(f => f.ClassNames, selectedArr) ? cfField.class_names : null) : cfField.class_names;
            IsReadOnly = selectedArr != null ? (this.IsSelected(f => f.IsReadOnly, selectedArr) ? cfField.IsReadOnly : false) : cfField.IsReadOnly;
            IsUseVal = selectedArr != null ? (this.IsSelected(f => f.IsUseVal, selectedArr) ? cfField.IsValueUsed : false) : cfField.IsValueUsed;
            IsDigits = selectedArr != null ? (this.IsSelected(f => f.IsDigits, selectedArr) ? cfField.IsDigits : false) : cfField.IsDigits;
            IsAllowOther = selectedArr != null ? (this.IsSelected(f => f.IsAllowOther, selectedArr) ? cfField.IsOtherAllowed : false) : cfField.IsOtherAllowed;
            OtherChoice = selectedArr != null ? (this.IsSelected(f => f.OtherChoice, selectedArr) ? cfField.other_choice : null) : cfField.other_choice;
            CustomFieldName = selectedArr != null ? (this.IsSelected(f => f.CustomFieldName, selectedArr) ? cfField.custom_field_name : null) : cfField.custom_field_name;
            ValidationPattern = selectedArr != null ? (this.IsSelected(f => f.ValidationPattern, selectedArr) ? cfField.validation_pattern : null) : cfField.validation_pattern;
            FileExtension = selectedArr != null ? (this.IsSelected(f => f.FileExtension, selectedArr) ? cfField.file_extensions : null) : cfField.file_extensions;
            // Unlike the other nullable columns, a deselected FileMaxSize becomes 0, not null.
            FileMaxSize = selectedArr != null ? (this.IsSelected(f => f.FileMaxSize, selectedArr) ? cfField.file_max_size : (int?)0) : cfField.file_max_size;
            CurrencyFormat = selectedArr != null ? (this.IsSelected(f => f.CurrencyFormat, selectedArr) ? cfField.currency_format : null) : cfField.currency_format;

            //get attribute info if any
            cf_bp_dataset searchDataset = cfField.cf_bp_dataset;

            // Attribute id lookup. Grouped types must match a specific attribute name, while other
            // types use the linked dataset directly.
            if (searchDataset != null)
            {
                if (DatasetGroup.IsDatasetGroup(_TYPE))
                {
                    // For a grouped type, the first entry of the type's DatasetItems list is taken
                    // as the expected suffix. The section name is everything before the last
                    // underscore of attribute_name.
                    String attachedLabel = DatasetGroup.DatasetItems(_TYPE)[0];
                    String sectionName = searchDataset.attribute_name.Substring(0, searchDataset.attribute_name.LastIndexOf("_"));
                    // Keeps the dataset only if its name equals the section plus "_" plus that
                    // first item. For example, "Addr_City" with first item "Street" gives
                    // "Addr_Street", which does not match, so the result is null and attributeID
                    // stays 0.
                    searchDataset = new[] { cfField.cf_bp_dataset }.Where(i => (i.attribute_name == (sectionName + "_" + attachedLabel))).FirstOrDefault();
                }

                // Re-checked because the group filter above can clear searchDataset.
                if (searchDataset != null)
                {
                    attributeID = selectedArr != null ? (this.IsSelected(f => f.attributeID, selectedArr) ? searchDataset.attribute_id : 0) : searchDataset.attribute_id;
                }
            }
            else if (Type == "table" || Type == "collection")
            {
                // With no dataset, table and collection fields store their attribute id in the
                // size column. A null size becomes 0. This value ignores the selection.
                attributeID = cfField.size ?? 0;
            }

            var attrName = "";
            // Defaults kept when no dataset is linked: an empty mapped name and a non-repeatable
            // field.
            isRepeatable = "No";

            if (cfField.cf_bp_dataset != null)
            {
                var tempDataSet = cfField.cf_bp_dataset;
                AttributeIdMapped = tempDataSet.attribute_id;
                var datasetAttributeName = tempDataSet.attribute_name;

                // For grouped types, the mapped name is the section part, for example "Addr" from
                // "Addr_City". If there is no underscore, the name stays empty.
                if (DatasetGroup.IsDatasetGroup(_TYPE))
                {
                    if (datasetAttributeName.LastIndexOf("_") != -1)
                    {
                        attrName = datasetAttributeName.Substring(0, datasetAttributeName.LastIndexOf("_"));
                    }
                }
                else
                {
                    attrName = tempDataSet.attribute_name;
                }

                // A runtime type check on the dataset entity. Collection attribute rows mark the
                // field as repeatable.
                if (tempDataSet is cf_bp_collection_attributes)
                {
                    isRepeatable = "Yes";
                }
            }

            // Only the mapped name goes through selection. AttributeIdMapped and isRepeatable are
            // always filled.
            AttributeNameMapped = selectedArr != null ? (this.IsSelected(f => f.AttributeNameMapped, selectedArr) ? attrName : null) : attrName;

            // Choices are parsed only for these lower-cased types, whether or not Choices was
            // selected.
            if (_TYPE == "select" || _TYPE == "radio" || _TYPE == "single line" || _TYPE == "dropdown" || _TYPE == "checkbox" || _TYPE == "table")
            {
                Option_Label = GetAndProcessFieldChoices(cfField);
            }

            // Always created and loaded, so the list is non-null after a database load.
            LookupPopulatedParentList = new LookupPopulatedParentFieldList();
            LookupPopulatedParentList.GetDataFromDb(cfField);
            // Runs last, after every column and derived value above has been set.
            GetFormGeneratorDataFromDb(cfField);
        }

        /// <summary>
        /// Returns null when the row has no choices. Otherwise it returns a dictionary holding
        /// every key/value pair of every JSON object in the choices text, in order, with duplicate
        /// keys renamed.
        /// </summary>
        public static OptionLabelDictionary GetAndProcessFieldChoices(cf_fields cfField)
        {
            if (cfField.choices != null)
            {
                var option_Label = new OptionLabelDictionary();
                var choicesStr = cfField.choices;
                var jSer = new JavaScriptSerializer();
                jSer.RegisterConverters(new[] { new DynamicJsonConverter() });

                // A single object such as {"a":"A"} is wrapped to [{"a":"A"}], so the loop below
                // can always iterate a list.
                if (!choicesStr.StartsWith("["))
                {
                    choicesStr = "[" + choicesStr + "]";
                }

                // The DynamicJsonConverter lets each deserialized object be used dynamically,
                // including the GetDictionary call below.
                dynamic choiceLists = jSer.Deserialize(choicesStr, typeof(object));

                foreach (dynamic choices in choiceLists)
                {
                    foreach (dynamic item in choices.GetDictionary())
                    {
                        // Duplicate keys, even across objects, are renamed rather than
                        // overwritten. [{"x":"1"},{"x":"2"}] yields the keys "x" and "x (1)".
                        option_Label.Add(FindUniqueKeyValue(item.Key, option_Label.Keys), item.Value);
                    }
                }

                return option_Label;
            }

            return null;
        }

        /// <summary>
        /// Tries Hint first, then "Hint (1)" up to "Hint (98)", and returns the first one not
        /// already in the key collection. If all of them are taken, Hint itself is returned.
        /// </summary>
        static string FindUniqueKeyValue(string Hint, Dictionary<string, string>.KeyCollection nameValuePair)
        {
            //unique it by appending a number
            var temp_name = Hint;

            for (var i = 1; i < 100; i++)
            {
                if (!nameValuePair.Contains(temp_name))
                {
                    return temp_name;
                }

                // Built after the check, so iteration i tests the name from i-1. On i=2, for
                // example, "Hint (1)" is tested.
                temp_name = Hint + " (" + i + ")";
            }

            return Hint;
        }
        /// <summary>
        /// Turns a bool into the text "True" for true and null for false, so a false value produces
        /// no text.
        /// </summary>
        private string GetBoolValue(bool boolValue)
        {
            if (!boolValue)
            {
                return null;
            }

            return "True";
        }

        /// <summary>
        /// Nullable overload: null stays null, and any other value goes through the bool overload.
        /// </summary>
        private string GetBoolValue(bool? boolValue)
        {
            if (boolValue == null)
            {
                return null;
            }

            return GetBoolValue(boolValue.Value);
        }

        /// <summary>
        /// Copies the properties back without any selection filtering, so unselected or omitted
        /// values overwrite the entity with 0, null or false. FormId, attributeID,
        /// AttributeNameMapped and Option_Label are not written.
        /// </summary>
        public void WriteDataToDb(cf_fields cfField, Dictionary<int, cf_lookup_rules> LookupRules = null)
        {
            cfField.field_id = FieldId;
            cfField.position = Position;
            cfField.label = Label;
            cfField.sublabel = SubLabel;
            cfField.helptext = Helptext;
            cfField.tooltip = ToolTip;
            cfField.type = Type;
            cfField.IsRequired = IsRequired;
            cfField.IsHidden = IsHidden;
            cfField.IsUnique = IsUnique;
            cfField.size = Size;
            cfField.length = Length;
            cfField.cols = Cols;
            cfField.rows = Rows;
            cfField.default_value = DefaultValue;
            cfField.format = Format;
            cfField.range_type = RangeType;
            cfField.range_min = RangeMin;
            cfField.range_max = RangeMax;
            cfField.settings = Settings;
            cfField.layout = Layout;
            cfField.choices = Choices;
            cfField.subfields = Subfields;
            cfField.class_names = ClassNames;
            cfField.IsReadOnly = IsReadOnly;
            cfField.IsValueUsed = IsUseVal;
            cfField.IsDigits = IsDigits;
            cfField.IsOtherAllowed = IsAllowOther;
            cfField.other_choice = OtherChoice;
            cfField.custom_field_name = CustomFieldName;
            cfField.validation_pattern = ValidationPattern;

            cfField.file_extensions = FileExtension;
            cfField.file_max_size = FileMaxSize;
            cfField.currency_format = CurrencyFormat;            

            // Lookup rules are written only when a rule map is supplied. Without one, the entity's
            // lookup data is left as it is.
            if (LookupRules != null)
            {
                LookupPopulatedParentList.WriteDataToDb(cfField, LookupRules);
            }
        }

        /// <summary>
        /// Reads a bool from text: null gives false, and any casing of "true" gives true.
        /// </summary>
        private bool SetBoolValue(string boolString)
        {
            if (boolString == null)
            {
                return false;
            }

            return boolString.ToLower() == "true";
        }
 
    }
}
