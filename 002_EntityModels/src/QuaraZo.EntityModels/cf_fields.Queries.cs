using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_fields
    {
        /// <summary>The fields of the form, in their order on the form.</summary>
        public static IQueryable<cf_fields> GetFieldListByFormId(IEntityContext appContext, int formId)
        {
            return appContext.GetPersistenceContext().cf_fields.Where(f => f.form_id == formId).OrderBy(f => f.position);
        }

        /// <summary>The field with the given id on the form, or null.</summary>
        public static cf_fields GetFieldByFormFieldId(IEntityContext appContext, int formId, int fieldId)
        {
            return appContext.GetPersistenceContext().cf_fields.FirstOrDefault(f => f.form_id == formId && f.field_id == fieldId);
        }

        /// <summary>The first field (the oldest) bound to the attribute, or null.</summary>
        public static cf_fields GetFirstFieldOfAttribute(IEntityContext appContext, int attributeId)
        {
            return appContext.GetPersistenceContext().cf_fields.Where(f => f.attribute_id == attributeId).OrderBy(f => f.field_id).FirstOrDefault();
        }

        /// <summary>
        /// Whether the field lies in a read-only section, collection or table of its form (between the container's field and
        /// its "-end" field, by position).
        /// </summary>
        public bool IsInReadonlySection()
        {
            if (this.cf_forms == null)
            {
                return false;
            }
            var open = new List<cf_fields>();
            foreach (cf_fields field in this.cf_forms.cf_fields.OrderBy(f => f.position))
            {
                if (field == this)
                {
                    return open.Any(c => c.IsReadOnly);
                }
                if (field.type == "section" || field.type == "collection" || field.type == "table")
                {
                    open.Add(field);
                }
                else if (field.type == "section-end" || field.type == "collection-end" || field.type == "table-end")
                {
                    string startType = field.type.Substring(0, field.type.Length - 4);
                    int last = open.FindLastIndex(c => c.type == startType);
                    if (last >= 0)
                    {
                        open.RemoveAt(last);
                    }
                }
            }
            return false;
        }

        /// <summary>The formulas of the form that the field triggers (they read the variable it holds).</summary>
        [NotMapped]
        public IEnumerable<field_typed_operand> field_typed_operands
        {
            get
            {
                if (this.cf_forms == null || this.cf_bp_dataset == null)
                {
                    return Enumerable.Empty<field_typed_operand>();
                }
                return this.cf_forms.cf_fields
                    .Where(f => f.field_typed_formula != null && f.field_typed_formula.operands.Any(m => m.id == this.cf_bp_dataset.member_id))
                    .Select(f => new field_typed_operand { formula = f.field_typed_formula, trigger_field = this })
                    .ToList();
            }
        }
    }
}
