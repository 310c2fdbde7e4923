/*
 * Handles a single uploaded business-process XML file and returns a JSON preview of what importing
 * it would involve. The caller must be a global designer. The upload is buffered in memory,
 * upgraded to the current upgrade step and deserialized into a process. The raw bytes and the
 * reached upgrade step are cached under a temporary key. When GUIDs are kept, the handler matches
 * the process by unique id against an existing one and asks BusinessProcessValidatorHelper for
 * each kind of dependency (users, teams, sender emails, data sources, workflows, logos, webhooks,
 * payment gateways, volumes, repositories, reports). The results are serialized into a single
 * response.
 */
namespace E_Forms.Handlers
{
    using Infrastructure;
    using QuaraZo.Api.DataContract;
    using QuaraZo.Api.DataContract.ProcessImport;
    using PaymentGatewayDC = QuaraZo.Api.DataContract.ProcessImport.PaymentGatewayDC;
    using QuaraZo.CommonUtils;
    using QuaraZo.CommonUtils.Exceptions;
    using QuaraZo.EntityModels;
    using QuaraZo.SharedServices.DataContracts;
    using SharedServices;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Web.Script.Serialization;
    using FormsModel.Api.DataContract;
    using System.Xml;
    using FormsModel;
    using E_Forms.WebApi.Version1.QueryServices;
using Infrastructure.Security;

    /// <summary>
    /// Session-aware handler, so the role checks and the application context can read the user's
    /// session during the request.
    /// </summary>
    public class BusinessProcessValidator : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Any exception thrown after the anti-forgery check, including the designer-role failure,
        /// ends up in the catch block rather than reaching the caller.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Runs before the response is cleared and outside the try, so a failure here is not
            // routed through the AJAX error handler below.
            AntiForgeryHelper.ValidateAntiForgery(context.Request);
            context.Response.Clear();

