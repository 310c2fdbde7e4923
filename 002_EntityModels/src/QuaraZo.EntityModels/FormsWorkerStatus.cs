namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The states of a worker instance by what it waits for (values of cf_bp_worker_instances.status, see
    /// <see cref="RoutingInstanceStatus"/>): ready to run, or waiting (a timer, a user's task or approval, a thrown
    /// signal, a payment).
    /// </summary>
    public enum FormsWorkerStatus
    {
        Ready = (int)RoutingInstanceStatus.Active,
        Delayed = (int)RoutingInstanceStatus.Waiting,
        WaitUser = (int)RoutingInstanceStatus.Waiting,
        WaitApproval = (int)RoutingInstanceStatus.Waiting,
        WaitSignalThrown = (int)RoutingInstanceStatus.Waiting,
        WaitPayment = (int)RoutingInstanceStatus.Waiting
    }
}
