namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Why a task was moved to the archive. Stored as a number; the code names none of the values.
    /// </summary>
    public enum WorkerResumeArchiveReason
    {
    }
}
