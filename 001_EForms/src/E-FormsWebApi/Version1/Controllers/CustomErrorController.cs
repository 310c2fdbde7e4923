/*
 * Handles reading, creating, updating and deleting custom error events for a business process,
 * always checking first that the caller holds the FormDesigner role on each process involved. Each
 * action builds a fresh ErrorEventServices over the shared web API context and does its writes
 * through it. The writing actions call Commit on the app context only after every change has been
 * applied, so a batch is saved in one step. Delete can be reached through HTTP DELETE or a POST
 * alias, and both go through the same private helper.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;
using SharedServices.DataContracts.BusinessProcessDefinition;
using System.Collections.Generic;
using SharedDC = SharedServices.DataContracts;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class CustomErrorController : MainController
    {
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public ErrorDC Get(int bp_id)
        {
            // The role check runs before any service is built, so a caller without FormDesigner
            // rights on this process gets UnAuthorizedPath and reads nothing.
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormDesigner, bp_id))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UnAuthorizedPath);
            }

            //service
            var service = new ErrorEventServices(_WebApiContext);

            return service.GetAllErrorsByTypeAndBpId(bp_id);
        }

        /// <summary>
        ///     Creates/Updates an CustomErrorEvent
        /// </summary>
        /// <param name="CustomErrorDCList"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DefaultWebApiAction")]
        public List<CustomErrorEventDC> Post([FromBody] List<CustomErrorEventDC> CustomErrorDCList)
        {
            // Every distinct process id is checked before anything is written, so one unauthorized
            // id rejects the whole batch. For bp_ids 3, 3 and 7, only 3 and 7 are checked, and a
            // failure on 7 leaves the records for 3 untouched.
            foreach (var bp_id in CustomErrorDCList.Select(ce => ce.bp_id).Distinct().ToList())
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormDesigner, bp_id))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UnAuthorizedPath);
                }
            }

            // service
            var service = new ErrorEventServices(_WebApiContext);

            var resultList = new List<SharedDC.BusinessProcessDefinition.CustomErrorEventDC>();
            // Each entry is created or updated in list order, and each result is converted back to
            // a data contract, so the returned list lines up with the input list.
            foreach (var customErrorEventDC in CustomErrorDCList)
            {
                var updatedErrorObj = service.CreateOrUpdateErrorEvent(
                    customErrorEventDC.bp_id, 
                    customErrorEventDC.error_id, 
                    customErrorEventDC.name);
                resultList.Add(service.ConvertToDataContract(updatedErrorObj));
            }

            // A single Commit after the loop saves all entries together; if one entry throws,
            // Commit is never reached.
            _WebApiContext.AppContext.Commit();

            return resultList;
        }


        /// <summary>
        ///    Deletes an custom error, params come from the url
        /// </summary>
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void Delete(int bp_id, int error_id) => _PostDelete(bp_id, error_id);

        /// <summary>
        ///    This uses the POST method improting support for SPs that don't support the DELETE method
        /// </summary>
        [HttpPost]
        [ActionName("CustomErrorPostDelete")]
        public void PostDelete(int bp_id, int error_id) => _PostDelete(bp_id, error_id);

        /// <summary>
        /// Shared by the DELETE route and its POST alias, so the role check and the commit apply to
        /// both.
        /// </summary>
        private void _PostDelete(int bp_id, int error_id)
        {
            //ensure user has access to this item
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormDesigner, bp_id))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UnAuthorizedPath);
            }

            // service
            var service = new ErrorEventServices(_WebApiContext);

            //delete
            service.Delete(bp_id, error_id);

            //commit transaction
            _WebApiContext.AppContext.Commit();
        }
    }
}
