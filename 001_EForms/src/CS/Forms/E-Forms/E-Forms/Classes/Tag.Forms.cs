namespace E_Forms.Classes
{
    /// <summary>The attributes the form generator's newer inputs write: a bare attribute, and "hidden".</summary>
    partial class Tag
    {
        /// <summary>Adds the attribute <paramref name="attr"/> without a value (e.g. "data-parsley-email").</summary>
        public Tag AddAttribute(string attr)
        {
            _buffer += " " + attr;
            return this;
        }

        public Tag Hidden(bool b)
        {
            return AddAttribute("hidden", b);
        }
    }
}
