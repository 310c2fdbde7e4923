/*
 * Web API actions that read or delete an attribute set by id. Each action first resolves the
 * top-level process that owns the set and passes it through CheckAuthority. That check requires
 * the process to be global and the caller to hold a role on it. The work itself is then handed to
 * AttributeServices. Reading needs the View role by default, and deleting needs Author.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.WebApi.InternalObjects;
using E_Forms.WebApi.Version1.DataContracts;
using E_Forms.WebApi.Version1.QueryServices;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Http;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels.Repositories;
using AttributeDC = E_Forms.WebApi.Version1.DataContracts.AttributeDC;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class AttributeController : MainController
    {



        /// <summary>
        /// Get attribute(s) belong to a process.
        /// </summary>
        /// <param name="id">id of attribute set</param>
        [ActionName("DefaultWebApiAction")]
        public AttributeDC Get(int id, string attributes = "none", string attribute_fields = "id", string variableMode = "none", string variableFields = "all")
        {

            // The owning process is resolved and checked before the dataset is loaded, so an
            // unauthorized caller is rejected without reading any attribute data.
            var topLevelProcess = cf_bp_processes.GetProcessByAttributeId(FormsAppContext.Current, id, ProcessPreLoading.SelfAndPermission);
            CheckAuthority(topLevelProcess);

            // The query-string options go to AttributeServices, which uses them to shape the
            // returned contract; the defaults are "none", "id", "none" and "all".
            var myQueryService = new AttributeServices(attributes, attribute_fields, variableMode, variableFields);
            var myAttributeSet = cf_bp_dataset.GetDatasetById(FormsAppContext.Current, id);
            var dataContract = myQueryService.ConvertToDataContract(myAttributeSet);


            return dataContract;
        }

        [ActionName("DefaultWebApiAction")]
        public ResourceUpdatedResponseDC Delete(int id)
        {
            // An id of 0 is rejected before any lookup.
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            var topLevelProcess = cf_bp_processes.GetProcessByAttributeId(FormsAppContext.Current, id, ProcessPreLoading.SelfAndPermission);
            // Deletion requires the Author role, not the default View role.
            CheckAuthority(topLevelProcess, FormsBusinessProcessRole.Author);


            var myQueryService = new AttributeServices();


            return myQueryService.Delete(this._WebApiContext, topLevelProcess, id);

        }

        #region authority check

        [NonAction]
        [System.Web.Http.Description.ApiExplorerSettings(IgnoreApi = true)]
        protected void CheckAuthority(cf_bp_processes topLevelProcess, FormsBusinessProcessRole role = FormsBusinessProcessRole.View)
        {
            // A process that is not global is rejected with a general exception carrying a
            // resource message, before any role is checked.
            if (!topLevelProcess.IsGlobal)
                throw new Exception(FormsResource.Properties.Resources.STR_ERR_NOTROOTPROCESS);
            // Get the role object
            LfFormsRoles myRoles = LfFormsRoles.Current;

            // A null bp_id is passed as -1, and the role is tested across all tenant scopes.
            if (!myRoles.IsUserInRole(_WebApiContext.AppContext, role, topLevelProcess.bp_id ?? -1, TenantScope.All))
            {
                throw new FormsAppException(FormsErrorCode.AccessViolation, false);
            }
        }

        #endregion
    }
}
