/*
 * Exposes HTTP endpoints that delete, update and rename variables, and that read or change a
 * variable's retention policy, one at a time or in bulk. Each action resolves the variable's
 * top-level process with GetProcessRoot, passes it to CheckAuthority, and only then hands the
 * request to a new VariableService. Delete, rename, bulk delete and retention changes also write
 * audit events when the audit logger is enabled, and they record a failure when CheckAuthority
 * refuses for lack of permission. The DELETE and POST delete routes share one helper, as do the
 * PATCH and POST update routes, so each pair behaves the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;
using System.Web.Http;
using System.Web.Http.Description;
using QuaraZo.SharedServices.QueryServices;
using System.Web;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Infrastructure;
using QuaraZo.SharedServices.DataContracts;
using E_Forms.Models;
using System.Runtime.CompilerServices;
using QuaraZo.EntityModels.Repositories;
using E_Forms.WebApi.Version1.QueryServices;
using System.Runtime.Remoting.Contexts;

using Forms.Auditing.Service;
using Forms.Auditing.Event;
using QuaraZo.EntityModels.Services;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class VariableController : MainController
    {

        // DELETE VARIABLE
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public ResourceUpdatedResponseDC Delete(int id //variable_id is used to locate the topLevelProcess 
            )
        {
            // Shares _PostDelete with PostDeleteVariable, so the DELETE verb and the POST action
            // validate, authorize and delete in the same way.
            return _PostDelete(id);
        }

        [HttpPost]
        [ActionName("PostDeleteVariable")]
        public ResourceUpdatedResponseDC PostDeleteVariable(int id //variable_id is used to locate the topLevelProcess 
            )
        {
            return _PostDelete(id);
        }

        [HttpGet]
        [ActionName("RetentionPolicy")]
        public VariableDC RetentionPolicy(int id)
        {
            // The id is an int and cannot be null, so 0 stands for a missing id and raises
            // ArgumentNullException; every other value, negatives included, goes on to
            // GetProcessRoot.
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }
            
            // The variable id is also the key used to find its top-level process, and authority is
            // checked on that process before anything is read.
            cf_bp_processes topLevelProcess = FormsAppContext.Current.MemberRepository.GetProcessRoot(id);
            CheckAuthority(topLevelProcess);

            VariableService variableService = new VariableService();
            return variableService.GetRetentionPolicy(_WebApiContext, topLevelProcess, id);
        }

        [HttpPost]
        [ActionName("BulkPostDeleteVariable")]
        public BulkActionResultDCList BulkPostDeleteVariable([FromBody] BulkDeleteVariableParams bulkparams)
        {
            // Only the id list is checked: an empty list throws the same ArgumentNullException as
            // a null list.
            if (bulkparams.variableIds == null || bulkparams.variableIds.Count == 0)
            {
                throw new ArgumentNullException("variableIds");
            }
            
            List<int> successVariableIds;


            // The process root comes from the first id alone, and that one process is what
            // CheckAuthority checks and what BulkDelete receives along with the whole list.
            cf_bp_processes topLevelProcess = FormsAppContext.Current.MemberRepository.GetProcessRoot(bulkparams.variableIds[0]);
            try
            {
                CheckAuthority(topLevelProcess);
            }
            catch (LFFormsException e)
            {
                // Only a NoPermissionToViewForms failure is audited, and the audit lists every
                // requested id. CheckAuthority raises that code only after it has confirmed that
                // the root and its business process exist, so the audit can read them. Other
                // codes, such as InvalidMemberToUpdate for a missing root, are rethrown without an
                // audit.
                if (FormsErrorCode.NoPermissionToViewForms == e.GetErrorCode())
                {
                    AuditVariableDeleteBulk(topLevelProcess, bulkparams.variableIds, e.GetErrorCode());
                }
                throw;
            }

            VariableService variableService = new VariableService();
            BulkActionResultDCList result = variableService.BulkDelete(_WebApiContext, bulkparams.variableIds, topLevelProcess);

            // Keeps the ids of entries whose isSuccess is set; for example, results for ids 4, 5
            // and 6 where 5 failed give [4, 6]. The success audit lists only these ids, and it is
            // still recorded when the list is empty.
            successVariableIds = result.FindAll((BulkActionResultDC v) => v.isSuccess).Select((BulkActionResultDC v) => v.variableId).ToList();
            AuditVariableDeleteBulk(topLevelProcess, successVariableIds);

            return result;
        }

        /// <summary>
        /// Writes one bulk-delete audit event for the process's business process, but only when the
        /// audit logger is enabled. A supplied errorCode makes the event a failure record; a null
        /// errorCode makes it a plain record.
        /// </summary>
        private void AuditVariableDeleteBulk(cf_bp_processes topLevelProcess, List<int> ids, FormsErrorCode? errorCode = null)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                cf_business_processes wf = topLevelProcess.cf_business_processes;
                
                var varNameAndId = new List<Tuple<int, string>>();
                // Pairs each id with its member name; ids for which Find returns null are left out
                // of the event and do not stop it from being written.
                foreach(int id in ids)
                {
                    member mem = FormsAppContext.Current.MemberRepository.Find(id);
                    if (mem != null)
                    {
                        varNameAndId.Add(new Tuple<int, string>(id, mem.name));
                    }
                }

                if (errorCode.HasValue)
                {
                    FormsAuditEventFactory.VariableDeleteBulk(
                    FormsHttpContext.Current.Request.UserAgent, 
                    FormsHttpContext.Current.User.Identity, 
                    wf.bp_id, 
                    wf.name, 
                    varNameAndId)
                        .RecordFailure(errorCode.Value);
                }
                else
                {
                    FormsAuditEventFactory.VariableDeleteBulk(
                        FormsHttpContext.Current.Request.UserAgent, 
                        FormsHttpContext.Current.User.Identity, 
                        wf.bp_id, 
                        wf.name, 
                        varNameAndId)
                            .Record();
                }
            }
        }

        [HttpPost]
        [ActionName("BulkPostUpdateVariable")]
        public BulkActionResultDCList BulkPostUpdateVariable([FromBody] List<VariableComplex> bulkparams)
        {
            if (bulkparams == null || bulkparams.Count == 0)
            {
                throw new ArgumentNullException("variable");
            }

            // The first entry's variableIds value picks the process root for the whole batch, as
            // in bulk delete.
            cf_bp_processes topLevelProcess = FormsAppContext.Current.MemberRepository.GetProcessRoot(bulkparams[0].variableIds);
            
            CheckAuthority(topLevelProcess);
            VariableService variableService = new VariableService();
            // The trailing true goes to BulkUpdate as passed. Unlike bulk delete, this action
            // writes no audit event.
            BulkActionResultDCList result = variableService.BulkUpdate(_WebApiContext, bulkparams, topLevelProcess, true);

            return result;
        }

        [HttpPost]
        [ActionName("VariableRelatedFormsList")]
        public VariableRelatedFormsListResponse VariableRelatedFormsList([FromBody] BulkDeleteVariableParams bulkparams)
        {
            // Takes the same body type as bulk delete and applies the same steps: a non-empty id
            // list, a root taken from the first id, then CheckAuthority.
            if (bulkparams.variableIds == null || bulkparams.variableIds.Count == 0)
            {
                throw new ArgumentNullException("variableIds");
            }

            cf_bp_processes topLevelProcess = FormsAppContext.Current.MemberRepository.GetProcessRoot(bulkparams.variableIds[0]);

            CheckAuthority(topLevelProcess);
            VariableService variableService = new VariableService();
            VariableRelatedFormsListResponse result = variableService.GetVariableRelatedFormsList(_WebApiContext, bulkparams.variableIds, topLevelProcess);

            return result;
        }

        private ResourceUpdatedResponseDC _PostDelete(int id //variable_id is used to locate the topLevelProcess 
            )
        {
            // Shared by DELETE and PostDeleteVariable. It rejects 0, resolves and authorizes the
            // root, and then lets VariableService.Delete build the response.
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            cf_bp_processes topLevelProcess = FormsAppContext.Current.MemberRepository.GetProcessRoot(id);
            
            CheckAuthority(topLevelProcess);
            VariableService variableService = new VariableService();
            ResourceUpdatedResponseDC result = variableService.Delete(_WebApiContext, topLevelProcess, id);

            return result;
        }

        //PATCH variable
        [HttpPatch]
        [ActionName("DefaultWebApiAction")]
        public ResourceUpdatedResponseDC Patch(int id,
            [FromBody] VariableDC variableDC)
        {
            // PATCH and POST both run _Post, so they share validation, authority checks and the
            // update itself.
            return _Post(id, variableDC);
        }

        //POST variable
        [HttpPost]
        [ActionName("DefaultWebApiAction")]
        public ResourceUpdatedResponseDC Post(int id,
            [FromBody] VariableDC variableDC)
        {
            return _Post(id, variableDC);
        }

        private ResourceUpdatedResponseDC _Post(int id,
            [FromBody] VariableDC variableDC)
        {
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            if (variableDC == null)
            {
                throw new ArgumentNullException("variableDC");
            }
            
            IMemberRepository memberRepo = FormsAppContext.Current.MemberRepository;
            cf_bp_processes topLevelProcess = memberRepo.GetProcessRoot(id);
            
            CheckAuthority(topLevelProcess);
            VariableService variableService = new VariableService();
            // The member is loaded by id only after authority has passed, and it goes to
            // UpdateSingleMember together with the body, which produces the response.
            ResourceUpdatedResponseDC ret = variableService.UpdateSingleMember(_WebApiContext, 
                topLevelProcess, 
                memberRepo.Find(id),
                variableDC);

            return ret;
        }

        [HttpPost]
        [ActionName("Rename")]
        public void Rename(int id, [FromBody] string newName)
        {
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            IMemberRepository memberRepo = FormsAppContext.Current.MemberRepository;
            cf_bp_processes topLevelProcess = memberRepo.GetProcessRoot(id);
            // Uses the null-conditional operator because the root may be missing. In that case
            // CheckAuthority throws InvalidMemberToUpdate, which is rethrown without an audit.
            cf_business_processes wf = topLevelProcess?.cf_business_processes;

            try
            {
                CheckAuthority(topLevelProcess);
            }
            catch(LFFormsException ex)
            {
                // The failure audit needs wf for the business process id and name, so it is
                // skipped when wf is null.
                if (FormsErrorCode.NoPermissionToViewForms == ex.GetErrorCode() && wf != null)
                {
                    FormsAuditEventFactory.VariableRename(FormsHttpContext.Current.Request.UserAgent, FormsHttpContext.Current.User.Identity, wf.bp_id, wf.name, id)
                        .RecordFailure(FormsErrorCode.NoPermissionToViewForms);
                }
                throw;
            }

            VariableService variableService = new VariableService();
            member mem = memberRepo.Find(id);
            // CheckAuthority has already refused a null business process, so at this point the
            // audit logger flag decides which branch runs.
            if (FormsAuditingService.Current.AuditEventLoggerEnabled && wf != null)
            {
                // The old name is copied before RenameVariable runs, because the audit reads
                // mem.name again after the call as the new name.
                string originalMemName = mem.name;
                variableService.RenameVariable(mem, newName, _WebApiContext, topLevelProcess);

                FormsAuditEventFactory.VariableRename(
                    FormsHttpContext.Current.Request.UserAgent,
                    FormsHttpContext.Current.User.Identity,
                    wf.bp_id,
                    wf.name,
                    id,
                    originalMemName,
                    mem.name)
                    .Record();
            }
            else
            {
                variableService.RenameVariable(mem, newName, _WebApiContext, topLevelProcess);
            }
        }

        [HttpPost]
        [ActionName("UpdateRetentionPolicy")]
        public void UpdateRetentionPolicy(int id, [FromBody] VariableDataMaintenanceDC dataMaintenance)
        {
            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            IMemberRepository memberRepo = FormsAppContext.Current.MemberRepository;
            cf_bp_processes topLevelProcess = memberRepo.GetProcessRoot(id);

            try
            {
                CheckAuthority(topLevelProcess);
            }
            catch (LFFormsException ex)
            {
                if (FormsErrorCode.NoPermissionToViewForms == ex.GetErrorCode())
                {
                    // A permission failure is audited with no member and with null old and new
                    // settings; the audit helper then looks the member up by id on its own.
                    AuditVariableDataMaintenanceSettingsChange(id, null, topLevelProcess, null, null, ex.GetErrorCode());
                }
                throw;
            }

            // A null body is not an error: after the authority check, the action returns without
            // changing or auditing anything.
            if (dataMaintenance != null)
            {
                VariableService variableService = new VariableService();
                member mem = memberRepo.Find(id);

                // track original data maintenance combined string
                VariableDC originalVariable = variableService.GetRetentionPolicy(_WebApiContext, topLevelProcess, id);
                // The policy is read through GetRetentionPolicy both before and after the update,
                // and each reading is turned into audit text, so the audit compares stored values
                // rather than the request body.
                string originalDataMaintenance = ConstructDataMaintenanceChange(originalVariable.RetentionEnabled, originalVariable.RetentionDays);


                variableService.UpdateRetentionPolicy(mem, dataMaintenance, _WebApiContext, topLevelProcess);

                // track new data maintenance combined string
                VariableDC newVariable = variableService.GetRetentionPolicy(_WebApiContext, topLevelProcess, id);
                string newDataMaintenance = ConstructDataMaintenanceChange(newVariable.RetentionEnabled, newVariable.RetentionDays);

                // The audit is written only when the member was found; both text forms have been
                // computed either way.
                if (mem != null)
                {

                    AuditVariableDataMaintenanceSettingsChange(id, mem, topLevelProcess, originalDataMaintenance, newDataMaintenance);
                }
            }
        }

        /// <summary>
        /// Records a retention-setting change when the audit logger is enabled, passing errorCode
        /// to RecordSuccessOrFailure. A null member is looked up by id, and if it is still missing
        /// the event carries a null name.
        /// </summary>
        private void AuditVariableDataMaintenanceSettingsChange(int id, member mem, cf_bp_processes topLevelProcess, string oldDataMaintenance, string newDataMaintenance, FormsErrorCode? errorCode = null)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                if (mem == null)
                {
                    mem = FormsAppContext.Current.MemberRepository.Find(id);
                }

                cf_business_processes wf = topLevelProcess.cf_business_processes;

                FormsAuditEventFactory.VariableDataMaintenanceSettingsChange(
                    FormsHttpContext.Current.Request.UserAgent,
                    FormsHttpContext.Current.User.Identity,
                    wf.bp_id,
                    wf.name,
                    id,
                    mem?.name,
                    oldDataMaintenance,
                    newDataMaintenance)
                    .RecordSuccessOrFailure(errorCode);
            }
        }

        /// <summary>
        /// Turns a retention setting into audit text. Disabled retention gives the "no" resource
        /// string whatever the days are. Enabled retention with 0 days gives the keep-indefinitely
        /// string, and enabled retention with, for example, 30 days formats STR_REMOVE_AFTER_X_DAYS
        /// with 30. Enabled retention with null or negative days falls through to an empty string.
        /// </summary>
        private string ConstructDataMaintenanceChange(bool retentionEnabled, int? retentionDays)
        {
            if (!retentionEnabled)
            {
                return FormsResource.Properties.NoTranslate.STR_NO_NO_TRANSLATE;
            }

            if (retentionDays != null)
            {
                if (retentionDays == 0)
                {
                    return FormsResource.Properties.NoTranslate.STR_KEEP_INDEFINITELY_NO_TRANSLATE;
                }
                else if (retentionDays > 0)
                {
                    return string.Format(FormsResource.Properties.NoTranslate.STR_REMOVE_AFTER_X_DAYS, retentionDays);
                }
            }
            
            return "";
        }

        // by input of the procedure, then check Process security and et
        [ApiExplorerSettings(IgnoreApi = true)]
        [NonAction]
        protected void CheckAuthority(cf_bp_processes topLevelProcess)
        {
            // NonAction and IgnoreApi keep this protected helper out of routing and out of the
            // generated API documentation. The order of checks matters: the root must exist, be
            // global and have a business process before the role check reads bp_id, and a failure
            // in any of these gives InvalidMemberToUpdate rather than a permission error.
            if (topLevelProcess == null || !topLevelProcess.IsGlobal || topLevelProcess.cf_business_processes == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidMemberToUpdate);
            }
            var forms = LfFormsRoles.Current;
            // The user must hold CanAdministerDesignProcess for the process's business process; a
            // null bp_id is checked as -1.
            if (!forms.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.CanAdministerDesignProcess, topLevelProcess.bp_id ?? -1))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoPermissionToViewForms);
            }
        }

        /// <summary>
        /// Request body for bulk delete and VariableRelatedFormsList. Only variableIds is read, and
        /// only its first id chooses the process root.
        /// </summary>
        public class BulkDeleteVariableParams
        {
            public List<int> variableIds { get; set; }
        }
    }
}
