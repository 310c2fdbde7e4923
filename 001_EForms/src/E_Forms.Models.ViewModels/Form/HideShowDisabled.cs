namespace E_Forms.Classes
{
    /// <summary>
    /// Enum that contains the possible values to describe the several scenarios
    /// when parsing the BId
    /// </summary>
    internal enum HideShowDisabled
    {
        /// <summary>
        /// Used when Hide should be set
        /// </summary>
        Hide = 0,

        /// <summary>
        /// Used when Show should be set
        /// </summary>
        Show = 1,

        /// <summary>
        /// Used when Disabled should be set
        /// </summary>
        Disabled = 2
    }
}
