/*
 * Loads a single cf_forms row by form_id with optional related data, mapping each requested
 * FormComponents value to include paths rooted at the form itself. GetEagerLoadingEntities
 * collects these paths, drops duplicates and hands them to the base QueryByKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.EntityModels.QueryObjects.Specifications;
using QuaraZo.EntityModels.QueryObjects.Views;

namespace QuaraZo.EntityModels.QueryObjects
{
    public class FormQueryObject : QueryObject<cf_forms>
    {
        /// <summary>
        /// No extra filter is applied, so only the key selects the form.
        /// </summary>
        public cf_forms QueryByKey(Int32 keyValue
            , FormPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return base.QueryByKey("form_id", keyValue, GetEagerLoadingEntities(eagerLoadingMode), null, entityContext);
        }

        /// <summary>
        /// A null mode means no includes, and a null Components list gives an empty sequence.
        /// Distinct matters when a component is listed twice: Rules listed twice still yields each
        /// of its three paths only once.
        /// </summary>
        protected IEnumerable<string> GetEagerLoadingEntities(FormPreLoadingComponents eagerLoadingMode)
        {
            if (eagerLoadingMode == null)
                return null;
            List<string> eagerLoadingMetaList = new List<string>() ;

            if (eagerLoadingMode.Components != null)
            {
                foreach (FormComponents pComponent in eagerLoadingMode.Components)
                {
                    var eagerLoadingMappingResult = EagerLoadingMappingForForm(pComponent);
                    if (eagerLoadingMappingResult != null)
                    {
                        eagerLoadingMetaList.AddRange(eagerLoadingMappingResult);
                    }
                }
            }
            return eagerLoadingMetaList.Distinct();
        }

        private IEnumerable<string> EagerLoadingMappingForForm(FormComponents pComponent)
        {
            switch (pComponent)
            {
                case FormComponents.Fields: return new string[] { "cf_fields", "cf_fields.cf_bp_dataset" }; 
                case FormComponents.Rules: return new string[] 
                { 
                    "cf_rules", 
                    "cf_rules.cf_rule_target", 
                    "cf_rules.cf_rule_criterion" 
                };
                case FormComponents.Theme: return new string[]
                {
                    "cf_theme",
                };
                // LookupRules loads the lookup tokens with their rules and, through each field's
                // column mapping, the lookup rules, parent fields and populated fields.
                case FormComponents.LookupRules: return new string[]
                { 
                    "cf_lookup_tokens",
                    "cf_lookup_tokens.cf_lookup_rules",
                    "cf_fields.cf_field_column_mapping",
                    "cf_fields.cf_field_column_mapping.cf_lookup_rules",
                    "cf_fields.cf_field_column_mapping.cf_lookup_parent_fields",
                    "cf_fields.cf_field_column_mapping.cf_lookup_populated_fields"
                };
                case FormComponents.Thumbnail: return new string[]
                { 
                    "cf_thumbnails" 
                };

                // Unmapped values return null, which the caller skips.
                default: return null;
            }
        }
    }
}
