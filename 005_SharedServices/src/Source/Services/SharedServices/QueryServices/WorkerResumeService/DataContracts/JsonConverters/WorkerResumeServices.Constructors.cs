namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerResumeServices
    {
        /// <summary>For a caller that hands the Web API context to each Get (the worker instance service of a listing).</summary>
        public WorkerResumeServices(QuaraZo.SharedServices.QueryServices.QueryParameters.IWorkerResumeQueryParameters param)
            : this(null, param)
        {
        }
    }
}
