using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class SignalController : MainController
    {
        /// <summary>
        /// Only calls the base class. _WebApiContext is not set here, so it comes from
        /// MainController.
        /// </summary>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            // the following steps are required before call any Api controller method
            // calling base.Initialize before any original code to initialized the HTTP component of this operation and the controllerContext 
            base.Initialize(controllerContext);
        }

        /// <summary>
        /// To get the collection of signal display names of a business process by bpid
        /// </summary>
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public SignalDCListResponse Get(int process_id)
        {
            // Reading signals also requires the designer role on that process.
            CheckAuthByPid(process_id);
            var signalService = new Version1.QueryServices.SignalServices(_WebApiContext);
            return signalService.Get(process_id);
        }

        /// <summary>
        /// To ensure every signal is correctly saved in the Database
        /// Needs to pass sigs[i].processId and sigs[i].name
        /// Will create new ones if there are new ones and update existing tables if there are any.
        /// </summary>
        [HttpPost]
        [ActionName("DefaultWebApiAction")]
        public List<SignalDC> Post([FromBody]List<SignalDC> signalDCList)
        {
            // Every distinct process id is authorized before any signal is written, so one
            // forbidden id rejects the whole batch. A null list throws here. An empty list skips
            // straight to an empty result.
            foreach (var processId in signalDCList.Select(ce => ce.ProcessId).Distinct().ToList())
            {
                CheckAuthByPid(processId);
            }

            var signalService = new Version1.QueryServices.SignalServices(_WebApiContext);
            var result = new List<SignalDC>();
            foreach (var signalDC in signalDCList)
            {
                // The results keep the order of the posted list.
                result.Add(signalService.ConvertToDataContract(signalService.CreateOrUpdateSignal(signalDC.ProcessId, signalDC.SignalId, signalDC.Name)));
            }

            // The only commit comes after every signal has been created or updated. An exception
            // inside the loop means it is never reached.
            _WebApiContext.AppContext.Commit();
            return result;
        }

        /// <summary>
        /// To delete a signal 
        /// </summary>
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void Delete(int process_id, int signal_id)
        {
            // DELETE and the POST alias share one implementation, so their auth and commit
            // behaviour stays identical.
            _PostDelete(process_id, signal_id);
        }

        /// <summary>
        /// To delete a signal 
        /// Uses http POST actionName to avoid browser placing a OPTION http to the server without delivering the actual DELETE command.
        /// </summary>
        [HttpPost]
        [ActionName("PostDeleteSignal")]
        public void PostDeleteSignal(int process_id, int signal_id)
        {
            _PostDelete(process_id, signal_id);
        }
        private void _PostDelete(int process_id, int signal_id)
        {
            // The designer role on the process is required before the signal is deleted and the
            // change committed.
            CheckAuthByPid(process_id);

            var signalService = new Version1.QueryServices.SignalServices(_WebApiContext);
            signalService.Delete(process_id, signal_id);
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Throws the WebApiAccessForbidden exception instead of returning false, so callers stop
        /// at the first failing process.
        /// </summary>
        private void CheckAuthByPid(int processId)
        {
            if (!LfFormsRoles.Current.IsUserInRoleByPid(_WebApiContext.AppContext,
                FormsBusinessProcessRole.B_DESIGNER, processId, TenantScope.Tenant))
            {
                throw LFFormsExceptionFactory.Current.NewException(
                    FormsErrorCode.WebApiAccessForbidden);
            }
        }
    }
}
