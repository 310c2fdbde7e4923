using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_forms
    {
        /// <summary>The form with the given id, or null.</summary>
        public static cf_forms GetFormById(IEntityContext appContext, int formId)
        {
            return appContext.GetPersistenceContext().cf_forms.FirstOrDefault(f => f.form_id == formId);
        }

        /// <summary>The form with the given id (remembered for the rest of the request), or null.</summary>
        public static cf_forms GetFormByIdMemoize(IEntityContext appContext, int formId)
        {
            return appContext.FormRepository.FindMemoize(formId);
        }

        /// <summary>Whether enabled lookup rules fill fields of the form (a rule that maps its columns to the form's fields, or reads its tokens).</summary>
        public static bool HasLookUpRulesMemoize(IEntityContext appContext, int formId)
        {
            var context = appContext.GetPersistenceContext();
            return context.cf_lookup_rules.Any(r => !r.IsDisabled && (r.cf_field_column_mapping.Any(m => m.form_id == formId) || r.cf_lookup_tokens.Any(t => t.form_id == formId)));
        }

        /// <summary>The form's field with the given id, or null when the form has none.</summary>
        public cf_fields FindField(int fieldId)
        {
            return cf_fields.FirstOrDefault(f => f.field_id == fieldId);
        }

        /// <summary>The form's fields, in their order on the form.</summary>
        public IEnumerable<cf_fields> GetFieldListByFormId()
        {
            return cf_fields.OrderBy(f => f.position);
        }

        /// <summary>The business process the form belongs to (through its process), or null.</summary>
        public cf_business_processes GetBusinessProcess()
        {
            return this.cf_bp_processes.Select(p => p.cf_business_processes).FirstOrDefault(bp => bp != null);
        }
    }
}
