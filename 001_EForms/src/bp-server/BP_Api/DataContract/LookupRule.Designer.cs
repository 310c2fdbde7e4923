using QuaraZo.EntityModels;
using SharedServices.DataContracts;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// What the form designer saves of a lookup rule: its place, sorting and switches, the form's fields it fills or
    /// takes its conditions from (with the data source's columns they match) and the tokens matched to columns.
    /// </summary>
    public partial class LookupRule
    {
        [DataMember(Order = 4, Name = "position", EmitDefaultValue = false)]
        public int Position { get; set; }

        [DataMember(Order = 5, Name = "sortBy", EmitDefaultValue = false)]
        public string SortBy { get; set; }

        [DataMember(Order = 6, Name = "isSortAscending", EmitDefaultValue = false)]
        public bool IsSortAscending { get; set; }

        [DataMember(Order = 7, Name = "isAutoFillHidden", EmitDefaultValue = false)]
        public bool IsAutoFillHidden { get; set; }

        [DataMember(Order = 8, Name = "isDisabled", EmitDefaultValue = false)]
        public bool IsDisabled { get; set; }

        [DataMember(Order = 9, Name = "populatedParentFields", EmitDefaultValue = false)]
        public LookupPopulatedParentFieldDCList PopulatedParentFieldList { get; set; } = new LookupPopulatedParentFieldDCList();

        [DataMember(Order = 10, Name = "tokenMatches", EmitDefaultValue = false)]
        public LookupTokenMatchDCList TokenMatches { get; set; } = new LookupTokenMatchDCList();

        /// <summary>
        /// Writes the rule into <paramref name="rule"/> for the form: its columns, the data source
        /// <paramref name="externalDatasourceId"/> (when given), and its field mappings and tokens on the form, which
        /// replace those it had there. The caller adds a new rule and commits.
        /// </summary>
        public void WriteUpdateDataToDb(IFormsEntities db, cf_lookup_rules rule, cf_forms form, int? externalDatasourceId)
        {
            if (externalDatasourceId.HasValue && externalDatasourceId.Value != 0)
            {
                rule.external_datasource_id = externalDatasourceId.Value;
            }
            rule.position = Position;
            rule.sort_by = SortBy;
            rule.IsSortAscending = IsSortAscending;
            rule.IsAutoFillHidden = IsAutoFillHidden;
            rule.IsDisabled = IsDisabled;

            foreach (cf_field_column_mapping old in rule.cf_field_column_mapping.Where(m => m.form_id == form.form_id).ToList())
            {
                rule.cf_field_column_mapping.Remove(old);
                db.cf_field_column_mapping.Remove(old);
            }
            foreach (cf_lookup_tokens old in rule.cf_lookup_tokens.Where(t => t.form_id == form.form_id && t.token_type != "S").ToList())
            {
                rule.cf_lookup_tokens.Remove(old);
                db.cf_lookup_tokens.Remove(old);
            }

            int position = 0;
            foreach (LookupPopulatedParentFieldDC field in PopulatedParentFieldList ?? new LookupPopulatedParentFieldDCList())
            {
                cf_field_column_mapping mapping;
                if (field.FieldPopulated != null)
                {
                    mapping = new cf_lookup_populated_fields { field_id = field.FieldPopulated.Value, field_populated = field.FieldPopulated.Value };
                }
                else if (field.ParentField != null)
                {
                    mapping = new cf_lookup_parent_fields { field_id = field.ParentField.Value, parent_field = field.ParentField.Value, IsTrigger = field.IsTrigger };
                }
                else
                {
                    continue;
                }
                mapping.form_id = form.form_id;
                mapping.position = field.Position ?? position;
                mapping.external_datasource_column = field.ExternalColumn;
                mapping.IsColumnTableExpanded = field.IsColumnTableExpanded;
                mapping.cf_lookup_rules = rule;
                rule.cf_field_column_mapping.Add(mapping);
                position++;
            }

            position = 0;
            foreach (LookupTokenMatchDC token in TokenMatches ?? new LookupTokenMatchDCList())
            {
                rule.cf_lookup_tokens.Add(new cf_lookup_tokens
                {
                    form_id = form.form_id,
                    token_type = token.Token,
                    external_datasource_column = token.ExternalColumn,
                    position = token.Position ?? position,
                    is_trigger = token.IsTrigger ?? 0,
                    cf_lookup_rules = rule
                });
                position++;
            }
        }
    }
}