            try
            {
                // Checks the Designer role at global scope; a user without it gets a NotAdmin
                // exception, which the catch turns into an error response.
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.Designer, TenantScope.Global))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NotAdmin);
                }
                // Only exactly one file is processed; with zero or several files nothing is
                // written and the response stays empty.
                if (context.Request.Files.Count == 1)
                {
                    BPXmlHelper bph = new BPXmlHelper();
                    // Rewinds the upload stream so CopyTo below starts from the first byte even if
                    // it was read earlier.
                    context.Request.Files[0].InputStream.Position = 0;
                    int endUpgradeStep = 0;
                    bool keepGuids = true;
                    bool hasLifecycle = false;
                    // Defaults to an empty list with count 0, so missingStepsList and missSteps
                    // serialize as empty when there is no matching process or the process has a
                    // lifecycle.
                    Tuple<List<MissingSteps>, int> result = new Tuple<List<MissingSteps>, int>(new List<MissingSteps>(), 0);
                    List<Variable> resultVariables = new List<Variable>();
                    List<DataSourceSetting> externalDBsUploaded = new List<DataSourceSetting>();
                    bool hasProcessPublishPrivileges = false;
                    // Without the parameter keepGuids stays true.
                    if (context.Request.QueryString["keepguids"] != null)
                    {
                        // bool.TryParse sets the out value to false when parsing fails, so
                        // "keepguids=false" and also an unparsable value such as "keepguids=yes"
                        // both skip the whole preview.
                        bool.TryParse(context.Request.QueryString["keepguids"], out keepGuids);
                    }

                    // The upload is buffered because the bytes are used twice: once for the
                    // upgrade transform and once, via ToArray, for the cache entry.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        //transform bp xml to current upgrade-step, validate and deserialize it.
                        context.Request.Files[0].InputStream.CopyTo(ms);
                        // Rewinds the buffer after CopyTo so the transform reads the file from the
                        // start.
                        ms.Position = 0;
                        // The transform reports the step it reached through endUpgradeStep and may
                        // set hasLifecycle through the ref argument, which decides below whether
                        // missing steps are computed.
                        using (XmlDictionaryReader readerRoot = bph.TransformCurrentUpgradeStep(ms, out endUpgradeStep, ref hasLifecycle))
                        {
                            BusinessProcess bpToUpgrade = bph.ExtractBPFromReader(readerRoot);
                            if (keepGuids)
                            {
                                // get detected process and get publish process permission
                                cf_business_processes currentExistProcess = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bpToUpgrade.UniqueId);
                                // Null when no stored process shares the uploaded UniqueId; the
                                // later calls then receive a null bp_id through the ?. operator.
                                if (currentExistProcess != null)
                                {
                                    // The process-level publish permission is checked against the
                                    // matched process's id; with no match it stays false.
                                    hasProcessPublishPrivileges = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.PublishProcess, currentExistProcess.bp_id, TenantScope.Global);
                                    // if process has no lifecycle, return missing steps
                                    if (!hasLifecycle)
                                    {
                                        // Missing steps and unused variables are compared against
                                        // the existing process only when the upload has no
                                        // lifecycle.
                                        result = BusinessProcessValidatorHelper.Instance.GetMissingSteps(context.Request, currentExistProcess, bpToUpgrade);
                                        resultVariables = BusinessProcessValidatorHelper.Instance.GetUnusedVariables(bpToUpgrade);
                                    }
                                }

                                // The cache entry stores the upgrade step as a string alongside
                                // the original upload bytes, not the transformed XML.
                                Dictionary<string, object> cacheItem = new Dictionary<string, object>();
                                cacheItem["upgradeStep"] = endUpgradeStep.ToString();
                                string tempGuid = Guid.NewGuid().ToString();
                                // The key is "BI" plus a fresh GUID; the GUID alone is returned to
                                // the client as cacheGuid.
                                CacheStorage.Table.Add("BI" + tempGuid, cacheItem, new List<byte[]>() { ms.ToArray() });

                                Tuple<List<UserGroupInRole>, int> securityResults = BusinessProcessValidatorHelper.Instance.GetAllUsersToUpdate(bpToUpgrade);
                                (List<Team>, int, List<Team>, List<Team>) teamsResults = BusinessProcessValidatorHelper.Instance.GetAllTeamsToUpdate(bpToUpgrade);
                                // The full team list is sent only when at least one team needs
                                // updating; Item3 is otherwise replaced by an empty list.
                                List<Team> teamsFullList = teamsResults.Item1.Count() > 0 ? teamsResults.Item3 : new List<Team>();

                                List<SenderEmail> senderEmailsToUpdate = BusinessProcessValidatorHelper.Instance.GetSenderEmail(bpToUpgrade);
                                // The default sender email is looked up only when the process
                                // references sender emails; otherwise an empty string is returned.
                                string newDefaultSenderEmail = senderEmailsToUpdate.Count() > 0 ? BusinessProcessValidatorHelper.Instance.GetDefaultSenderEmail() : "";

                                Tuple<List<DataSourceSetting>, int> externalDBs = BusinessProcessValidatorHelper.Instance.GetExternalDBs(bpToUpgrade, currentExistProcess?.bp_id);
                                // Available data sources are loaded only when the process
                                // references external databases, so dataSourceSettings stays empty
                                // otherwise.
                                if (externalDBs.Item1.Count() > 0)
                                {
                                    DataSourceSecurityService dataSourceSecurityService = new DataSourceSecurityService(FormsAppContext.Current, LfFormsRoles.Current, null);
                                    externalDBsUploaded = dataSourceSecurityService.GetAvailableDataSourcesForUpload(currentExistProcess?.bp_id);
                                }

                                Tuple<List<WorkflowSetting>, int> workFlows = BusinessProcessValidatorHelper.Instance.GetWorkFlow(bpToUpgrade);

                                var themeLogos = BusinessProcessValidatorHelper.Instance.GetThemeLogoToUpdate(bpToUpgrade);

                                Tuple<List<WebhookSetting>, int> webhookSettings = BusinessProcessValidatorHelper.Instance.GetWebHook(bpToUpgrade);

                                var paymentGateways = BusinessProcessValidatorHelper.Instance.GetAllPaymentGatewaysToUpdate(bpToUpgrade);
                                // Gateways registered in the target database are fetched only if
                                // the process uses any payment gateway.
                                List<PaymentGatewayDC> registeredPaymentGateways = paymentGateways.Count > 0 ? BusinessProcessValidatorHelper.Instance.GetPaymentGatewaysFromTargetDB() : new List<PaymentGatewayDC>();

                                WorkflowDCList workflowServerList = BusinessProcessValidatorHelper.Instance.GetWorkflowServerList();

                                VolumeInfoDCList volumeInfoDCList = BusinessProcessValidatorHelper.Instance.GetVolumeList(FormsAppContext.Current, null);
                                // The volume setting is resolved against the volume list fetched
                                // just above.
                                VolumeSetting volumeSetting = BusinessProcessValidatorHelper.Instance.GetVolumeSetting(bpToUpgrade, volumeInfoDCList);
                                List<RepoProfile> availableRepoProfiles = BusinessProcessValidatorHelper.Instance.GetAvailableRepoProfilesForUpload(FormsAppContext.Current, currentExistProcess?.bp_id);
                                // Repository profiles to update are computed from the profiles
                                // available for this process id, so both calls must run in this
                                // order.
                                Tuple<List<RepoProfile>, int> repoProfilesToUpdate = BusinessProcessValidatorHelper.Instance.GetRepoProfilesToUpdate(bpToUpgrade, currentExistProcess, availableRepoProfiles);

                                var reportListToUpdate = BusinessProcessValidatorHelper.Instance.GetReportListToUpdate(bpToUpgrade, currentExistProcess);

                                JavaScriptSerializer jss = new JavaScriptSerializer();

                                // The anonymous object's property names form the JSON contract.
                                // Each Item1/Item2 pair is a list and its count of missing
                                // entries, and for theme logos the count comes from Item4.
                                context.Response.Write(jss.Serialize(new
                                {
                                    globalProcessPublishPrivileges = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.PublishProcess, TenantScope.Global),
                                    detectProcessPublishPrivileges = hasProcessPublishPrivileges,
                                    cacheGuid = tempGuid,
                                    detectProcessName = currentExistProcess != null ? currentExistProcess.name : "",
                                    detectProcessId = currentExistProcess != null ? currentExistProcess.bp_id : 0,
                                    processName = bpToUpgrade.Name,
                                    fileName = context.Request.Files[0].FileName,
                                    missingStepsList = result.Item1,
                                    missSteps = result.Item2,
                                    variables = resultVariables,
                                    processUserList = securityResults.Item1,
                                    missingUsers = securityResults.Item2,
                                    teamsList = teamsResults.Item1,
                                    missingTeams = teamsResults.Item2,
                                    teamsFullListForImport = teamsFullList,
                                    senderEmailsToList = senderEmailsToUpdate,
                                    newSenderEmail = newDefaultSenderEmail,
                                    dataSourceSettings = externalDBsUploaded,
                                    externalDBsList = externalDBs.Item1,
                                    missDBs = externalDBs.Item2,
                                    workFlowsInTask = workFlows.Item1,
                                    workFlows = workFlows.Item2,
                                    themeLogosList = themeLogos.Item1,
                                    themeLogos = themeLogos.Item4,
                                    WebhookSettings = webhookSettings.Item1,
                                    missWebhooks = webhookSettings.Item2,
                                    paymentGatewaysList = paymentGateways,
                                    registeredPaymentGateways = registeredPaymentGateways,
                                    workflowServerList,
                                    volumeInfoDCList,
                                    volumeSetting,
                                    volumeName = bpToUpgrade.VolumeName,
                                    repoSettings = availableRepoProfiles,
                                    repoProfilesToUpdate = repoProfilesToUpdate.Item1,
                                    missingRepoProfiles = repoProfilesToUpdate.Item2,
                                    reportListToUpdate = reportListToUpdate.Item1,
                                    missingReportssList = reportListToUpdate.Item2,
                                }));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and writes the AJAX error response, then ends the response.
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(FormsAppContext.Current, ex);
            }
        }

        /// <summary>
        /// Returning false means ASP.NET creates a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
