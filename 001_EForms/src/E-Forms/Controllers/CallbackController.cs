/*
 * Starts workflow instances on a registered workflow server and handles that server's callbacks
 * for routed form processes. StartWorkflow posts an XML InstanceCreationData document that names
 * the workflow and carries sync parameters pointing back at NotifyWorkflowCompleted on this host,
 * together with a secret key. NotifyWorkflowCompleted reads the instance outcome from LFWF-*
 * request headers. It checks that the main and worker instances are still waiting at the given
 * step, and turns the XML body's parameters into a workflow submission data set. That notification
 * is handed to the instance processing proxy, and it is stored in the wfcallback_recovery table
 * when processing is throttled. The private helpers parse the body, clean rich text and numbers,
 * and fill in blanked repeated rows.
 */
using FormsModel.SharedContracts;
using FormsResource.Properties;
using Ganss.Xss;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using WebCommonCtrls;

namespace E_Forms.Controllers
{
    public class CallbackController : _MasterController
    {
        #region PUBLIC METHODS
        [HttpPost]
        public string StartWorkflow(string workflowServer, string workflowName, string secretKey)
        {
            if (null == workflowServer) {
                // With no server given, the local machine's "workflow" path over http is used; the
                // host check below only applies to a caller-supplied server.
                workflowServer = new UriBuilder("http", Environment.MachineName, 80, "workflow").ToString();

            }
            else if (!FormsAppContext.Current.GetPersistenceContext().workflow_server.Where(wf => !wf.is_deleted).ToList()
                .Any(wf => string.Equals(wf.workflow_host, new Uri(workflowServer).Authority, StringComparison.OrdinalIgnoreCase)))
            {
                // only a registered workflow server is sent the request, with the service's own credentials
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            if (!workflowServer.EndsWith("/"))
            {
                workflowServer += "/";
            }

            workflowServer += "api/instances";
            //bind headerData xml
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("InstanceCreationData");
            doc.AppendChild(root);
            root.SetAttribute("xmlns", "http://schemas.datacontract.org/2004/07/Obnevio.Workflow.ComponentModel.DataContracts.Creation");
            root.SetAttribute("xmlns:i", "http://www.w3.org/2001/XMLSchema-instance");
            // The sync parameters go into ParameterCollection before WorkflowName is appended, so
            // they come first in the posted document.
            XmlElement parameters = root.AppendElement("ParameterCollection");
            SetSyncParameters(parameters, secretKey);
            root.AppendElement("WorkflowName", workflowName);
            HttpWebRequest req = WebRequest.Create(new Uri(workflowServer)) as HttpWebRequest;
            req.UseDefaultCredentials = true;
            req.Method = "POST";
            req.ContentType = "text/xml";
            // The request body must be fully written and the stream closed before GetResponse
            // sends the request.
            using (var stream = req.GetRequestStream())
            {
                doc.Save(stream);
            }            
            // GetResponse throws a WebException for error status codes, so only a successful
            // response body is returned to the caller as raw text.
            using (WebResponse response = req.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader r = new StreamReader(stream))
                    {
                        return r.ReadToEnd();
                    }
                }
            }           
        }
        public enum WorkflowStatus
        {
            Running,
            Completed,
            Suspended,
            Terminated,
            Created
        }
        [HttpPost]
        public ActionResult NotifyWorkflowCompleted(int workerId, int mainId, string secretKey, int lastSubmission, int lastLogonUser, int stepId = 0)
        {
            // The counter is incremented for every callback, including those rejected or deferred
            // below.
            PerformanceCounterService.Current.Increment(FormsPerformanceCounterType.FormsRoutingRequestProcessed);

            // Missing ids or an empty secret key are answered with 404 before any header or
            // database work.
            if (workerId <= 0 || mainId <= 0 || string.IsNullOrEmpty(secretKey))
            {
                return new HttpNotFoundResult();
            }

            //get api call result
            NameValueCollection header = Request.Headers;
            string status = header["LFWF-Instance-Status"];
            string errorReason = header["LFWF-Instance-Status-Reason"];
            string operationId = header["LFWF-Instance-ID"];
            string workflow = header["LFWF-Workflow-Name"];
            string host = header["LFWF-Workflow-Host"];
            FormsLoggingService.Current.LogInfo(string.Format("Receieved workflow callback(instance: {0}, workerIntanceId: {1}, stepId: {2}, workflowHost: {3})", mainId, workerId, stepId, host), nameof(NotifyWorkflowCompleted));

            var processMainInstance = cf_bp_main_instances.GetMainProcessInstanceByProcessMainInstanceId(FormsAppContext.Current, mainId);
            var processWorkerInstance = cf_bp_worker_instances.GetProcessWorkerInstanceById(FormsAppContext.Current, workerId);
            //compare current main instance id with worker instance id
            if (processMainInstance == null || processMainInstance.status != (int)MainInstanceStatus.Active)
            {
                // A main instance that is gone or no longer Active is answered with 202, and
                // nothing is processed or stored.
                return new HttpStatusCodeResult(HttpStatusCode.Accepted);
            }

            // A worker instance that is not Suspended at the reported step also gets 202 with no
            // further processing, so a late or repeated callback for an earlier step is ignored.
            if (processWorkerInstance == null || processWorkerInstance.status != RoutingInstanceStatus.Suspended || processWorkerInstance.current_step_id != stepId)
            {
                // id doesn't match, wait in our recovery table.
                return new HttpStatusCodeResult(HttpStatusCode.Accepted);
            }

            WorkflowStatus workflowStatus = WorkflowStatus.Terminated;
            // Status must spell an enum name exactly; anything other than "Completed" (including
            // an absent header) leaves HasErrors true.
            Enum.TryParse(status, out workflowStatus);
            RoutingContinuationEvent routingContinuationEvent = new RoutingContinuationEvent
            {
                ErrorMessage = errorReason,
                HasErrors = workflowStatus != WorkflowStatus.Completed,
                OperationId = operationId,
                SecretKey = secretKey
            };

            RoutingCallbackNotification routingCallbackNotification = new RoutingCallbackNotification
            {
                ProcessWorkerInstanceId = workerId,
                Event = routingContinuationEvent,
                MainProcessInstanceId = mainId,
                LastSubmissionId = lastSubmission,
                CurrentLogonUser = lastLogonUser,
                ProcessDataSet = SubmissionData(Request, mainId, workerId, host, workflow, lastSubmission),
                StepId = stepId
            };

            try
            {
                // see if it has to wait in the throttled queue
                bool waitForLater = ((IInstanceProcessingProxy)new InstanceProcessingProxy()).ProcessNotification(routingCallbackNotification).WaitForLater;
                // When the proxy defers the notification, the same record shape is saved as in the
                // throttled-exception path below, so both end up in wfcallback_recovery.
                if (waitForLater)
                {
                    wfcallback_recovery wfRecoveryRecord = new wfcallback_recovery(routingCallbackNotification);
                    using (var repository = new WorkflowRecoveryRepository(FormsAppContext.Current))
                    {
                        repository.InsertOrUpdate(wfRecoveryRecord);
                    }

                    FormsLoggingService.Current.LogInfo("Workflow callback processing is throttled, save to database.", nameof(NotifyWorkflowCompleted));
                }
            }
            catch (LFFormsException ex)
            {
                // Only the ProcessingThrottled error code is turned into a stored recovery record;
                // any other forms exception is rethrown to the caller.
                if ((FormsErrorCode)ex.Data[LogKey.ErrorCode] == FormsErrorCode.ProcessingThrottled)
                {
                    //if WF callback task fail to save into the queue due to throttle, insert into wfcallback_recovery
                    FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, ex);

                    wfcallback_recovery wfRecoveryRecord = new wfcallback_recovery(routingCallbackNotification);
                    using (var repository = new WorkflowRecoveryRepository(FormsAppContext.Current))
                    {
                        repository.InsertOrUpdate(wfRecoveryRecord);
                    }
                    FormsLoggingService.Current.LogInfo("Cannot connect to routing engine service, save workflow callback to database.", nameof(NotifyWorkflowCompleted));
                }
                else
                {
                    throw;
                }
            }
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        private string GetRequestContents(HttpRequestBase Request)
        {
            string xml = string.Empty;
            // The request body is read once as UTF-8 and the input stream is disposed afterwards,
            // so it cannot be read again in this request.
            using (var inputStream = Request.InputStream) // Flawfinder: ignore
            using (System.IO.StreamReader reader = new System.IO.StreamReader(inputStream, Encoding.UTF8))
            {
                xml = reader.ReadToEnd();
            }

            return xml;
        }

