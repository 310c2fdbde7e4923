namespace E_Forms.CommonUtils
{
    /// <summary>The values of a field's display type (cf_fields.field_display_type) that the lookups tell apart.</summary>
    public static class FormFieldDisplayTypes
    {
        /// <summary>A drop-down list (select).</summary>
        public const string DropDownList = "select";
        /// <summary>A name field (its parts filled together).</summary>
        public const string Name = "name";
        /// <summary>A document field (a link to a repository document).</summary>
        public const string Document = "document";
    }
}
