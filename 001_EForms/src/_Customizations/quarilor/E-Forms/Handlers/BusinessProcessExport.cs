/*
 * Exports one business process as an XML attachment for its forms administrators. The id is
 * checked for existence and permission, and a denial is audited as a failure. The process is
 * loaded with the optional step filter, then deleted processes and steps are pruned. Authorized
 * users and dashboard viewer access are attached before serialization. DataContractSerializer
 * writes either the whole process or only the first process's forms, with upgradestep and version
 * attributes on the root element. After the bytes are sent a success audit is recorded, and any
 * exception redirects to an error page.
 */
using Forms.Auditing.Event;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using FormsResource.Properties;

namespace E_Forms.Handlers
{
    public class BusinessProcessExport : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// These repositories are read from FormsAppContext.Current when the handler is
        /// constructed; IsReusable is false, so each request gets fresh ones.
        /// </summary>
        IBusinessProcessRepository _BusinessRepo = FormsAppContext.Current.BusinessProcessRepository;
        IOptionRepository _OptionRepository = FormsAppContext.Current.OptionRepository;
        private IFileNameHelper fileNameHelper = new FileNameHelper();
        IDashboardRepository _DashboardRepository = FormsAppContext.Current.DashboardRepository;

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // A missing id ends the request with an empty response and no error.
                if (string.IsNullOrEmpty(context.Request["BusinessProcessId"])) return;

                // A non-numeric id throws here and ends in the error redirect.
                int id = int.Parse(context.Request["BusinessProcessId"]);

                var businessProcess = cf_business_processes.GetBusinessProcessByBpId(FormsAppContext.Current, id);
                // is_deleted equal to 1 is treated the same as a missing process.
                if (businessProcess == null || businessProcess.is_deleted == 1)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPDWBpNotFound);
                }
                else if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormsAdministrator, id))
                {
                    // The failed attempt is audited before throwing; the success audit only
                    // happens after the file has been written.
                    FormsAuditEventFactory.BusinessProcessDownload(context.Request.UserAgent, context.User.Identity, id, businessProcess.name).
                        RecordFailure(FormsErrorCode.AccessDenied);
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }

                var BusinessProcess = new BusinessProcess();
                BusinessProcess._AppContext = FormsAppContext.Current;
                var dicProcesses = new Dictionary<int, List<int>>();

                dicProcesses = new Dictionary<int, List<int>>();
                // Every process of this business process gets its own list holding the same step
                // ids, e.g. "Steps=3,5" gives [3, 5] for each; without Steps the entry is null.
                foreach (var p in _BusinessRepo.GetProcessesByBusinessProcessId(id))
                {
                    List<int> steps = null;
                    var strSteps = context.Request["Steps"];
                    if (!string.IsNullOrEmpty(strSteps))
                    {
                        steps = new List<int>();
                        foreach (string s in strSteps.Split(','))
                        {
                            steps.Add(int.Parse(s));
                        }
                    }
                    dicProcesses.Add(p.process_id, steps);
                }

                BusinessProcess.GetDataFromDb(id, true, dicProcesses, false, true);

                // An Id of 0 after loading means GetDataFromDb did not populate the object.
                if (BusinessProcess.Id == 0)
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPIGetBpFailed, id);

                ProcessList procList = new ProcessList();
                // Deleted processes are dropped, and steps are kept only when not deleted and
                // StepId is positive.
                foreach (var process in BusinessProcess.Processes)
                {
                    if (process.IsDeleted)
                        continue;
                    var stepsList = new StepList();
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted && step.StepId > 0)
                            stepsList.Add(step);
                    }
                    process.Steps = stepsList;
                    procList.Add(process);
                }
                BusinessProcess.Processes = procList;

                // The accounts authorized on this process are converted into UserGroupInRole
                // entries for the export.
                AuthorizationViewModel model = new AuthorizationViewModel(BusinessProcess.Id);
                model.GetAuthorizedUsersAndGroupsByBPId();
                BusinessProcess.UserGroupsInRoleList = new UserGroupInRoleList();
                foreach (var u in model.AccountsInRole)
                {
                    BusinessProcess.UserGroupsInRoleList.Add(
                        new UserGroupInRole().WriteDataToDb(u));
                }

                // The resource format builds the name, invalid file name characters are handled by
                // the helper, and ".xml" is appended.
                string fileName = string.Format(Resources.STR_EXPORT_BPNAME, BusinessProcess.Name);
                fileName = fileNameHelper.MakeValidFileName(fileName, false);

                context.Response.AddHeader(
                    "Content-Disposition", StringUtility.Current.GetContentDispositionString(fileName + ".xml", context.Request.Browser, false));

                DataContractSerializer serializer = null;
                object exportObject = BusinessProcess;
                // A missing or unparsable IncludeBP throws and redirects. With false only
                // Processes[0].Forms is exported, which needs at least one non-deleted process.
                if (bool.Parse(context.Request["IncludeBP"]))
                    serializer = new DataContractSerializer(BusinessProcess.GetType());
                else
                {
                    exportObject = BusinessProcess.Processes[0].Forms;
                    serializer = new DataContractSerializer(BusinessProcess.Processes[0].Forms.GetType());
                }

                // This is assigned before serialization starts, so it is in place when the process
                // object is written.
                BusinessProcess.DashboardViewAccessList = ViewAcessList.GetViewerAccessList(
                    _DashboardRepository.GetSecurityViewerListByBpid(BusinessProcess.Id, DashboardType.PerformanceDashboard),
                    FormsAppContext.Current);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (XmlTextWriter XmlTexttWriter = new XmlTextWriter(ms, Encoding.UTF8))
                    {
                        // Splitting the write into start, content and end lets the two extra
                        // attributes go on the root element.
                        serializer.WriteStartObject(XmlTexttWriter, exportObject);
                        XmlTexttWriter.WriteAttributeString("upgradestep",
                            _OptionRepository.GetFormsOptions(OptionKeys.FORMS_UPGRADE_STEP));
                        XmlTexttWriter.WriteAttributeString("version", new AssemblyHelper(typeof(MvcApplication)).FileVersion);

                        serializer.WriteObjectContent(XmlTexttWriter, exportObject);
                        serializer.WriteEndObject(XmlTexttWriter);

                        // Flushing first ensures ms.Length counts every written byte for
                        // Content-Length.
                        XmlTexttWriter.Flush();

                        context.Response.AddHeader("Content-Length", ms.Length.ToString());
                        context.Response.ContentType = "application/octet-stream";

                        // The stream is rewound because writing left its position at the end.
                        ms.Position = 0;
                        ms.CopyTo(context.Response.OutputStream);
                    }
                }

                // Audit
                FormsAuditEventFactory.BusinessProcessDownload(context.Request.UserAgent, context.User.Identity, id, BusinessProcess.Name).Record();
            }
            catch (Exception ex)
            {
                // Errors are logged and the browser is sent to "~/Home/Error/LF" plus the numeric
                // error code; the true argument ends the response.
                var lfEx = LFFormsExceptionFactory.Current.NewExceptionToLog(ex);
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, lfEx);
                context.Response.Redirect("~/Home/Error/LF" + (int)lfEx.GetErrorCode(), true);
            }
        }

        /// <summary>
        /// A new handler instance is created for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
