namespace FormsModel.SharedContracts.Base
{
    /// <summary>
    /// A background job of the routing engine service that starts and stops itself (its own thread or timer).
    /// </summary>
    public interface ISelfManagedService
    {
        /// <summary>
        /// Starts the job; <paramref name="args"/> are the arguments the service was started with.
        /// </summary>
        void ServiceStart(object[] args);

        /// <summary>
        /// Stops the job.
        /// </summary>
        void ServiceStop();
    }
}
