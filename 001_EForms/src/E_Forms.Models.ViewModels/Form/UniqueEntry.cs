namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// Represents a unique entry in a FormDC
    /// The members of the struct should completely describe
    /// a unique FormAttributeDC
    /// </summary>
    public struct UniqueEntry
    {
        /// <summary>
        /// The Attribute field
        /// </summary>
        public string Attribute;

        /// <summary>
        /// The Repeated id, should be "-1" if no repeated id
        /// </summary>
        public string RepeatId;

        /// <summary>
        /// Represents the members "path" within the Form.
        /// i.e. MemberPath == "S1-S3" would mean that this unique entry
        /// is within Section 1, which is within Section 3, which is the
        /// top level section
        /// </summary>
        public string MemberPath;

        /// <summary>
        /// Represents the fieldlabel, may be empty. This is can be used
        /// in addition to above details to "fill out" the unique entry
        /// </summary>
        public string FieldLabel;
    }
}
