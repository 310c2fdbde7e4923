/*
 * Checks an uploaded business process against the target system before import, through one lazily
 * created shared instance. It compares the upload's steps, workflow tasks, storage volume,
 * repository profiles and reports with what the current entity context holds, and returns lists of
 * matched and unmatched items, usually paired with a count. Many members hand the business process
 * straight to BusinessProcessUtil and return its result unchanged. The WorkflowServices object
 * built in the constructor is shared by every caller and is used both to list workflow servers and
 * to check workflow names on a server.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.ProcessImport;
using PaymentGatewayDC = QuaraZo.Api.DataContract.ProcessImport.PaymentGatewayDC;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Team = FormsModel.Api.DataContract.Team;

namespace E_Forms.Handlers
{
    public class BusinessProcessValidatorHelper
    {
        /// <summary>
        /// Holds the single instance; it stays null until the first read of Instance.
        /// </summary>
        private static BusinessProcessValidatorHelper _Instance;
        public static BusinessProcessValidatorHelper Instance
        {
            get
            {
                // Double checked locking for thread-safety and performance.
                if (_Instance == null)
                {
                    // Only one thread at a time can get past the lock, and the second null check
                    // stops a thread that waited here from building a second instance.
                    lock (lockObj)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new BusinessProcessValidatorHelper();
                        }
                    }
                }
                return _Instance;
            }
        }
        /// <summary>
        /// The static initializer sets this before any static member is read, so the lock in
        /// Instance never gets a null object.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// The private constructor means Instance is the only way to get an object, so wfServices
        /// is created once and shared.
        /// </summary>
        private BusinessProcessValidatorHelper() {
            wfServices = new E_Forms.WebApi.Version1.QueryServices.WorkflowServices();
        }

        private E_Forms.WebApi.Version1.QueryServices.WorkflowServices wfServices;


        /// <summary>
        /// Returns, for each process of the running business process, the live worker instances
        /// that sit on a stored step whose unique id is not among the upload's non-deleted steps.
        /// The result lists at most 100 instances per process, each with a monitoring link, plus a
        /// total that is set only when a process has more than 100.
        /// </summary>
        public Tuple<List<MissingSteps>, int> GetMissingSteps(HttpRequest Request, cf_business_processes runningBP, BusinessProcess uploadedBP)
        {
            // The set has nullable elements, so a stored step with a null unique_id counts as
            // present only if the set also holds null.
            var stepsInCurrentBP = new HashSet<Guid?>();
            var runningBPProcesses = runningBP.cf_bp_processes.ToList();
            var missingStepsToUpload = new List<MissingSteps>();
            foreach (var process in uploadedBP.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        if (!step.IsDeleted)
                        {
                            stepsInCurrentBP.Add(step.UniqueId);
                        }
                    }
                }
            }
            
            int missingStepsTotal = 0;
            foreach (var runningBPProcess in runningBPProcesses)
            {
                var steps = (E_Forms.Infrastructure.FormsAppContext.Current as EntityContext).GetPersistenceContext().cf_bp_steps.Where(s => s.process_id == runningBPProcess.process_id).ToList();
                // This is deferred and holds step ids, not GUIDs, so it can be compared with
                // current_step_id in the worker instance query below.
                var missingSteps = steps.Where(s => !(stepsInCurrentBP.Contains(s.unique_id))).Select(s => s.step_id);
                // Only Ready, Delayed and the four waiting states count; finished or failed
                // instances on a removed step are ignored. The query is deferred, so Count and
                // Take each run it again.
                var workerInstances = (E_Forms.Infrastructure.FormsAppContext.Current as EntityContext).GetPersistenceContext().cf_bp_worker_instances
                    .Where(wi => wi.current_process_id == runningBPProcess.process_id)
                    .Where(wi => missingSteps.Contains(wi.current_step_id))
                    .Where(wi => wi.status == (RoutingInstanceStatus)FormsWorkerStatus.Ready || wi.status == (RoutingInstanceStatus)FormsWorkerStatus.Delayed
                        || wi.status == (RoutingInstanceStatus)FormsWorkerStatus.WaitUser || wi.status == (RoutingInstanceStatus)FormsWorkerStatus.WaitApproval
                        || wi.status == (RoutingInstanceStatus)FormsWorkerStatus.WaitSignalThrown || wi.status == (RoutingInstanceStatus)FormsWorkerStatus.WaitPayment);
                // The total is overwritten for each process, not added up. Example: counts of 150
                // and then 30 leave it at 150 while the list holds 100 + 30 entries. A process
                // with 100 or fewer leaves the earlier value in place.
                if(workerInstances.Count()> 100)   
                {
                    missingStepsTotal = workerInstances.Count();
                }
                // Caps the detail entries at 100 for each process.
                foreach (var workerInstance in workerInstances.Take(100))
                {
                    var missingStep = new MissingSteps();
                    missingStep.InstanceId = workerInstance.bp_instance_id;

                    // The instance is skipped if its current step is not in this process's stored
                    // steps.
                    var step = steps.FirstOrDefault(s => s.step_id == workerInstance.current_step_id);
                    if (step != null)
                    {
                        // Guid.Empty stands in when the stored step has no unique id.
                        missingStep.StepGuid = step.unique_id.HasValue ? step.unique_id.Value : Guid.Empty;
                        missingStep.DefinitionJson = step.definition_json;
                        // The definition JSON is parsed once for the name and again for the type.
                        // A definition without a "name" or "__type" key makes ToString throw here.
                        missingStep.StepName = ((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(missingStep.DefinitionJson))["name"].ToString();
                        missingStep.StepType = ((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(missingStep.DefinitionJson))["__type"].ToString();
                        missingStepsToUpload.Add(missingStep);
                    }
                }

            }

            foreach (var missingStep in missingStepsToUpload)
            {
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@".+?" + Request.Url.Host + "/(.*?)/");
                missingStep.InstanceUrl = regex.Match(Request.Url.AbsoluteUri).Value + "Home/ProcessMonitoring#/monitoring/instances/all/" + missingStep.InstanceId.ToString();
            }

            return Tuple.Create<List<MissingSteps>, int>(missingStepsToUpload, missingStepsTotal);
        }

        /// <summary>
        /// Gathers every process's variables, then removes one entry for each form field in any
        /// process. Whatever remains is not bound to a field.
        /// </summary>
        public List<Variable> GetUnusedVariables(BusinessProcess bp)
        {
            List<Variable> variables = new List<Variable>();
            foreach (var process in bp.Processes)
            {
                variables.AddRange(process.Variables);
            }

            foreach (var process in bp.Processes)
            {
                foreach (var form in process.Forms)
                {
                    foreach (var field in form.Fields)
                    {
                        // Each field removes at most one variable, the first with its AttributeId.
                        // Example: two variables with AttributeId 7 and one field with 7 leave one
                        // of them in the result.
                        variables.Remove(variables.FirstOrDefault(it => it.AttributeId == field.AttributeId));
                    }
                }
            }
            return variables;
        }

        /// <summary>
        /// This and the following members up to GetExternalDBs only forward to BusinessProcessUtil
        /// and add no logic of their own.
        /// </summary>
        public Tuple<List<UserGroupInRole>, int> GetAllUsersToUpdate(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetAllUsersToUpdate(bp);
        }

        public (List<Team>, int, List<Team>, List<Team>) GetAllTeamsToUpdate(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetAllTeamsToUpdate(bp);
        }

        public List<Team> GetTeamsFromTargetDB()
        {
            return BusinessProcessUtil.GetTeamsFromTargetDB();
        }

        public List<PaymentGatewayDC> GetPaymentGatewaysFromTargetDB()
        {
            return BusinessProcessUtil.GetPaymentGatewaysFromTargetDB();
        }

        public List<SenderEmail> GetSenderEmail(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetSenderEmail(bp);
        }

        public string GetDefaultSenderEmail()
        {
            return BusinessProcessUtil.GetDefaultSenderEmail();
        }

        public Tuple<List<DataSourceSetting>, int> GetExternalDBs(BusinessProcess bp, int? overwriteBpId)
        {
            return BusinessProcessUtil.GetExternalDBs(bp, overwriteBpId);   
        }

        /// <summary>
        /// MatchedVolumeId is -1 when nothing matches, 0 when no volume choice is needed, and
        /// otherwise the id of the target volume that has the same name.
        /// </summary>
        public VolumeSetting GetVolumeSetting(BusinessProcess bp, VolumeInfoDCList volumeList)
        {

            var result = new VolumeSetting();
            result.VolumeName = bp.VolumeName;
            result.MatchedVolumeId = -1;

            // A missing or zero storage type, or a target with exactly one volume, counts as
            // matched without any name check.
            if (!bp.StorageType.HasValue || bp.StorageType == 0 || volumeList.Count() == 1)
            {
                result.IsMatched = true;
                result.MatchedVolumeId = 0;
            }
            else
            {
                // The name comparison ignores case. Example: StorageType 2, upload volume "vol1"
                // and a target volume "Vol1" with id 4 give IsMatched true and MatchedVolumeId 4.
                var volume = volumeList.FirstOrDefault(item => item.VolumeName.Equals(bp.VolumeName, StringComparison.OrdinalIgnoreCase));
                if (volume == null)
                {
                    result.IsMatched = false;
                }
                else
                {
                    result.IsMatched = true;
                    result.MatchedVolumeId = volume.VolumeId;
                }
            }

            return result;
        }

        public VolumeInfoDCList GetVolumeList(IEntityContext context, ObnevioIdentity currentUser = null)
        {
            return BusinessProcessUtil.GetVolumeList(context, currentUser);
        }

        /// <summary>
        /// Uses the shared wfServices to list the configured workflow servers.
        /// </summary>
        public WorkflowDCList GetWorkflowServerList()
        {
            return wfServices.Get(E_Forms.Infrastructure.FormsAppContext.Current);
        }

        /// <summary>
        /// Groups the upload's workflow service tasks by the workflow server host named in each
        /// task. For each workflow name it checks whether that host exists and accepts the name,
        /// and returns the groups with the number of tasks whose workflow matched.
        /// </summary>
        public Tuple<List<WorkflowSetting>, int> GetWorkFlow(BusinessProcess bp)
        {
            var workflowSetting = new List<WorkflowSetting>();
            var workflows = new List<JObject>();
            int totalMatchedWF = 0;

            foreach (var process in bp.Processes)
            {
                if (process.Steps != null)
                {
                    foreach (var step in process.Steps)
                    {
                        // Type and subtype are compared case-sensitively here, unlike IsSTLStep.
                        if (!step.IsDeleted && step.StepType == "serviceTask" && step.StepSubtype == "workflow")
                        {
                            workflows.Add((JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(step.DefinitionJson));
                        }
                    }
                }
                
            }

            var existingWorkflows = (E_Forms.Infrastructure.FormsAppContext.Current as EntityContext).GetPersistenceContext().workflow_server.Where(wf => (wf.is_deleted == false)).ToList();
            // A task that names no host can count as matched only when exactly one non-deleted
            // server exists.
            var enableOnlineVersion = existingWorkflows.Count() == 1;
            foreach (JObject workflow in workflows)
            {
                // The task definition must contain a "service" object; the indexer on a missing
                // one is null and the assignment throws.
                if (workflow["service"]["wf"] == null)
                {
                    workflow["service"]["wf"] = ""; //when wfName is null, the task will use default WF.
                }
                string wfName = workflow["service"]["wf"].ToString();
                // get the wf server in the database
                string hostName = workflow["service"]["wfHostName"]?.ToString();
                // With no host named, the first stored server is used. Otherwise the host is
                // matched ignoring case, and the result is null when no server has that host.
                var existingWorkflow = hostName == null ? existingWorkflows.FirstOrDefault()
                                   : existingWorkflows.FirstOrDefault(wf => string.Equals(wf.workflow_host, hostName, StringComparison.OrdinalIgnoreCase));
                // get the server name used in the uploaded business process
                var serverNameInBP = hostName == null ? "" : hostName;
                // get the workflow setting based on the server name used in the uploaded business process
                var wfSetting = workflowSetting.FirstOrDefault(wf => string.Equals(wf.ServerName, serverNameInBP, StringComparison.OrdinalIgnoreCase));

                if (wfSetting == null)
                {
                    wfSetting = new WorkflowSetting()
                    {
                        ServerName = serverNameInBP,
                        WorkflowDic = new Dictionary<string, WorkflowInfo>(),
                        IsAllWFMatched = true
                    };
                    if (existingWorkflow != null)
                    {
                        // use existing workflow host to replace the host from uploaded BP
                        wfSetting.NewServerName = existingWorkflow.workflow_host;
                    }
                    workflowSetting.Add(wfSetting);
                }
                // The server check runs once for each workflow name in a group, and later tasks
                // with the same name reuse its result.
                if (!wfSetting.WorkflowDic.ContainsKey(wfName))
                {
                    wfSetting.WorkflowDic.Add(wfName, new WorkflowInfo()
                    {
                        WorkflowTaskInfo = new List<WorkflowTaskInfo>()
                    });
                    if (existingWorkflow != null && wfServices.ValidateWFWithSpecialChar(existingWorkflow.workflow_host, existingWorkflow.useSSL, wfName))
                    {
                        wfSetting.WorkflowDic[wfName].NewWorkflow = wfName;
                        // Example: with two servers and no host in the task, the first server
                        // accepts the name, so NewWorkflow is set but IsMatched stays false.
                        if (!(string.IsNullOrEmpty(wfSetting.ServerName)) || enableOnlineVersion)
                        {
                            wfSetting.WorkflowDic[wfName].IsMatched = true;
                        }
                    }
                }
                // Every task is recorded, even when its workflow name is already in the
                // dictionary.
                wfSetting.WorkflowDic[wfName].WorkflowTaskInfo.Add(new WorkflowTaskInfo()
                {
                    TaskId = workflow["id"].ToString(),
                    TaskNames = workflow["name"].ToString()
                });

                // The total counts tasks, not names. Example: three tasks that use one matched
                // workflow add 3.
                if (wfSetting.WorkflowDic[wfName].IsMatched)
                {
                    totalMatchedWF++;
                }
                else
                {
                    wfSetting.IsAllWFMatched = false;
                }
            }
            // Sorts by lowercased server name, so the empty host group comes first.
            workflowSetting.Sort(delegate (WorkflowSetting w1, WorkflowSetting w2) { return String.Compare(w1.ServerName.ToLower(), w2.ServerName.ToLower()); });
            return Tuple.Create<List<WorkflowSetting>, int>(workflowSetting, totalMatchedWF);
        }

        public (List <ThemeLogo>, List<ThemeLogo>, List<ThemeLogo>, int) GetThemeLogoToUpdate(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetThemeLogoToUpdate(bp);
        }

        public Tuple<List<WebhookSetting>, int> GetWebHook(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetWebHook(bp);
        }

        public List<PaymentGatewayDC> GetAllPaymentGatewaysToUpdate(BusinessProcess bp)
        {
            return BusinessProcessUtil.GetAllPaymentGatewaysToUpdate(bp);
        }
        
        /// <summary>
        /// Volume-type profiles are matched by name against the profiles of the existing business
        /// process's processes. Other profiles are matched by name against targetRepoProfiles. A
        /// profile with no target is kept with HasMatched unchanged, one whose target has
        /// ProcessRights is kept as matched, and one whose target lacks those rights is dropped and
        /// counted.
        /// </summary>
        public Tuple<List<RepoProfile>, int> GetRepoProfilesToUpdate(BusinessProcess bp, cf_business_processes existingBP, List<RepoProfile> targetRepoProfiles)
        {
            var results = new List<RepoProfile>();

            int profilesFailedToMatch = 0;
            // With no existing business process the list is empty, so every volume profile comes
            // back unmatched.
            var existingReposInBP = (existingBP == null) ? new List<cf_bp_lfrepo_profiles>() : existingBP.cf_bp_processes.SelectMany(r => cf_bp_lfrepo_profiles.GetProfilesByPid(r.process_id, E_Forms.Infrastructure.FormsAppContext.Current)).ToList();

            foreach (var process in bp.Processes)
            {
                if (process.RepoProfiles != null)
                {
                    foreach (var profile in process.RepoProfiles)
                    {
                        // TaskNames is replaced with the names of the tasks that use this profile
                        // id and type.
                        profile.TaskNames = GetReferencedTasks(profile.Id, (int)profile.ProfileType, bp.Processes);
                        if (profile.ProfileType == LfProfileType.Volume)
                        {
                            var hasMatched = existingReposInBP.Any(c => string.Equals(c.name, profile.Name, StringComparison.InvariantCultureIgnoreCase));
                            profile.HasMatched = hasMatched;
                            results.Add(profile);
                        } 
                        else
                        {
                            var targetProfile = targetRepoProfiles.FirstOrDefault(c => string.Equals(c.Name, profile.Name, StringComparison.InvariantCultureIgnoreCase));
                            if (targetProfile == null)
                            {
                                results.Add(profile);
                            }
                            else if (targetProfile.ProcessRights == true)
                            {
                                profile.HasMatched = true;
                                results.Add(profile);
                            }
                            else
                            {
                                profilesFailedToMatch++;
                            }
                        }
                    }
                }
            }
            return new Tuple<List<RepoProfile>, int> (results, profilesFailedToMatch);
        }

        /// <summary>
        /// Collects the names of the non-deleted save tasks whose service.repo_stl equals
        /// profileId. A task without a profileType counts for any type. Example: for profile 5 of
        /// type 1, a task with repo_stl 5 and no profileType is listed, and one with profileType 2
        /// is not.
        /// </summary>
        private List<string> GetReferencedTasks(int profileId, int profileType, ProcessList processes)
        {
            List<string> taskNames = new List<string>();
            foreach (Process process in processes)
            {
                if (process.Steps == null)
                {
                    continue;
                }
                foreach (Step step in process.Steps)
                {
                    if (!step.IsDeleted && IsSTLStep(step))
                    {
                        JObject taskObject = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(step.DefinitionJson);
                        var taskName = taskObject["name"].ToString();
                        JToken service = taskObject["service"];
                        if (service != null)
                        {
                            JToken repoProfile = service["repo_stl"];
                            JToken profileTypeJToken = service["profileType"];
                            // ToObject<int> throws if repo_stl or profileType holds a value that
                            // does not convert to an int.
                            if (repoProfile != null && repoProfile.ToObject<int>() == profileId)
                            {
                                if (profileTypeJToken == null || profileTypeJToken.ToObject<int>() == profileType)
                                {
                                    taskNames.Add(taskName);
                                }
                            }
                        }
                    }
                }
            }
            return taskNames;
        }

        /// <summary>
        /// Type and subtype are compared ignoring case.
        /// </summary>
        private bool IsSTLStep(Step step)
        {
            return string.Equals(step.StepType, "serviceTask", StringComparison.OrdinalIgnoreCase) && string.Equals(step.StepSubtype, "saveToLF", StringComparison.OrdinalIgnoreCase);
        }

        public List<RepoProfile> GetAvailableRepoProfilesForUpload(IEntityContext context, int? overwriteBpId)
        {
            return BusinessProcessUtil.GetAvailableRepoProfilesForUpload(context, overwriteBpId);
        }

        /// <summary>
        /// Only reports of root processes, those with a null RootProcessId, are considered. Reports
        /// go to the first list when the existing business process has a matching view, with the
        /// stored id and name filled in, and to the second list otherwise.
        /// </summary>
        public (List <ReportMatchInfo>, List<ReportMatchInfo>) GetReportListToUpdate(BusinessProcess bp, cf_business_processes existingBP)
        {
            var toMatch = new List<ReportMatchInfo>();
            var unmatched = new List<ReportMatchInfo>();
            // With no existing business process, no report can match, so all of them go to the
            // unmatched list.
            if(existingBP == null)
            {
                foreach (var process in bp.Processes)
                {
                    if(process.RootProcessId == null && process.Reports!=null)
                    {
                        foreach (var report in process.Reports)
                        {
                            unmatched.Add(new ReportMatchInfo()
                            {
                                ViewId = report.ViewId,
                                Name = report.Name,
                                UniqueId = report.UniqueId,
                                HasMatch = false
                            });
                        }
                    }
                }
            }
            else
            {
                foreach (var process in bp.Processes)
                {
                    if(process.RootProcessId == null && process.Reports!=null)
                    {
                        foreach (var report in process.Reports)
                        {
                            if(CheckReportExisted(existingBP, report.UniqueId, out cf_view_profile_by_bp vp))
                            {
                                toMatch.Add(new ReportMatchInfo()
                                {
                                    ViewId = report.ViewId,
                                    Name = report.Name,
                                    UniqueId = report.UniqueId,
                                    HasMatch = true,
                                    ViewIdInDb = vp.view_id,
                                    NameInDb = vp.view_name
                                });
                            }
                            else
                            {
                                unmatched.Add(new ReportMatchInfo()
                                {
                                    ViewId = report.ViewId,
                                    Name = report.Name,
                                    UniqueId = report.UniqueId,
                                    HasMatch = false,
                                });
                            }
                        }
                    }
                }
            }
            return (toMatch, unmatched);
        }
        
        /// <summary>
        /// A report counts as existing when the existing business process has a non-deleted view
        /// with the same unique id that belongs to exactly one business process. Views shared by
        /// several processes therefore never match.
        /// </summary>
        private bool CheckReportExisted(cf_business_processes existingBP, Guid reportUniqueId, out cf_view_profile_by_bp vp)
        {
            if(existingBP == null)
            {
                vp = null;
                return false;
            }

            vp = existingBP.cf_view_profile_by_bp.FirstOrDefault(r => r.unique_id == reportUniqueId && !r.is_deleted && r.cf_business_processes.Count==1);
            return vp == null ? false : true;
        }
    }
}
