/*
 * Turns form field entities into field data contracts for the API, copying only the properties
 * that the request's field selection asks for. It also builds formula data contracts that tell
 * which fields trigger each field's formula. The query parameters are either passed in ready-made
 * or parsed from mode and field-list strings, and they double as the field selector. When they
 * carry lookup parameters, a lookup service is created to fill parent lists. Get asks the selector
 * once per call, keeps the answers in a FieldsSelectorCache, then converts each field in position
 * order through ConvertToDataContract using that cache.
 */
using E_Forms.Infrastructure;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class FieldServices : ApiQueryServices
    {
        /// <summary>
        /// Controls the population mode checked by Get and IsPopulationNone and, through
        /// _FieldSelector, which properties get copied; it is null only when the first constructor
        /// receives null.
        /// </summary>
        IFieldQueryParameters _FieldQueryParameters;
        /// <summary>
        /// Created only by the string constructor, and only when the parsed parameters carry lookup
        /// parameters; while it is null, LookupPopulatedParentList is left unset.
        /// </summary>
        LookupPopulatedParentFieldService _LookupPopulatedParentFieldService;
        IFieldsSelector _fieldSelector;

        /// <summary>
        /// Casts the query parameters to IFieldsSelector on first use and keeps the result; it
        /// returns null while the parameters are null, and the cast throws InvalidCastException if
        /// the parameters object does not implement the interface.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _FieldQueryParameters != null)
                {
                    _fieldSelector = (IFieldsSelector)_FieldQueryParameters;
                }
                return _fieldSelector;
            }
        }

        /// <summary>
        /// Takes ready-made parameters; no lookup service is created here, so parent lists stay
        /// unset for every field converted by this instance.
        /// </summary>
        public FieldServices(IFieldQueryParameters fieldQueryParameters)
        {
            _FieldQueryParameters = fieldQueryParameters;
        }

        /// <summary>
        /// Parses the mode and field-list strings into FieldQueryParameters, then builds the lookup
        /// service from their lookup part when there is one.
        /// </summary>
        public FieldServices(string fieldMode, string fieldFields)
        {
            _FieldQueryParameters = new FieldQueryParameters(fieldMode, fieldFields);
            if (_FieldQueryParameters.LookupPopulatedParentFieldQueryParameters != null)
            {
                _LookupPopulatedParentFieldService = new LookupPopulatedParentFieldService(_FieldQueryParameters.LookupPopulatedParentFieldQueryParameters);
            }
        }

        public override bool IsPopulationNone
        {
            get { return _FieldQueryParameters.FieldPopulationMode == FieldListingMode.None; }
        }

        /// <summary>
        /// Returns null rather than an empty list when the population mode is None. Otherwise each
        /// field is converted once, in ascending position order, so positions 3, 1, 2 come out as
        /// 1, 2, 3. The input is materialized first so the source enumerable is read only once.
        /// </summary>
        public FieldDCList Get(IEnumerable<cf_fields> fieldList)
        {
            if ((_FieldQueryParameters != null) && (_FieldQueryParameters.FieldPopulationMode == FieldListingMode.None))
            {
                return null;
            }

            var list = fieldList.ToList();
            FieldDCList fieldDcs = new FieldDCList();

            // Selection answers do not depend on the field, so they are computed once here and
            // shared by every conversion in the loop.
            var cache = PopulateSelectorCache();

            // Sort field list by position
            foreach (var field in list.OrderBy(p => p.position))
            {
                fieldDcs.Add(ConvertToDataContract(field, cache));
            }
            return fieldDcs;
        }


        /// <summary>
        /// Builds one FormulaDC for each field whose formula id matches a formula returned by the
        /// repository; fields with no formula id or no match are skipped. Trigger fields and
        /// dataset operands are both found by comparing a formula's operand ids with the member ids
        /// of the fields' dataset mappings. As a result, each operand is either covered by some
        /// trigger field or listed as a dataset operand, never both.
        /// </summary>
        public FormulaDCList GetFormulas(IEnumerable<cf_fields> fieldList)
        {
            // get formulas for the member; there may be more than one formula if the member has children
            List<field_typed_formula> formulas = FormsAppContext.Current.FormulaRepository.ObtainFieldFormula(fieldList);
            FormulaDCList formulaDataContracts = new FormulaDCList();

            foreach (cf_fields field in fieldList)
            {
                field_typed_formula formula = null;
                if (field.field_typed_formula_id != null)
                {
                    // This only account for non-table formula fields
                    formula = formulas.FirstOrDefault(f => f.id == field.field_typed_formula_id.Value);
                }
                if (formula != null)
                {
                    var formulaDataContract = new FormulaDC();
                    formulaDataContract.Expression = formula.expression;
                    formulaDataContract.ParsedExpression = formula.parsed_expression;
                    // Null or non-numeric order text gives null; for example "0012" parses to 12.
                    formulaDataContract.Order = int.TryParse(formula.order, out int order) ? order : (int?)null; // the data model keeps the order as its text ("0001")
                    formulaDataContract.TriggerFields = new List<int>();
                    // remove duplicates (cases where there are multiple functions that have the same trigger;
                    // example: BEFORE(trigger1, trigger2) + YEAR(trigger2) - second trigger represented in two operands.
                    // the data model keeps a formula's operands as the variables it reads: the fields of the form that hold them trigger it
                    foreach (var trigger in fieldList.Where(f => f.cf_bp_dataset != null && formula.operands.Any(m => m.id == f.cf_bp_dataset.member_id)).Distinct().ToList())
                    {
                        // Every field mapped to an operand's member is added, so two fields mapped
                        // to the same member both become triggers; Distinct drops repeated entries
                        // of the same field.
                        formulaDataContract.TriggerFields.Add(trigger.field_id);
                    }
                    // The field that owns the formula receives its result; it can also appear
                    // among its own triggers if its mapped member is one of the operands.
                    formulaDataContract.PopulatedField = field.field_id;
                    formulaDataContract.DatasetOperands = new List<int>();
                    // and those no field of the form holds are read from the process data
                    foreach (var datasetOperand in formula.operands.Where(m => !fieldList.Any(f => f.cf_bp_dataset != null && f.cf_bp_dataset.member_id == m.id)).Distinct().ToList())
                    {
                        // These are member ids taken from the formula's operands, not field ids as
                        // in TriggerFields.
                        formulaDataContract.DatasetOperands.Add(datasetOperand.id);
                    }
                    // Starts from the formula's own error type, which the next check may override.
                    formulaDataContract.ErrorType = formula.GetErrorType().GetTypeString();
                    // A parsed expression that contains both markers is reported as the
                    // unsupported COUNTIF case, whatever error type the formula itself reports.
                    if (formula.parsed_expression != null && formula.parsed_expression.Contains("FUNCPARAMCOUNT") && formula.parsed_expression.Contains("COUNTIF"))
                    {
                        formulaDataContract.ErrorType = FormulaErrorType.FunctionCOUNTIFNotSupported.GetTypeString();
                    }
                    // Set to false for every formula built here; nothing in this method reads
                    // readonly state.
                    formulaDataContract.DisableOnReadonly = false;
                    formulaDataContracts.Add(formulaDataContract);
                }
            }
            return formulaDataContracts;
        }
        /// <summary>
        /// Asks the selector about each data-contract property once, using expressions on a
        /// throwaway FieldDC that only identify the property. The selector must be non-null, so
        /// query parameters must have been supplied.
        /// </summary>
        FieldsSelectorCache PopulateSelectorCache()
        {
            var dc = new FieldDC();

            // Initializer entries run in order, so the backing field read by the date and decimal
            // range entries has already been set by the earlier reads through the property.
            return new FieldsSelectorCache
            {
                sId = _FieldSelector.IsSelected(() => dc.Id),
                sPosition = _FieldSelector.IsSelected(() => dc.Position),
                sLabel = _FieldSelector.IsSelected(() => dc.Label),
                sType = _FieldSelector.IsSelected(() => dc.Type),
                sSubLabel = _FieldSelector.IsSelected(() => dc.SubLabel),
                sHelpText = _FieldSelector.IsSelected(() => dc.Helptext),
                sTooltip = _FieldSelector.IsSelected(() => dc.ToolTip),
                sIsReadonly = _FieldSelector.IsSelected(() => dc.IsReadonly),
                sIsPreviousDataPreserved = _FieldSelector.IsSelected(() => dc.IsPreviousDataPreserved),
                sIsRequired = _FieldSelector.IsSelected(() => dc.IsRequired),
                sAllowQR = _FieldSelector.IsSelected(() => dc.AllowQR),
                sAppendChoices = _FieldSelector.IsSelected(() => dc.AppendChoices),
                sHideSectionLabel = _FieldSelector.IsSelected(() => dc.HideSectionLabel),
                sSize = _FieldSelector.IsSelected(() => dc.Size),
                sCharacterLimit = _FieldSelector.IsSelected(() => dc.CharacterLimit),
                sColumns = _FieldSelector.IsSelected(() => dc.Columns),
                sRows = _FieldSelector.IsSelected(() => dc.Rows),
                sDefaultvalue = _FieldSelector.IsSelected(() => dc.DefaultValue),
                sValidationPattern = _FieldSelector.IsSelected(() => dc.ValidationPattern),
                sIsRepeatable = _FieldSelector.IsSelected(() => dc.IsRepeatable),
                sRangeMin = _FieldSelector.IsSelected(() => dc.RangeMin),
                sRangeMax = _FieldSelector.IsSelected(() => dc.RangeMax),
                sRangeDateTimeMin = _fieldSelector.IsSelected(() => dc.RangeDateTimeMin),
                sRangeDateTimeMax = _fieldSelector.IsSelected(() => dc.RangeDateTimeMax),
                sRangeDecimalMin = _fieldSelector.IsSelected(() => dc.RangeDecimalMin),
                sRangeDecimalMax = _fieldSelector.IsSelected(() => dc.RangeDecimalMax),
                sRangeType = _FieldSelector.IsSelected(() => dc.RangeType),
                sMaxDecimalPlaces = _FieldSelector.IsSelected(() => dc.MaxDecimalPlaces),
                sIsSeparatorEnabled = _FieldSelector.IsSelected(() => dc.IsSeparatorEnabled),
                sIsNumberStringUsedAsText = _FieldSelector.IsSelected(() => dc.IsNumberStringUsedAsText),
                sUseValue = _FieldSelector.IsSelected(() => dc.UseValue),
                sAllowOtherChoice = _FieldSelector.IsSelected(() => dc.AllowOther),
                sOtherChoice = _FieldSelector.IsSelected(() => dc.OtherChoice),
                sFileExtension = _FieldSelector.IsSelected(() => dc.FileExtension),
                sFileMaxSize = _FieldSelector.IsSelected(() => dc.FileMaxSize),
                sCurrencyFormat = _FieldSelector.IsSelected(() => dc.CurrencyFormat),
                sLoadDefaultSignature = _FieldSelector.IsSelected(() => dc.LoadDefaultSignature),
                sClassNames = _FieldSelector.IsSelected(() => dc.ClassNames),
                sAttributeMapped = _FieldSelector.IsSelected(() => dc.AttributeMapped),
                sFormId = _FieldSelector.IsSelected(() => dc.FormId),
                sChoices = _FieldSelector.IsSelected(() => dc.Choices),
                sFormat = _FieldSelector.IsSelected((() => dc.Format)),
                sShowTime = _FieldSelector.IsSelected(() => dc.ShowTime),
                sLookupPopulatedParentList = _FieldSelector.IsSelected(() => dc.LookupPopulatedParentList),
                sComponent = _FieldSelector.IsSelected(() => dc.Component),
                sWrapper = _FieldSelector.IsSelected(() => dc.Wrapper)
            };
        }


        /// <summary>
        /// Copies each selected property from the entity. Unselected string properties are set to
        /// the "__NA" marker, while unselected non-string properties keep FieldDC's defaults.
        /// Nullable numeric flags count as true only when exactly 1: null and 2 both give false.
        /// </summary>
        public FieldDC ConvertToDataContract(cf_fields field, FieldsSelectorCache cache)
        {
            FieldDC fieldDataContract = new FieldDC();

            if (cache.sId)
            {
                fieldDataContract.Id = field.field_id;
            }
            if (cache.sPosition)
            {
                fieldDataContract.Position = field.position;
            }
            fieldDataContract.Label = cache.sLabel ? field.label : "__NA";
            // With Type selected, a field whose type is null or empty makes GetAttributeType
            // throw, which aborts the whole Get call.
            fieldDataContract.Type = cache.sType ? GetAttributeType(field.type) : "__NA";
            fieldDataContract.SubLabel = cache.sSubLabel ? field.sublabel : "__NA";
            fieldDataContract.Helptext = cache.sHelpText ? field.helptext : "__NA";
            fieldDataContract.ToolTip = cache.sTooltip ? field.tooltip : "__NA";
            if (cache.sIsReadonly)
            {
                fieldDataContract.IsReadonly = (field.is_readonly ?? 0) == 1;
            }
            if (cache.sIsPreviousDataPreserved)
            {
                fieldDataContract.IsPreviousDataPreserved = (field.is_previousdatapreserved ?? 0) == 1;
            }
            if (cache.sIsRequired)
            {
                fieldDataContract.IsRequired = (field.is_required ?? 0) == 1;
            }
            if (cache.sAllowQR)
            {
                // allow_QR and append_choices are compared with 1 directly, with no null fallback.
                fieldDataContract.AllowQR = field.allow_QR == 1;
            }
            if (cache.sAppendChoices)
            {
                fieldDataContract.AppendChoices = field.append_choices == 1;
            }
            if (cache.sShowTime)
            {
                fieldDataContract.ShowTime = (field.show_time ?? 0) == 1;
            }
            if (cache.sHideSectionLabel)
            {
                fieldDataContract.HideSectionLabel = (field.hide_section_label ?? 0) == 1;
            }
            if (cache.sSize)
            {
                fieldDataContract.Size = field.size;
            }
            if (cache.sCharacterLimit)
            {
                // The contract's CharacterLimit comes from the entity's length column.
                fieldDataContract.CharacterLimit = field.length;
            }
            if (cache.sColumns)
            {
                fieldDataContract.Columns = field.cols;
            }
            if (cache.sRows)
            {
                fieldDataContract.Rows = field.rows;
            }
            fieldDataContract.DefaultValue = cache.sDefaultvalue ? field.default_value : "__NA";
            fieldDataContract.ValidationPattern = cache.sValidationPattern ? field.validation_pattern : "__NA";
            fieldDataContract.Format = cache.sFormat ? field.format : "__NA";

            if (cache.sRangeMin)
            {
                fieldDataContract.RangeMin = field.range_min;
            }
            if (cache.sRangeMax)
            {
                fieldDataContract.RangeMax = field.range_max;
            }
            if (cache.sRangeDateTimeMin)
            {
                fieldDataContract.RangeDateTimeMin = field.range_datetime_min;
            }
            if (cache.sRangeDateTimeMax)
            {
                fieldDataContract.RangeDateTimeMax = field.range_datetime_max;
            }
            if (cache.sRangeDecimalMin)
            {
                fieldDataContract.RangeDecimalMin = field.range_decimal_min;
            }
            if (cache.sRangeDecimalMax)
            {
                fieldDataContract.RangeDecimalMax = field.range_decimal_max;
            }
            if (cache.sRangeType)
            {
                fieldDataContract.RangeType = field.range_type;
            }
            if (cache.sMaxDecimalPlaces)
            {
                // MaxDecimalPlaces is filled from the max_decimal_digits column.
                fieldDataContract.MaxDecimalPlaces = field.max_decimal_digits;
            }
            if (cache.sIsSeparatorEnabled)
            {
                fieldDataContract.IsSeparatorEnabled = field.IsSeparatorEnabled;
            }
            if (cache.sIsNumberStringUsedAsText)
            {
                fieldDataContract.IsNumberStringUsedAsText = field.IsNumberStringUsedAsText;
            }
            if (cache.sUseValue)
            {
                fieldDataContract.UseValue = (field.is_valueused ?? 0) == 1;
            }
            if (cache.sAllowOtherChoice)
            {
                fieldDataContract.AllowOther = (field.is_otherallowed ?? 0) == 1;
            }
            if (cache.sOtherChoice)
            {
                fieldDataContract.OtherChoice = field.other_choice;
            }
            fieldDataContract.FileExtension = cache.sFileExtension ? field.file_extensions : "__NA";
            if (cache.sFileMaxSize)
            {
                fieldDataContract.FileMaxSize = field.file_max_size;
            }
            if (cache.sCurrencyFormat)
            {
                fieldDataContract.CurrencyFormat = field.currency_format;
            }
            if (cache.sLoadDefaultSignature)
            {
                // Only "1", or "true" in any letter case, counts as true; "yes", "0" or null give
                // false.
                fieldDataContract.LoadDefaultSignature = field.SignatureOptionLoadDefaultSignature == "1" || string.Equals(field.SignatureOptionLoadDefaultSignature, "true", StringComparison.OrdinalIgnoreCase); // the data model keeps the flag as text
            }
            fieldDataContract.ClassNames = cache.sClassNames ? field.class_names : "__NA";
            if (cache.sAttributeMapped)
            {
                // Mapped fields expose attribute and member details. The member must be loaded,
                // since its name is read without a null check, while the parent entity is
                // optional.
                cf_bp_dataset attr = field.cf_bp_dataset;

                if (attr != null)
                {
                    fieldDataContract.AttributeMapped = attr.attribute_id;
                    fieldDataContract.MemberId = attr.member_id;
                    fieldDataContract.MemberName = attr.member.name;
                    fieldDataContract.MemberPath = attr.member_path;
                    if (attr.member.parent_entity != null)
                    {
                        fieldDataContract.MemberParentName = attr.member.parent_entity.name;
                    }
                }
                else
                {
                    /*
                     * Some field may not be mapped to any attribute, e.g. HtmlLabel does not need to be mapped.
                     * In this case, we set AttributeMapped = 0.
                     */
                    fieldDataContract.AttributeMapped = 0;
                }

            }
            if (cache.sFormId)
            {
                // Reads the owning form, which must be loaded; the form-type check below reads it
                // for every field whether or not FormId is selected.
                fieldDataContract.FormId = field.cf_forms.form_id;
            }
            fieldDataContract.Choices = cache.sChoices ? field.choices : "__NA";
            if (cache.sLookupPopulatedParentList)
            {
                // Without a lookup service (first constructor, or no lookup parameters), the list
                // is left unset even when it is selected.
                if (_LookupPopulatedParentFieldService != null)
                {
                    fieldDataContract.LookupPopulatedParentList = _LookupPopulatedParentFieldService.Get(field.cf_field_column_mapping);
                }
            }

            // Component and wrapper are filled only for web task template forms; for other form
            // types they stay unset even when selected.
            if (field.cf_forms.form_type == FormType.WebTaskTemplate)
            {
                if (cache.sComponent)
                {
                    fieldDataContract.Component = field.component;
                }

                if (cache.sWrapper)
                {
                    fieldDataContract.Wrapper = field.wrapper;
                }

            }

            return fieldDataContract;
        }

        /// <summary>
        /// Passes the stored type through unchanged and rejects null or empty with
        /// ArgumentNullException.
        /// </summary>
        string GetAttributeType(string internalType)
        {
            if (string.IsNullOrEmpty(internalType))
            {
                throw new ArgumentNullException("internalType");
            }
            else
            {
                return internalType;
            }
        }

        /// <summary>
        /// Holds one flag per selectable FieldDC property; the flags are filled once per Get by
        /// PopulateSelectorCache and read by ConvertToDataContract for each field.
        /// </summary>
        public class FieldsSelectorCache
        {
            public bool sId { get; set; }
            public bool sLabel { get; set; }
            public bool sType { get; set; }
            public bool sSubLabel { get; set; }
            public bool sHelpText { get; set; }
            public bool sTooltip { get; set; }
            public bool sIsReadonly { get; set; }
            public bool sIsRequired { get; set; }
            public bool sAllowQR { get; set; }
            public bool sAppendChoices { get; set; }
            public bool sHideSectionLabel { get; set; }
            public bool sSize { get; set; }
            public bool sCharacterLimit { get; set; }
            public bool sColumns { get; set; }
            public bool sRows { get; set; }
            public bool sDefaultvalue { get; set; }
            public bool sValidationPattern { get; set; }
            public bool sIsRepeatable { get; set; }
            public bool sPosition { get; set; }
            public bool sIsDecimalEnabled { get; set; }
            public bool sMaxDecimalPlaces { get; set; }
            public bool sIsSeparatorEnabled { get; set; }
            public bool sIsNumberStringUsedAsText { get; set; }
            public bool sFormat { get; set; }
            public bool sRangeMin { get; set; }
            public bool sRangeMax { get; set; }
            public bool sRangeDateTimeMin { get; set; }
            public bool sRangeDateTimeMax { get; set; }
            public bool sRangeDecimalMin { get; set; }
            public bool sRangeDecimalMax { get; set; }
            public bool sRangeType { get; set; }
            public bool sUseValue { get; set; }
            public bool sAllowOtherChoice { get; set; }
            public bool sOtherChoice { get; set; }
            public bool sOptionLabel { get; set; }
            public bool sOptionLabelEx { get; set; }
            public bool sFileExtension { get; set; }
            public bool sFileMaxSize { get; set; }
            public bool sCurrencyFormat { get; set; }
            public bool sLoadDefaultSignature { get; set; }
            public bool sLookupPopulatedParentList { get; set; }
            public bool sClassNames { get; set; }
            public bool sAttributeMapped { get; set; }
            public bool sFormId { get; set; }
            public bool sChoices { get; set; }
            public bool sIsPreviousDataPreserved { get; set; }
            public bool sShowTime { get; set; }
            public bool sComponent { get; set; }
            public bool sWrapper { get; set; }
        }
    }

}
