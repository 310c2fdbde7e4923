namespace E_Forms.Handlers
{
    /// <summary>
    /// Values start at 1000, so a default-initialized field of this type (0) holds none of the
    /// named members, not even None.
    /// </summary>
    public enum ConflictOption
    {
        /// <summary>
        /// defalut value used when none of the three is explicitly choosen
        /// </summary>
        None = 1000,

        /// <summary>
        /// Ignore means the archiving of the document with the same name will be ignored. That is 
        /// the document remains intact and the new document is ignored. A response with that document's metadata is 
        /// returned nevertheless to the caller.
        /// </summary>
        Ignore = 1001,

        /// <summary>
        /// Overwrite means that the new document will replace the existing one in the repository
        /// </summary>
        OverWrite = 1002,

        /// <summary>
        /// Conflict means that an exception be raised with the corresponding errors
        /// </summary>
        Conflict = 1003
    }
}
