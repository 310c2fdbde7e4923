/*
 * Serves process variable data to API callers and writes changed variable values back. Get checks
 * that the process is global, that its data has not been removed, and that the caller may see it.
 * It then returns the instance's variable XML, with attachment ids swapped for ones registered in
 * the caller's session. The draft and ongoing-task methods return one submission's variables as
 * JSON, and only to the user who owns that submission or task. UpdateVariableValues turns posted
 * values into a SubmissionDataSet and sends it through the routing proxy, writing null into
 * collection rows that were removed. The query methods read their ids from _DataQueryParameters,
 * which only the constructors that take ids fill in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.DataObjects;
using QuaraZo.Routing;
using QuaraZo.EntityModels;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils.Exceptions;
using Newtonsoft.Json;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using System.Text.RegularExpressions;
using QuaraZo.EntityModels.Services;
using System.Web;
using FormsResource.Properties;
using WebCommonCtrls.XML_Extensions;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;

namespace E_Forms.WebApi.Version1.QueryServices
{
    using QuaraZo.SharedServices.QueryServices.QueryParameters;

    public class DataServices : ApiQueryServices
    {
        /// <summary>
        /// Holds the ids and options that the query methods read. Only the three constructors that
        /// take ids set this field, so an instance built with the context-only constructors can
        /// serve UpdateVariableValues but not the query methods.
        /// </summary>
        private IDataQueryParameters _DataQueryParameters;
        /// <summary>
        /// Sends routing requests for UpdateVariableValues; no other method here uses it.
        /// </summary>
        private IInstanceProcessingProxy proxy;

        public DataServices(IWebApiContext webApiContext)
            : base(webApiContext)
        {
            proxy = new InstanceProcessingProxy();
        }

        /// <summary>
        /// Lets the caller supply the routing proxy in place of a new InstanceProcessingProxy, for
        /// example a test double.
        /// </summary>
        public DataServices(IWebApiContext webApiContext, IInstanceProcessingProxy proxy)
            : base(webApiContext)
        {
            this.proxy = proxy;
        }

        /// <summary>
        /// Used by Get: instanceId selects the process instance, and the mode and flags shape the
        /// XML listing.
        /// </summary>
        public DataServices(int instanceId, int submissionId, string mode, bool onlySummaryVariables, bool singleSubmission, string extendedInfo, IWebApiContext webApiContext)
            : base(webApiContext)
        {
            proxy = new InstanceProcessingProxy();
            _DataQueryParameters = new DataQueryParameters(instanceId, submissionId, mode,
                onlySummaryVariables, singleSubmission, extendedInfo);
        }

        /// <summary>
        /// Sets up the parameters from a worker resume id, a submission id and extended info only.
        /// </summary>
        public DataServices(int workerresumeId, int submissionId, string extendedInfo, IWebApiContext webApiContext)
            : base(webApiContext)
        {
            proxy = new InstanceProcessingProxy();
            _DataQueryParameters = new DataQueryParameters(workerresumeId, submissionId, extendedInfo);
        }

        /// <summary>
        /// Sets up the parameters for GetVariableDataForOngoingTask, which looks up the resume
        /// record by resumeId.
        /// </summary>
        public DataServices(string resumeId, int submissionId, IWebApiContext webApiContext)
            : base(webApiContext)
        {
            proxy = new InstanceProcessingProxy();
            _DataQueryParameters = new DataQueryParameters(resumeId, submissionId);
        }


        public override bool IsPopulationNone
        {
            get
            {
                // True only when the parsed population mode is DataListingMode.None.
                return _DataQueryParameters.DataPopulationMode == DataListingMode.None;
            }
        }

        /// <summary>
        /// Get operation.
        /// </summary>
        /// <param name="dashboardType">The dashboard type, or the id of a report, used for authorization.</param>
        /// <returns>Result.</returns>
        public object Get(string dashboardType = "operational")
        {
            // Read from the context and checked for null first, because every later access check
            // compares against its SID or UserId.
            LfFormsUser currentLogonUser = _WebApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
                throw new ArgumentNullException("currentLogonUser");

            IBusinessProcessRepository processRepo = FormsAppContext.Current.BusinessProcessRepository;

            // A process that is missing or not global is refused before any instance data is
            // loaded.
            cf_bp_processes process = processRepo.GetProcessByInstanceId(_DataQueryParameters.InstanceId);
            if (process == null || !process.IsGlobal)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SubmissionAccessGlobal);
            }

            // Loads the instance with its submissions preloaded, because the access checks below
            // walk submissions and worker instances. A null instance is not rejected here.
            var processInstance = processRepo.FindInstanceByInstanceId(_DataQueryParameters.InstanceId, InstancePreloadingMode.Submissions);
            if (processInstance != null && (processInstance.submission_data_removed || processInstance.stats_removed))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.CannotViewFormDataDueToRetentionPolicy);
            }

            AuthorizationServices authService = new AuthorizationServices(_WebApiContext);

            AuthorizationDC authorizationInfo = new AuthorizationDC();
            int launchPadDashboardId;
            // A dashboardType that parses as an integer is taken as a report id and authorized as
            // a report. Any other text, including the default "operational", is authorized against
            // the process's performance dashboard.
            if (int.TryParse(dashboardType, out launchPadDashboardId))
            {
                authorizationInfo = authService.GetReportAuthorization(launchPadDashboardId);
            }
            else
            {
                authorizationInfo = authService.GetDashboardAuthorization(DashboardType.PerformanceDashboard, process.bp_id.Value);
            }

            // Any access type whose numeric value is above 1 counts as viewer access and skips the
            // per-submission checks below.
            bool isDashboardViewer = (int)authorizationInfo.AccessType > 1;

            // Process administrators and dashboard viewers skip the per-user checks. Everyone else
            // must have submitted to the instance, be its initiator, have a visible task on it, or
            // be able to see one of its submissions.
            if (!LfFormsRolesServices.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.Administrator, process.bp_id.Value) &&
                !isDashboardViewer)
            {
                // Looks for any worker history entry whose submission was made by the current
                // user, matched by SID.
                cf_bp_worker_instance_history history = processInstance?.cf_bp_worker_instances?
                    .SelectMany(wi => wi.cf_bp_worker_instance_history)
                    .FirstOrDefault(wih => wih.submission != null && wih.submission.cf_user_snapshot.sid == currentLogonUser.SID);

                //If the user cannot access any of the submissions, restrict access
                if (history == null)
                {
                    //Check if user has access to any of the submissions of the instance
                    var taService = new TaskAssignmentService(_WebApiContext.AppContext);
                    // taskAvailability is a nullable bool. A null instance leaves it null, and the
                    // `!= true` test below treats null the same as no visible task.
                    var taskAvailability = processInstance?.cf_bp_worker_instances.SelectMany(wi => wi.cf_bp_worker_instnc_to_resume)
                        .ToList().Any(wr => taService.IsTaskVisibleToUser(wr, currentLogonUser.UserId));
                    // Compares the instance's recorded user SID with the caller's SID. A null
                    // instance gives a null left side, which compares false for a user with a SID.
                    var isSubmissionUser = processInstance?.cf_user_snapshot.sid == currentLogonUser.SID;

                    if (taskAvailability != true && isSubmissionUser == false)
                    {
                        // The last chance at access: any one submission visible to the user is
                        // enough. A null instance counts as not accessible and ends in the
                        // exception below.
                        bool isSubmissionAccessible = processInstance?.cf_submissions.Any(s => taService.IsSubmissionVisibleToUser(s, currentLogonUser.UserId)) ?? false;

                        if (isSubmissionAccessible == false)
                        {
                            throw LFFormsExceptionFactory.Current
                                .NewException(FormsErrorCode.BusinessProcessConnectorAuthenticationFailed);
                        }
                    }
                }
            }

            VariableXMLGenerator variableXMLGenerator = new VariableXMLGenerator(_WebApiContext.AppContext);
            // The data listing mode is cast straight to the XML generator's flags enum, so their
            // values must line up.
            variableXMLGenerator.ListingMode = (XMLListingMode)_DataQueryParameters.DataPopulationMode;
            if (_DataQueryParameters.OnlySingleSubmission)
            {
                variableXMLGenerator.OnlySingleSubmission = true;
                // Must remove the final submission when only one submission is requested
                variableXMLGenerator.ListingMode &= ~(XMLListingMode.LastSubmission);
            }

            variableXMLGenerator.OnlySummaryVariables = _DataQueryParameters.OnlySummaryVariables;

            if (variableXMLGenerator.OnlySummaryVariables)
            {
                // XOR flips the LastSubmission flag: it clears the flag if set and sets it if
                // clear. When the single-submission branch above has already cleared it, this sets
                // it again.
                variableXMLGenerator.ListingMode ^= XMLListingMode.LastSubmission;
            }

            variableXMLGenerator.ExtDataInfoOptions = _DataQueryParameters.GetExtDataInfo;
            // Gets the XML for the requested instance and submission; the three null arguments are
            // passed unchanged to the generator.
            XDocument doc = variableXMLGenerator.GetLatestDataBySubmission(_DataQueryParameters.InstanceId, null,
                _DataQueryParameters.SubmissionId,
                null, null);

            // Get attach
            var elements = doc.Descendants().Where(i => i.Attribute("a_id") != null && i.Attribute("type") != null && i.Attribute("type").Value == "file");
            // Only elements that carry an a_id attribute and type="file" are treated as file
            // variables. Their attachment ids are rewritten in place, so the returned document
            // holds only session-registered ids.
            foreach (XElement element in elements) // for each file var
            {
                foreach (XElement member in element.Descendants()) // for each member
                {
                    int attachId = 0;
                    // Non-numeric ids and -1 are left unchanged; 0 and every other number are
                    // registered.
                    if (member.Attribute("attachment_id") != null && int.TryParse(member.Attribute("attachment_id").Value, out attachId) && attachId != -1)
                    {
                        // Registers the stored attachment id in the session attachment store,
                        // keyed by the caller's SID and identity. The attribute is then
                        // overwritten with the long key that AddAttach returns.
                        long tmpAttachId = SessionVariables.Get(_WebApiContext.CurrentLogonUserStub.SID, ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).Attachments.AddAttach(attachId.ToString());
                        member.SetAttributeValue("attachment_id", tmpAttachId);
                    }
                }
            }

            return doc;
        }

        public string GetVariableDataForDraft()
        {
            // Current logon user
            LfFormsUser currentLogonUser = _WebApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
                throw new ArgumentNullException("currentLogonUser");

            IBusinessProcessRepository processRepo = _WebApiContext.BusinessProcessRepository;

            VariableXMLGenerator variableXMLGenerator = new VariableXMLGenerator(_WebApiContext.AppContext);
            variableXMLGenerator.ListingMode = (XMLListingMode)_DataQueryParameters.DataPopulationMode;

            string jsonResult = "";

            // The submission must exist, belong to the caller by SID, and be a save or save-draft
            // action. Any other action is refused with NotTaskForForm.
            cf_submissions submissionInfo = processRepo.FindSubmissionBySubmissionId(_DataQueryParameters.SubmissionId);
            if (submissionInfo == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormsResumeNoSubmission);
            }

            if (submissionInfo.cf_user_snapshot.sid != _WebApiContext.CurrentLogonUserStub.SID)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessConnectorAuthenticationFailed);
            }

            if (submissionInfo.action == NoTranslate.STR_XPATH_ACTION_SAVE_DRAFT ||
                submissionInfo.action == NoTranslate.STR_XPATH_ACTION_SAVE)
            {
                // Passes -1 as the instance id, so the data is selected by submission id alone.
                // The XDocument is converted to an XmlDocument because
                // JsonConvert.SerializeXmlNode takes an XmlNode.
                jsonResult = JsonConvert.SerializeXmlNode(variableXMLGenerator.GetLatestDataBySubmission(-1, null,
                    submissionInfo.submission_id, null, null).ToXmlDocument());
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NotTaskForForm);
            }
            return jsonResult;
        }

        public string GetVariableDataForOngoingTask()
        {
            // Current logon user
            LfFormsUser currentLogonUser = _WebApiContext.CurrentLogonUserStub;
            if (currentLogonUser == null)
                throw new ArgumentNullException("currentLogonUser");

            IBusinessProcessRepository processRepo = _WebApiContext.BusinessProcessRepository;

            VariableXMLGenerator variableXMLGenerator = new VariableXMLGenerator(_WebApiContext.AppContext);
            variableXMLGenerator.ListingMode = (XMLListingMode)_DataQueryParameters.DataPopulationMode;

            // The resume record ties the task to its worker instance and form. Only the task
            // owner, matched by SID, may read it.
            cf_bp_worker_instnc_to_resume resumeInfo =
                _WebApiContext.WorkerInstanceToResumeRepository.Find(_DataQueryParameters.ResumeId);
            if (resumeInfo == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NoInfoOnResume,
                    _DataQueryParameters.ResumeId);
            }

            if (resumeInfo.task_owner_snapshot.cf_users.sid != _WebApiContext.CurrentLogonUserStub.SID)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessConnectorAuthenticationFailed);
            }

            List<cf_form_submissions> submissions;
            cf_form_submissions latestFormSubmission;
            // A missing form id becomes 0 and is rejected, because an empty form XML cannot be
            // built without one.
            int formId = resumeInfo.form_id ?? 0;
            if (formId == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.NoFormIdAssociated);
            }

            ICollection<cf_submissions> submissionsBase =
                resumeInfo.cf_bp_worker_instances.cf_bp_main_instances.cf_submissions;

            submissions = new List<cf_form_submissions>();
            // Keeps only the form submissions of the main instance; other cf_submissions subtypes
            // are skipped.
            foreach (var submission in submissionsBase)
            {
                if (submission is cf_form_submissions)
                {
                    submissions.Add((cf_form_submissions)submission);
                }
            }

            submissions = submissions.OrderBy(s => s.submission_id).ToList();
            // After sorting by submission id, the last submission for this task's form is the
            // newest one. For example, with submissions 5 (form 7), 9 (form 3) and 12 (form 7) and
            // formId 7, submission 12 is chosen.
            latestFormSubmission = submissions.LastOrDefault(fs => (fs.cf_bp_step_form_mapping.form_id == formId));

            // Starts from an empty document for the form, so a task with no earlier submission of
            // this form still returns the form's variable structure.
            XDocument doc = variableXMLGenerator.GenerateEmptyXml(formId);

            if (latestFormSubmission != null)
            {
                doc = variableXMLGenerator.GetLatestDataBySubmission(-1, null, latestFormSubmission.submission_id, null,
                    null);
            }

            return JsonConvert.SerializeXmlNode(doc.ToXmlDocument());
        }


        public bool UpdateVariableValues(cf_bp_main_instances instance, UpdateVariableValueDC updateData)
        {
            RoutingRequestParameters process = new RoutingRequestParameters();
            process.ProcessId = instance.process_id;
            process.MainProcessInstanceId = instance.bp_instance_id;
            // Uses the first worker instance's id, or 0 when the instance has none.
            process.ProcessWorkerInstanceId = instance.GetFirstWorkerInstance()?.instance_id ?? 0;
            process.LastSubmissionId = 0;
            process.CurrentStepId = -2;
            process.CurrentLogonUser = _WebApiContext.CurrentLogonUserStub.UserId;
            // The data set is built before the count check, so attachment lookups inside it can
            // throw FormAttachmentNotFound before NoVariableForUpdate is reached.
            process.ProcessDataSet = GenerateSubmissionDataSet(updateData, instance.bp_instance_id);
            process.ActionType = ActionType.Stats; // We don't want to trigger or cancel the process, we only update variable values

            // The count includes collection row-count entries and null-row entries. It is zero
            // only when every posted variable was missing or deleted, or no values were posted.
            if (process.ProcessDataSet.AttributeDataSet.Count() == 0)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoVariableForUpdate);
            }

            RoutingResponseParameters result = proxy.TriggerRouting(process);

            // Returns false both when the proxy returns no response and when it reports that the
            // action failed.
            return result != null && result.ActionSuccess;
        }

        private SubmissionDataSet GenerateSubmissionDataSet(UpdateVariableValueDC updateData, int bpInstanceId)
        {
            // The attachment cache comes from the session keyed by updateData.UniqueId. It maps
            // temporary attachment ids to stored ids held as strings.
            var cache = SessionVariables.Get(updateData.UniqueId.ToString(), ObnevioIdentity.CreateCommonIdentity(HttpContext.Current.User)).Attachments.GetCache();

            var strAttToRemove = updateData.AttachmentToRemove;
            int[] attachmentToRemove = null;

            List<int> attachIndexesToRemove = new List<int>();

            // AttachmentToRemove is a comma-separated id list; empty entries are dropped and a
            // non-numeric entry makes int.Parse throw. For example, "3,,8" with cache {3:"41"}
            // gives [41], because 8 is not in the cache. With no list, attachmentToRemove stays
            // null.
            if (!String.IsNullOrEmpty(strAttToRemove))
            {
                var attachids = strAttToRemove.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < attachids.Length; i++)
                {
                    var intAttToRemove = int.Parse(attachids[i]);

                    // The missing-cache error is raised only when at least one id was listed.
                    if (cache == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormAttachmentNotFound);
                    }

                    if (intAttToRemove > 0 && cache.ContainsKey(intAttToRemove))
                    {
                        attachIndexesToRemove.Add(int.Parse(cache[intAttToRemove]));
                    }
                }
                attachmentToRemove = attachIndexesToRemove.ToArray();
            }

            SubmissionDataSet submissionDataSet = new SubmissionDataSet();
            submissionDataSet.HeaderData = new SubmissionHeaderData()
            {
                PrevSubmissionId = 0,
                UserId = _WebApiContext.CurrentLogonUserStub.UserId,
                Action = NoTranslate.STR_XPATH_ACTION_UPDATE_VARIABLE_VALUE,
                Comment = updateData.Comment,
                TypeofSubmission = TypeofSubmission.Stats,
                CreationDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified),
                AttachmentToRemove = attachmentToRemove
            };

            List<SubmissionAttributeData> submissionAttributeDataList = new List<SubmissionAttributeData>();

            // Captures the digits between <id> and </id> tags, without the tags themselves.
            Regex r = new Regex(@"(?<=<id>)\d+(?=</id>)");

            // These two maps are shared across all variables in the request. Each collection gets
            // its row-count entry and stored row count looked up only once, by the first of its
            // variables.
            var collectionsQuried = new Dictionary<string, cf_bp_dataset>();
            var previousRowNumQueired = new Dictionary<string, int>();

            foreach (VariableValueDC variableData in updateData.VariableList)
            {
                cf_bp_dataset attribute = cf_bp_dataset.GetDatasetById(_WebApiContext.AppContext, variableData.AttributeId);

                //Check if the variable is deleted
                //If so, skip this iteration
                if (attribute is null || attribute.is_deleted == 1)
                {
                    continue;
                }
                
                // Value index i becomes repeat row i + 1, so a single value gives row 1 and three
                // values give rows 1 to 3.
                for (int i = 0; i < variableData.Values.Count; i++)
                {
                    string val = variableData.Values[i];

                    // For "doc" variables, every tagged id found in the value is mapped through
                    // the cache to its stored id, and ids that are 0 or less or not cached are
                    // dropped. For example, "<id>4</id><id>9</id>" with cache {4:"17"} becomes
                    // "17".
                    if (attribute.attribute_type == "doc")
                    {
                        var listAttachId = r.Matches(variableData.Values[i]);
                        var listValueStr = new List<string>();

                        for (var j = 0; j < listAttachId.Count; j++)
                        {
                            var attachId = int.Parse(listAttachId[j].Value);
                            if (attachId > 0 && cache.ContainsKey(attachId))
                            {
                                listValueStr.Add(int.Parse(cache[attachId]).ToString());
                            }

                        }

                        val = string.Join(", ", listValueStr);
                    }

                    submissionAttributeDataList.Add(new SubmissionAttributeData()
                    {
                        AttributeId = variableData.AttributeId,
                        MemberId = attribute.member_id,
                        Type = attribute.attribute_type,
                        MemberPath = GetMemberPathByRepeat(attribute.member_path, (i + 1)),
                        RepeatId = (i + 1),
                        Value = val
                    });
                }

                // The number of posted values is treated as the new row count of the variable's
                // collection.
                var rowNum = variableData.Values.Count;

                UpdateSubmissionDataWithCollectionInfo(collectionsQuried, previousRowNumQueired, submissionAttributeDataList, attribute, rowNum, bpInstanceId);
            }

            submissionDataSet.AttributeDataSet = submissionAttributeDataList.ToArray();

            return submissionDataSet;
        }

        private string GetMemberPathByRepeat(string memberPath, int repeatId)
        {
            string result = memberPath;
            // Inserts the repeat number after the last underscore in the whole path, for example
            // "Items_.Name" with repeat 2 becomes "Items_2.Name". A path without an underscore, or
            // repeat 0, is returned unchanged.
            int index = memberPath.LastIndexOf("_");
            if (index != -1 && repeatId != 0)
            {
                result = memberPath.Insert(index + 1, repeatId.ToString());
            }

            return result;
        }

        private void UpdateSubmissionDataWithCollectionInfo(Dictionary<string, cf_bp_dataset> collectionsQuried, Dictionary<string, int> previousRowNumQueired, List<SubmissionAttributeData> submissionAttributeData, cf_bp_dataset attribute, int rowNum, int bpInstanceId)
        {
            IEntityContext db = _WebApiContext.AppContext;

            string[] memberNames = attribute.member_path.Split('.');
            // A first path segment ending in "_" marks the variable as a member of a collection;
            // other variables get no collection entries.
            if (memberNames.Length > 0 && memberNames[0].EndsWith("_"))       // if the attribute is part of a collection
            {
                string collectionNodePath = memberNames[0];                    // Take the collection path as the first member in collection

                cf_bp_dataset collection;
                int previousRowNum;
                if (collectionsQuried.ContainsKey(collectionNodePath) && previousRowNumQueired.ContainsKey(collectionNodePath))
                {
                    collection = collectionsQuried[collectionNodePath];
                    previousRowNum = previousRowNumQueired[collectionNodePath];
                }
                else
                {
                    // Cache miss: the collection's dataset is looked up by path and its last
                    // stored row count read. Then a RepeatId 0 entry for the collection itself is
                    // added, holding the new row count and the smaller of the new and previous
                    // counts.
                    collection = cf_bp_dataset.GetDatasetByPath(db, collectionNodePath);

                    cf_bp_data lastSubmission = GetLastSubmissionData(collection, bpInstanceId);
                    previousRowNum = GetPreviousRowNumber(lastSubmission);
                    int propRowNum = GetPropRowNum(rowNum, previousRowNum);
                    // For example, a previous count of 5 and rowNum 3 give the value
                    // "3,PropRow=3"; rowNum 7 instead gives "7,PropRow=5".
                    submissionAttributeData.Add(new SubmissionAttributeData()
                    {
                        AttributeId = collection.attribute_id,
                        MemberId = collection.member_id,
                        Type = collection.attribute_type,
                        MemberPath = collection.member_path,
                        RepeatId = 0,
                        Value = rowNum + ",PropRow=" + propRowNum
                    });

                    collectionsQuried[collectionNodePath] = collection;
                    previousRowNumQueired[collectionNodePath] = previousRowNum;
                }

                // Runs for every collection member, including those found in the cache. Each
                // member uses its own rowNum against the collection's cached previous count.
                CheckRowDeletion(attribute, submissionAttributeData, rowNum, previousRowNum);
            }
        }

        private cf_bp_data GetLastSubmissionData(cf_bp_dataset collection, int bpInstanceId)
        {
            //Query the latest data only
            return collection.cf_bp_data.Where(c => c.cf_submissions.bp_instance_id == bpInstanceId)
                .OrderByDescending(c => c.submission_id).FirstOrDefault();
        }

        /// <summary>
        /// Returns the smaller of the two counts.
        /// </summary>
        private int GetPropRowNum(int curRowNum, int preRowNum)
        {
            if (curRowNum < preRowNum)
            {
                return curRowNum;
            }
            return preRowNum;
        }

        private int GetPreviousRowNumber(cf_bp_data lastSubmission)
        {
            if (lastSubmission == null)
            {
                return 0;
            }

            // The stored collection value keeps the row count before the first comma, as written
            // above. For example, "5,PropRow=5" gives 5, and text that does not parse gives 0.
            string val = lastSubmission.value;
            if (val.IndexOf(',') != -1)
            {
                val = val.Substring(0, val.IndexOf(','));
            }

            int previousRow;
            if (!int.TryParse(val, out previousRow))
            {
                //Value cannot be udpated
                return 0;
            }

            return previousRow;

        }

        private void CheckRowDeletion(cf_bp_dataset attribute, List<SubmissionAttributeData> submissionAttributeData, int currentRowNum, int previousRowNum)
        {
            // Null entries are added only when the collection shrank. Growing or equal row counts
            // add nothing.
            if (currentRowNum < previousRowNum)
            {
                NullOutDeletedRows(attribute, submissionAttributeData, currentRowNum, previousRowNum);
            }
        }

        private void NullOutDeletedRows(cf_bp_dataset attribute, List<SubmissionAttributeData> submissionAttributeData, int currentRowNum, int previousRowNum)
        {
            // Covers rows currentRowNum + 1 through previousRowNum inclusive. For example, going
            // from 5 rows to 3 nulls rows 4 and 5 at their repeat-specific member paths.
            for (int i = currentRowNum + 1; i < previousRowNum + 1; i++)
            {
                submissionAttributeData.Add(new SubmissionAttributeData()
                {
                    AttributeId = attribute.attribute_id,
                    MemberId = attribute.member_id,
                    Type = attribute.attribute_type,
                    MemberPath = GetMemberPathByRepeat(attribute.member_path, i),
                    RepeatId = i,
                    Value = null
                });
            }
        }
    }
}
