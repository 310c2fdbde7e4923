/*
 * Holds form-level query settings and the nested field, field-rule, attribute, lookup-rule and
 * theme parameters. Initialize parses the form mode and, unless it is NONE, keeps the form field
 * list and builds field and field-rule parameters. The twelve-string constructor runs that step
 * first and then, under the same condition, adds attribute, lookup-rule and theme parameters.
 * PreLoadingComponents is derived from the field and field-rule modes on first read and then
 * cached.
 */
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Collections.Generic;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class FormQueryParameters : DCFieldsSelectorBase, IFormQueryParameters
    {
        private FormListingMode _FormPopulationMode;
        /// <summary>
        /// Null until PreLoadingComponents is first read; it is then reused, so later changes to
        /// the nested parameters are not reflected.
        /// </summary>
        QuaraZo.EntityModels.QueryObjects.FormPreLoadingComponents _PreLoadingComponents;

        public FormListingMode FormPopulationMode { get { return _FormPopulationMode; } }
        public IFieldQueryParameters FieldQueryParameters { get; set; }
        public IFieldRuleQueryParameters FieldRuleQueryParameters { get; set; }
        public IAttributeQueryParameters AttributeQueryParameters { get; set; }
        public ILookupRuleQueryParameters LookupRuleQueryParameters { get; set; }
        public IThemeQueryParameters ThemeQueryParameters { get; set; }

        public FormPreLoadingComponents PreLoadingComponents
        {
            get
            {
                // Requires FieldQueryParameters and FieldRuleQueryParameters to be set, which
                // happens only when the form mode is not NONE. ProcessQueryParameters reads this
                // property only in that case.
                if (_PreLoadingComponents == null)
                {
                    _PreLoadingComponents = new FormPreLoadingComponents();
                    _PreLoadingComponents.Components = new List<FormComponents> ();
                    // Example: field mode NONE with any other field-rule mode gives Components =
                    // [Rules]; both modes other than NONE give [Fields, Rules].
                    if (this.FieldQueryParameters.FieldPopulationMode != FieldListingMode.NONE)
                    {
                        _PreLoadingComponents.Components.Add(FormComponents.Fields);
                    }
                    if (this.FieldRuleQueryParameters.FieldRulePopulationMode != FieldRuleListingMode.NONE)
                    {
                        _PreLoadingComponents.Components.Add(FormComponents.Rules);
                    }
                }
                return _PreLoadingComponents;
            }
        }

        public FormQueryParameters() { }

        public FormQueryParameters( string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode) :this()
        {
           this.Initialize(formMode, form_fields, fieldMode, field_fields, fieldRuleMode);
        }

        /// <summary>
        /// The five-string constructor runs first and sets the form mode that this check reads.
        /// ProcessQueryParameters uses the five-string overload, so forms built there get no
        /// attribute, lookup-rule or theme parameters.
        /// </summary>
        public FormQueryParameters(string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode,
            string attributeMode, string attribute_fields, string variableMode, string variable_fields,
            string lookupRuleMode, string lookupRuleFields, string themeMode)
            : this(formMode, form_fields, fieldMode, field_fields, fieldRuleMode)
        {
            if (_FormPopulationMode != FormListingMode.NONE)
            {
                this.AttributeQueryParameters = new AttributeQueryParameters(attributeMode, attribute_fields, variableMode, variable_fields);
                // The last three lookup-rule arguments are fixed to "all" and can't be chosen by
                // the caller.
                this.LookupRuleQueryParameters = new LookupRuleQueryParameters(lookupRuleMode, lookupRuleFields, "all", "all", "all");
                this.ThemeQueryParameters = new ThemeQueryParameters(themeMode);
            }
        }

        public void Initialize(string formMode, string form_fields, string fieldMode, string field_fields, string fieldRuleMode)
        {
            // Case is ignored; a string that can't be parsed gives the enum's default value.
            Enum.TryParse<FormListingMode>(formMode, true, out _FormPopulationMode);

            if (_FormPopulationMode != FormListingMode.NONE)
            {
                _FieldArrayStr = form_fields;
                this.FieldQueryParameters = new FieldQueryParameters(fieldMode, field_fields);
                this.FieldRuleQueryParameters = new FieldRuleQueryParameters(fieldRuleMode);
            }
        }

    }
}
