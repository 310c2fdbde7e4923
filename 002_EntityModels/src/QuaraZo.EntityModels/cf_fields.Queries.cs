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
    }
}
