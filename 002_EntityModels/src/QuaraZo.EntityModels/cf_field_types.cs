using System.ComponentModel.DataAnnotations.Schema;

namespace QuaraZo.EntityModels
{
    /// <summary>What a form field's type (cf_fields.type) is: whether it is a drop-down list ("select").</summary>
    public class cf_field_types
    {
        public cf_field_types(string type)
        {
            name = type;
        }

        public string name { get; private set; }

        public bool is_drop_down
        {
            get { return name == "select"; }
        }
    }

    public partial class cf_fields
    {
        /// <summary>The field's type.</summary>
        [NotMapped]
        public cf_field_types cf_field_types
        {
            get { return new cf_field_types(type); }
        }
    }
}
