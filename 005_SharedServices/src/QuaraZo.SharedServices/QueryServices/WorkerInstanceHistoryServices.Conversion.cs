using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WorkerInstanceHistoryServices
    {
        private IWebApiContext _WebApiContext;

        /// <summary>For a caller that converts step executions one by one for the Web API context it holds.</summary>
        public WorkerInstanceHistoryServices(IWebApiContext webApiContext, QueryParameters.IWorkerInstanceHistoryQueryParameters param)
            : this(param)
        {
            // Only this constructor sets the context. The one-argument ConvertToDataContract needs
            // it.
            _WebApiContext = webApiContext;
        }

        /// <summary>
        /// This uses the stored context, so it works only on an instance built with the constructor
        /// above.
        /// </summary>
        public WorkerInstanceHistoryDC ConvertToDataContract(cf_bp_worker_instance_history cf_wih)
        {
            return ConvertToDataContract(_WebApiContext, cf_wih);
        }
    }
}
