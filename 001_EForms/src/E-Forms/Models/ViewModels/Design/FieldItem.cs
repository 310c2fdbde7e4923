/*
 * Holds one form field's id, label, type, position and dataset attribute id, built either from
 * values the caller passes in or by loading the field row that matches both a form id and a field
 * id.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.Models.ViewModels.Design
{
    public class FieldItem
    {
        public int FieldId { get; set; }
        public int DataSetId { get; set; }
        public int Position { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public object SortValue { get; set; }
        public List<string> AppendedValues { get; set; }

        public FieldItem(int id, int datasetid, int pos, string fieldname, string type)
        {
            FieldId = id;
            FieldName = fieldname;
            FieldType = type;
            Position = pos;
            DataSetId = datasetid;
            AppendedValues = new List<string>();
        }

        public FieldItem(int formId, int fieldId)
        {
            using (FormsEntities _DB = new LFFormsEntities())
            {
                cf_fields field = _DB.cf_fields.Where(r => r.field_id.Equals(fieldId) && r.form_id.Equals(formId)).FirstOrDefault();
                // When no row matches, every property stays at its default: ids and position are
                // 0, the strings are null, and AppendedValues is null rather than an empty list.
                if (field != null)
                {
                    FieldId = field.field_id;
                    FieldName = field.label;
                    FieldType = field.type;
                    Position = field.position;
                    // A field with no dataset link gets 0 here.
                    DataSetId = field.cf_bp_dataset != null ? (int)field.cf_bp_dataset.attribute_id : 0;
                    AppendedValues = new List<string>();
                }
            }
        }
    }
}
