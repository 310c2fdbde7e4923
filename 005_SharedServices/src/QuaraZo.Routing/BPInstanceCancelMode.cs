namespace QuaraZo.Routing
{
    /// <summary>How a process instance is ended from outside its flow (RoutingMainProcessInstance.CancelProcessInstance).</summary>
    public enum BPInstanceCancelMode
    {
        /// <summary>Ended where it stands: the instance is kept, terminated.</summary>
        Terminate,
        /// <summary>Ended and deleted with its data (its process is deleted).</summary>
        DELETEINSTANCE
    }
}
