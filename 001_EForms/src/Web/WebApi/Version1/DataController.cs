/*
 * Serves instance variable data over HTTP and lets callers update variable values or upload files
 * into a variable on a running instance. Reads pass straight to DataServices. Writes first go
 * through a shared validation step: the instance's process must be global, the caller must hold
 * the Instantiators role for it in the current tenant, and a found instance must be active.
 * Successful value updates are audited with variable ids and readable variable paths; a denied
 * update can also be audited as a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using E_Forms.Infrastructure;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Instance data endpoints; these actions use the shared MainController context, and the
    /// validation helper uses the current FormsAppContext.
    /// </summary>
    public class DataController : MainController
    {
        // GET: api/Data
        [ActionName("DefaultWebApiAction")]
        public object Get(int instanceId, int submissionId = -1, string mode = "all", bool onlySummaryVariables = false, bool singleSubmission = false, string dashboardType = "operational", string extendedInfo = "none")
        {
            // All filtering and shaping options are handed to DataServices; dashboardType is
            // passed separately to its Get call.
            DataServices dataService = new DataServices(instanceId, submissionId, mode, onlySummaryVariables, singleSubmission, extendedInfo, _WebApiContext);

            return dataService.Get(dashboardType);
        }

        /// <summary>
        /// Uses the same constructor shape as the ongoing-task action, with an empty string in the
        /// first slot and the submission id in the second.
        /// </summary>
        [ActionName("GetVariableDataForDraft")]
        [HttpGet]
        public object GetVariableDataForDraft(int submissionId)
        {
            DataServices dataService = new DataServices("", submissionId, _WebApiContext);
            return dataService.GetVariableDataForDraft();
        }

        /// <summary>
        /// Same constructor shape as the draft action, with the resume id in the first slot and -1
        /// in the submission slot.
        /// </summary>
        [ActionName("GetVariableDataForOngoingTask")]
        [HttpGet]
        public string GetVariableDataForOngoingTask(string resumeId)
        {
            DataServices dataService = new DataServices(resumeId, -1, _WebApiContext);
            return dataService.GetVariableDataForOngoingTask();
        }

        /// <summary>
        /// Validates an instance for write access and returns it, or throws. The checks run in a
        /// fixed order: global process, then role, then status. A caller without the role therefore
        /// gets PermissionDenied even for an inactive instance.
        /// </summary>
        private cf_bp_main_instances GetInstanceAndCheckValid(int instanceId, bool auditFailure = false, string comment = null)
        {
            IBusinessProcessRepository bpRepo = FormsAppContext.Current.BusinessProcessRepository;
            var bp = bpRepo.GetProcessByInstanceId(instanceId);

            if (bp == null || !bp.IsGlobal)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InstanceNotBelongToGlobalProcess);
            }
            var instance = bpRepo.FindInstanceByInstanceId(instanceId);
            // A null process id is passed as 0 through GetValueOrDefault.
            if (!LfFormsRolesServices.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Instantiators, bp.bp_id.GetValueOrDefault(), TenantScope.CurrentTenant))
            {
                // A failed permission check is audited only when the caller asks for it, audit
                // logging is on, and the instance was found, since the event needs its id and
                // title.
                if (FormsAuditingService.Current.AuditEventLoggerEnabled && auditFailure)
                {
                    if (instance != null)
                    {
                        // Audit failure: Variable update failure due to lack of permission to the Instance
                        FormsAuditEventFactory
                            .InstanceUpdateVariableValue(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, instance.bp_instance_id, instance.title, comment)
                            .RecordFailure(FormsErrorCode.PermissionDenied);
                    }
                }

                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.PermissionDenied);
            }

            // A missing instance is not rejected here and is returned as null; only a found
            // instance with a non-active status fails.
            if (instance != null && instance.status != (int)MainInstanceStatus.Active)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessInstance_NotInProcess);
            }

            return instance;
        }

        // Post VariableList API
        [HttpPost]
        [ActionName("UpdateVariableValues")]
        public void UpdateVariableValues([FromBody] UpdateVariableValueDC updateData)
        {
            // Validation runs with failure auditing on, so a permission denial is recorded along
            // with the caller's comment.
            cf_bp_main_instances instanceEntity = GetInstanceAndCheckValid(updateData.InstanceId, true, updateData.Comment);

            DataServices dataService = new DataServices(_WebApiContext);
            bool isSuccess = dataService.UpdateVariableValues(instanceEntity, updateData);

            if (isSuccess)
            {
                // Audit success
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    // Each posted attribute id is resolved to its dataset entry to get its member
                    // id and member path for the audit record.
                    var variableEntities = updateData.VariableList
                        .Select(item => cf_bp_dataset.GetDatasetById(FormsAppContext.Current, item.AttributeId));

                    var variableIds = variableEntities.Select(item => item.member_id).ToArray();

                    var variableFullNames = variableEntities.Select(item => item.member_path).ToArray()
                        .Select(item => GetVariableNameFromMemberPath(item)).ToArray();
                    FormsAuditEventFactory
                        .InstanceUpdateVariableValue(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, instanceEntity.bp_instance_id, instanceEntity.title, variableIds, variableFullNames, updateData.Comment)
                        .Record();
                }
            }
            else
            {
                // A false result from the service is reported as an invalid variable id.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TaskManagerInvalidVariableId);
            }
        }

        [HttpPost]
        [ActionName("UploadFilesFromVariable")]
        public FileUploadResponseDC UploadFilesFromVariable([FromUri] int instanceId, [FromUri] string uqid, [FromUri] int variableId)
        {
            // Validates without failure auditing, then requires the target variable to exist and
            // not be deleted before the request's files are handed to the upload service.
            this.GetInstanceAndCheckValid(instanceId);
            CheckVariableExists(variableId);
            HttpFileCollection httpRequestFiles = HttpContext.Current.Request.Files;
            var fileUploadService = new FileUploadService(instanceId, uqid, httpRequestFiles);
            return fileUploadService.UploadFilesFromVariable();
        }

        /// <summary>
        /// Treats a missing dataset entry and one flagged is_deleted == 1 the same, as a
        /// nonexistent variable.
        /// </summary>
        private void CheckVariableExists(int variableId)
        {
            var dataset = cf_bp_dataset.GetDatasetById(_WebApiContext.AppContext, variableId);
            if (dataset == null || dataset.is_deleted == 1)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VariableDoesNotExists);
            }
        }

        /// <summary>
        /// Turns a member path of numeric ids into a slash-separated name path for audit records;
        /// null or empty input gives "".
        /// </summary>
        private string GetVariableNameFromMemberPath(string memberPath)
        {
            if (string.IsNullOrEmpty(memberPath))
            {
                return "";
            }

            // "_." is normalised to "." before splitting, so "12_.34.56" yields segments 12, 34
            // and 56.
            var memberIdStrArray = memberPath.Replace("_.", ".").Split('.');
            var memberNameList= new List<string>(); 
            foreach (var memberIdStr in memberIdStrArray)
            {
                // Segments that are not integers are skipped rather than failing.
                if (int.TryParse(memberIdStr, out int memberId))
                {
                    var memberEntity = member.GetMemberById(FormsAppContext.Current, memberId);
                    // An unknown member id adds null, which string.Join writes as an empty
                    // segment, so the path keeps its depth.
                    memberNameList.Add(memberEntity?.name);
                }
            }

            return string.Join("/", memberNameList);
        }
    }
}
