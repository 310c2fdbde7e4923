namespace WebCommonCtrls
{
    /// <summary>
    /// Which errors are written to the log: none, or all of them.
    /// </summary>
    public enum LogPolicy
    {
        /// <summary>Nothing is logged.</summary>
        None = 0,

        /// <summary>Nothing is logged (the older spelling).</summary>
        NONE = None,

        /// <summary>Every error is logged.</summary>
        LogAll = 1
    }
}
