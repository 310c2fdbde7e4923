/*
 * Converts a field's lookup column mappings between database entities and serialized lookup
 * entries. Reading turns each mapping of the field into one entry. It takes parent-field or
 * populated-field details from whichever mapping subtype the entity is. Writing builds one mapping
 * entity per entry and attaches it to the field, linked to a lookup rule taken from a dictionary
 * the caller prepares.
 */
using QuaraZo.Api.DataContract;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "LookupPopulatedParentFields", ItemName = "LookupPopulatedParentField", Namespace = "")]
    [KnownType(typeof(QuaraZo.Api.DataContract.LookupPopulatedParentField))]
    public class LookupPopulatedParentFieldList : BaseModelList<QuaraZo.Api.DataContract.LookupPopulatedParentField>
    {
        /// <summary>
        /// Populates this object from the cf_field Enitity
        /// </summary>
        /// <param name="cf_field"></param>
        public void GetDataFromDb(QuaraZo.EntityModels.cf_fields cf_field)
        {
            // Every mapping yields exactly one entry, and the rule id and external column always
            // come from the shared base type, whatever the subtype.
            foreach (var ev in cf_field.cf_field_column_mapping)
            {
                var e = new LookupPopulatedParentField();
                // The as casts pick the subtype; an entity that is neither subtype leaves
                // ParentField, IsTrigger and FieldPopulated unset here.
                if ((ev as QuaraZo.EntityModels.cf_lookup_parent_fields) != null)
                {
                    e.ParentField = (ev as QuaraZo.EntityModels.cf_lookup_parent_fields).parent_field;
                    e.IsTrigger = (ev as QuaraZo.EntityModels.cf_lookup_parent_fields).IsTrigger;
                }
                if ((ev as QuaraZo.EntityModels.cf_lookup_populated_fields) != null)
                {
                    e.FieldPopulated = (ev as QuaraZo.EntityModels.cf_lookup_populated_fields).field_populated;
                }
                e.ExternalColumn = ev.external_datasource_column;
                e.LookupRuleID = ev.lookup_rule_id;
                this.Add(e);
            }
        }

        /// <summary>
        /// Writes this object to the cf_field entity passed into the function.
        /// </summary>
        /// <param name="cf_field"></param>
        public void WriteDataToDb(QuaraZo.EntityModels.cf_fields cf_field, Dictionary<int, QuaraZo.EntityModels.cf_lookup_rules> LookupRules)
        {
            foreach (var ev in this)
            {
                // Entries whose LookupRuleID is not a key of LookupRules are skipped without
                // error, so the caller must put every referenced rule in the dictionary first.
                if (LookupRules.ContainsKey(ev.LookupRuleID))
                {
                    // Starts as a plain mapping; the blocks below may swap it for a subtype entity
                    // that carries the same four shared values.
                    QuaraZo.EntityModels.cf_field_column_mapping cf_column_mapping = new QuaraZo.EntityModels.cf_field_column_mapping()
                    {
                        cf_lookup_rules = LookupRules[ev.LookupRuleID],
                        form_id = cf_field.form_id,
                        field_id = cf_field.field_id,
                        external_datasource_column = ev.ExternalColumn
                    };
                    // A parent entry becomes a parent-field entity, with IsTrigger stored as 1 or
                    // 0 in a short column.
                    if (ev.ParentField != null)
                    {
                        QuaraZo.EntityModels.cf_lookup_parent_fields parent_field = new QuaraZo.EntityModels.cf_lookup_parent_fields()
                        {
                            parent_field = (int)ev.ParentField,
                            is_trigger = (short)(ev.IsTrigger ? 1 : 0)
                        };
                        parent_field.cf_lookup_rules = cf_column_mapping.cf_lookup_rules; parent_field.form_id = cf_column_mapping.form_id; parent_field.field_id = cf_column_mapping.field_id; parent_field.external_datasource_column = cf_column_mapping.external_datasource_column;
                        cf_column_mapping = parent_field;
                    }
                    // If FieldPopulated is also set, the populated-field entity is built from the
                    // current mapping and replaces it, so only this last entity is added.
                    if (ev.FieldPopulated != null)
                    {
                        QuaraZo.EntityModels.cf_lookup_populated_fields populated_field = new QuaraZo.EntityModels.cf_lookup_populated_fields()
                        {
                            field_populated = (int)ev.FieldPopulated
                        };
                        populated_field.cf_lookup_rules = cf_column_mapping.cf_lookup_rules; populated_field.form_id = cf_column_mapping.form_id; populated_field.field_id = cf_column_mapping.field_id; populated_field.external_datasource_column = cf_column_mapping.external_datasource_column;
                        cf_column_mapping = populated_field;
                    }
                    // Only the final entity in the chain of replacements is added, carrying the
                    // field's form_id and field_id copied in the initializer.
                    cf_field.cf_field_column_mapping.Add(cf_column_mapping);
                }
            }
        }
    }
}
