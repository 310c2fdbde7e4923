namespace QuaraZo.EntityModels
{
    /// <summary>
    /// What a worker instance routes (column cf_bp_worker_instances.instance_type): the process itself from its start,
    /// or a sub-process (a branch that a boundary event or a sub-process step starts).
    /// </summary>
    public enum InstanceType
    {
        MainProcess = 0,
        SubProcess = 1
    }
}