        private Dictionary<string, List<string>> GetChangeDataFromWorkflowRequest(HttpRequestBase Request)
        {
            // Null, not an empty dictionary, is returned for an empty body; SubmissionData relies
            // on this to return no data set.
            Dictionary<string, List<string>> result = null;
            string xml = GetRequestContents(Request);

            if (!string.IsNullOrEmpty(xml))
            {
                result = new Dictionary<string, List<string>>();

                XElement parent = XElement.Parse(xml);

                foreach (XElement parameter in parent.Descendants("Parameter"))
                {
                    // Keys are lowercased parameter names, and a repeated name overwrites the
                    // earlier entry; each value list holds the text of every Value descendant,
                    // e.g. one JSON string per "$deltavars" value.
                    result[parameter.Attribute("Name").Value.ToLower()] = parameter.Descendants("Value").Select(v => v.Value).ToList();
                }
            }

            return result;
        }

        public static string WFRTFFormatter(HtmlSanitizer sanitizer, string textToSanitize)
        {
            //remove all trailing boilerplate text from html editors
            if (string.IsNullOrEmpty(textToSanitize))
            {
                return textToSanitize;
            }

            string strippedString = textToSanitize;
            // Order matters: the first fragment in this list found at the very end (trailing
            // whitespace allowed) is cut and the loop stops, so at most one fragment is removed;
            // "a<br><br>" becomes "a<br>".
            var HTMLStrip = new List<string> { "<p><br></p>", "<br><p></p>", "<p></p><br>", "<p></p>", "<br>" };

            foreach (var trimmingString in HTMLStrip) {
                int index = strippedString.LastIndexOf(trimmingString);
                if (index != -1 && strippedString.Substring(index).Trim().Equals(trimmingString))
                {
                    strippedString = strippedString.Substring(0, index);
                    break;
                }
            }

            // Sanitizing happens after trimming, so the stripped text is what the sanitizer sees.
            return sanitizer.Sanitize(strippedString);
        }

