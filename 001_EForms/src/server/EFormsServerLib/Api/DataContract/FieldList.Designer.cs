using System.Collections.Generic;
using System.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>The form designer's save of a form's fields.</summary>
    public partial class FieldList
    {
        /// <summary>
        /// Makes the form's fields those of the list: a field of the form named by its id is updated, a field the form
        /// does not have is added, and the form's fields the list leaves out are deleted with their lookup mappings.
        /// Each field fills the variable (attribute) of the process it names, or none. The caller commits.
        /// </summary>
        public void WriteUpdateDataToDb(IEntityContext appContext, cf_forms form, cf_bp_processes topLevelProcess)
        {
            FormsEntities db = appContext.GetPersistenceContext();
            List<cf_bp_dataset> datasets = topLevelProcess == null ? new List<cf_bp_dataset>() : cf_bp_dataset.GetDatasetByProcess(appContext, topLevelProcess.process_id);
            HashSet<int> kept = new HashSet<int>();
            foreach (Field field in this)
            {
                cf_fields cfField = field.FieldId > 0 ? form.FindField(field.FieldId) : null;
                if (cfField == null)
                {
                    field.FieldId = 0;
                    cfField = new cf_fields();
                    form.cf_fields.Add(cfField);
                }
                else
                {
                    kept.Add(cfField.field_id);
                }
                field.WriteDataToDb(cfField);
                cfField.form_id = form.form_id;
                cfField.cf_forms = form;
                cf_bp_dataset dataset = field.attributeID != 0 ? datasets.FirstOrDefault(d => d.attribute_id == field.attributeID) : null;
                cfField.cf_bp_dataset = dataset;
                cfField.attribute_id = dataset?.attribute_id;
            }
            foreach (cf_fields old in form.cf_fields.Where(f => f.field_id != 0 && !kept.Contains(f.field_id)).ToList())
            {
                db.cf_field_column_mapping.RemoveRange(old.cf_field_column_mapping.ToList());
                form.cf_fields.Remove(old);
                db.cf_fields.Remove(old);
            }
        }
    }
}
