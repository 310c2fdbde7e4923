namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// Which related data to load alongside a business process.
    /// </summary>
    public enum BusinessProcessComponents : int
    {
        Processes,
        FormComponents,     // the processes' forms
        Base                // the business process's own row: nothing more to load
    }
}