        private void FormatReturnData(SubmissionAttributeData[] maps, string WFDecimalSeparator)
        {
            var sanitizer = FormDataProcessor.GetHtmlSanitizer();
            foreach (SubmissionAttributeData attributeData in maps)
            {
                // Entries without a MemberPath are left untouched: no sanitizing, number
                // conversion or RepeatId.
                if (!string.IsNullOrEmpty(attributeData.MemberPath))
                {
                    if (attributeData.Type == "RichText")
                    {
                        attributeData.Value = WFRTFFormatter(sanitizer, attributeData.Value);
                    }
                    LocalizeNumberFormat(attributeData, WFDecimalSeparator);

                    //get repeat id by parsing memberpath, WebControlName_<repeat_pos>.Value
                    int firstUnderscorePos = attributeData.MemberPath.IndexOf("_");
                    if (firstUnderscorePos != -1)
                    {
                        int firstPeriodPos = attributeData.MemberPath.IndexOf(".", firstUnderscorePos);
                        if (firstPeriodPos != -1)
                        {
                            int repeatPos;
                            if (Int32.TryParse(attributeData.MemberPath.Substring(firstUnderscorePos + 1, (firstPeriodPos - firstUnderscorePos) - 1), out repeatPos))
                            {
                                attributeData.RepeatId = repeatPos;
                            }
                        }
                    }
                }
            }
        }

