namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>
    /// The main-instance status codes (cf_bp_main_instances.status) that the instance categories of a query map onto.
    /// RUNNING = 1 and ARCHIVED = 99 are the codes the queries compare (running instances, instances left out of the
    /// totals); no first-commit file gives the other codes, their values are guesses in the enum's order.
    /// </summary>
    public enum WorkerInstanceCategory
    {
        RUNNING = 1,
        COMPLETED = 2,
        CANCELLED = 3,
        TERMINATED = 4,
        ARCHIVED = 99
    }
}