        private void LocalizeNumberFormat(SubmissionAttributeData data, string WFDecimalSeparator)
        {
            string type = data.Type.ToLower();
            if (data.Value != null)
            {
                if (type == "number" || type == "currency")
                {
                    // Everything except digits, "-" and the configured separator is dropped, then
                    // the separator becomes ".": with ",", "$1.234,50" gives "1234,50", then
                    // "1234.50", parsed as 1234.5.
                    string number = Regex.Replace(data.Value, @"[^\-0-9" + Regex.Escape(WFDecimalSeparator) + "]", "");
                    if (WFDecimalSeparator != ".")
                    {
                        number = number.Replace(WFDecimalSeparator, ".");
                    }

                    double outNumber;
                    // Parsing uses the invariant culture, so only "." is accepted as the decimal
                    // point; when parsing fails the original text is kept.
                    if (Double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out outNumber))
                    {
                        // The parsed value is written back with double.ToString(), which uses the
                        // current culture.
                        data.Value = outNumber.ToString();
                    }
                }
            }
        }

        private void ReplaceRepeatPosWithRepeatId(ref string memberPath, int i)
        {
            int firstUnderscorePos = memberPath.IndexOf("_");
            if (firstUnderscorePos != -1)
            {
                int firstPeriodPos = memberPath.IndexOf(".", firstUnderscorePos);
                if (firstPeriodPos != -1)
                {
                    // The text between the first "_" and the next "." is replaced: "Field_1.Value"
                    // with i = 4 becomes "Field_4.Value"; paths without both markers are left
                    // unchanged.
                    memberPath = memberPath.Substring(0, firstUnderscorePos + 1) + i.ToString() + memberPath.Substring(firstPeriodPos);
                }
            }
        }

        private SubmissionDataSet SubmissionData(HttpRequestBase Request, int mainInstance, int workerInstanceId, string host, string workflowName, int lastSubmission)
        {
            Dictionary<string, List<string>> changeData = GetChangeDataFromWorkflowRequest(Request);

            if (changeData == null)
            {
                return null;
            }

            // The separator comes from the forms options and falls back to "." when the option is
            // not set.
            string WFDecimalSeparator = FormsAppContext.Current.OptionRepository.GetFormsOptionsMemoize(OptionKeys.Workflow_Decimal, true, ".");

            List<SubmissionAttributeData> missingRepeatedAttributeDatas = new List<SubmissionAttributeData>();
            //get all repeated headers
            XmlDocument instanceVarsXml = WebCommonCtrls.XML_Extensions.DocumentExtensions.ToXmlDocument(new RoutingXMLGenerator(FormsAppContext.Current).PrepareRoutingXMLString(mainInstance, XMLListingMode.Attributes));
            if (changeData.ContainsKey("$deltavars"))
            {
                foreach (var pair in changeData["$deltavars"])
                {
                    // Each "$deltavars" value is a JSON array of attribute entries; if any one
                    // deserializes to null, the whole data set is dropped and null is returned.
                    SubmissionAttributeData[] attributeDatas = JsonConvert.DeserializeObject<SubmissionAttributeData[]>(pair);
                    if (attributeDatas == null)
                    {
                        return null;
                    }

                    FormatReturnData(attributeDatas, WFDecimalSeparator);

                    // Find rows with no value and repeatId != 0, blank the values of all following rows found, and add the missing repeated attributes
                    var groupByAttributeId = attributeDatas.Where(w => w.AttributeId != 0).GroupBy(t => t.AttributeId);
                    foreach (var group in groupByAttributeId)
                    {
                        // The highest-numbered row with a null value is chosen as the point after
                        // which every stored row of that attribute is cleared.
                        var blankRepeatedAttribute = group
                            .Where(p => p.Value == null && p.RepeatId > 0)
                            .OrderByDescending(r => r.RepeatId).FirstOrDefault();

                        if (blankRepeatedAttribute != null)
                        {
                            // Example: attribute 7 has rows 1 and 2 in the delta, row 2 null, and
                            // four nodes with a_id='7' in the dataset, so rows 3 and 4 get blank
                            // entries.
                            int maxRepeat = instanceVarsXml.SelectNodes(@"dataset//*[@a_id='" + blankRepeatedAttribute.AttributeId + @"']").Count;
                            for (int i = blankRepeatedAttribute.RepeatId + 1; i <= maxRepeat; i++)
                            {
                                var followingRepeatedAttribute = group.FirstOrDefault(p => p.RepeatId == i);
                                if (followingRepeatedAttribute != null)
                                {
                                    // Delta rows above the chosen blank row cannot be null
                                    // themselves, so they are nulled here to keep the cleared
                                    // range contiguous.
                                    followingRepeatedAttribute.Value = null;
                                }
                                else
                                {
                                    string memberPath = blankRepeatedAttribute.MemberPath;
                                    // The new entry copies the blank row's member path with its
                                    // repeat position replaced by i, so it addresses the matching
                                    // row.
                                    ReplaceRepeatPosWithRepeatId(ref memberPath, i);

                                    missingRepeatedAttributeDatas.Add(new SubmissionAttributeData
                                    {
                                        AttributeId = blankRepeatedAttribute.AttributeId,
                                        MemberId = blankRepeatedAttribute.MemberId,
                                        Type = blankRepeatedAttribute.Type,
                                        MemberPath = memberPath,
                                        RepeatId = i,
                                        Value = null
                                    });
                                }
                            }
                        }
                    }
                    // The batch's own entries are appended after the generated blank rows, and the
                    // list keeps growing across all "$deltavars" values.
                    missingRepeatedAttributeDatas.AddRange(attributeDatas);
                }
            }

            // The header records the submission as a read-only workflow action by the built-in
            // workflow user, chained to the previous submission id, with the callback host in
            // IpAddress.
            SubmissionDataSet returnData = new SubmissionDataSet
            {
                AttributeDataSet = missingRepeatedAttributeDatas.ToArray(),
                HeaderData = new SubmissionHeaderData
                {
                    PrevSubmissionId = lastSubmission,
                    UserId = BuiltInUsers.WORKFLOW,
                    Action = NoTranslate.STR_XPATH_ACTION_WORKFLOW,
                    Comment = null,
                    AttachmentToRemove = null,
                    IpAddress = host,
                    SubmissionUniqueId = null,
                    TypeofSubmission = TypeofSubmission.FormReadOnly,
                    CreationDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified),
                }
            };
            return returnData;
        }

        private void SetSyncParameters(XmlElement parameters, string secretKey)
        {
            // The callback address keeps the scheme, host and port of the incoming StartWorkflow
            // request, with its path replaced by this controller's NotifyWorkflowCompleted action.
            var syncURL = new UriBuilder(Request.Url);
            syncURL.Path = Url.Action("NotifyWorkflowCompleted");

            AddParameter(parameters, "$SyncMethod", "WebService");
            AddParameter(parameters, "$SyncWebAddress", syncURL.Uri.ToString());
            // The secret key travels in $SyncData alongside the sync address.
            AddParameter(parameters, "$SyncData", secretKey);
        }

        private void AddParameter(XmlElement parametersElement, string name, string value)
        {
            // Each parameter becomes an InstanceParameterData element with IsDebug false, its
            // Name, and a Value typed as an XML Schema string.
            XmlElement param = parametersElement.AppendElement("InstanceParameterData");
            param.AppendElement("IsDebug", "false");
            param.AppendElement("Name", name);
            XmlElement paramValue = param.AppendElement("Value");
            // The "a:string" type value uses the "a" prefix declared on the next line for the XML
            // Schema namespace.
            paramValue.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "a:string");
            paramValue.SetAttribute("xmlns:a", "http://www.w3.org/2001/XMLSchema");
            paramValue.InnerText = value;
        }
        #endregion
    }
}
