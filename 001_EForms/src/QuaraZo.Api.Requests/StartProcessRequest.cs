/*
 * Starts every root process of one business process for an external caller and writes the routing
 * results as JSON text inside the StartProcess XML element. The constructor copies the
 * submission's attribute data and submitter and parses the process id. WriteResponseXml then picks
 * the acting user, sanitizes rich-text values, builds routing parameters for each root process and
 * triggers routing through the instance processing proxy. Throttled results are saved as workflow
 * recovery records, and every result is added to the response list.
 */
namespace QuaraZo.Api.Requests
{
    using Forms.Persistence.EntityFramework;
    using Forms.Persistence.EntityFramework.Repositories;
    using Ganss.Xss;
    using QuaraZo.DataObjects;
    using QuaraZo.EntityModels;
    using QuaraZo.Routing;
    using E_Forms.Classes;
    using E_Forms.Controllers;
    using E_Forms.Infrastructure;
    using adms = global::FormsModel.SharedContracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Script.Serialization;
    using System.Xml;

    /// <summary>
    /// Starts a business process.
    /// </summary>
    internal sealed class StartProcessRequest : XmlApiRequest
    {
        /// <summary>
        /// The setters are private and are only assigned in the constructor.
        /// </summary>
        public SubmissionAttributeData[] SubmissionAttributeData
        {
            get; private set;
        }
        public int BusinessProcessId
        {
            get; private set;
        }
        public ExternalSubmitter Submitter
        {
            get; private set;
        }

        /// <summary>
        /// int.Parse throws for a non-numeric or out-of-range id. The workflow request counter is
        /// incremented once per constructed request, before any routing happens.
        /// </summary>
        public StartProcessRequest(string BusinessProcessId, ProcessSubmission processSubmission)
        {
            SubmissionAttributeData = processSubmission.SubmissionAttributeData;
            Submitter = processSubmission.Submitter;
            this.BusinessProcessId = int.Parse(BusinessProcessId);
            CommonUtils.PerformanceCounterService.Current.Increment(CommonUtils.FormsPerformanceCounterType.NumWorkflowRequest, 1);
        }

        /// <summary>
        /// XmlApiRequest uses this value both as the Type attribute and as the name of the element
        /// that wraps the JSON output.
        /// </summary>
        protected override string ResponseType
        {
            get { return "StartProcess"; }
        }

        protected override void WriteResponseXml(XmlWriter writer)
        {
            var userRepository = new UserRepository(FormsAppContext.Current);
            var bpRepository = new BusinessProcessRepository(FormsAppContext.Current);
            cf_users user = null;

            // With a SID the user is looked up by SID; otherwise the built-in WORKFLOW user acts.
            // If the lookup yields null, the user ids below fall back to 0.
            if (!string.IsNullOrEmpty(Submitter.SID))
            {
                user = userRepository.GetUserBySID(Submitter.SID);
            }
            else
            {
                user = userRepository.GetSingleUserById(BuiltInUsers.WORKFLOW);
            }

            List<RoutingResponseParameters> response = new List<RoutingResponseParameters>();

            // Each root process produces one routing call and one response entry; with no root
            // processes the output is "[]".
            var rootProcesses = bpRepository.GetRootProcessesByBusinessProcessId(BusinessProcessId);

            foreach (var rootProcess in rootProcesses)
            {
                // A process without any step cannot be started
                var startStep = cf_bp_steps.GetFirstStep(rootProcess);
                // Throwing here ends the whole request. Root processes handled earlier in the loop
                // have already been triggered.
                if (startStep == null)
                {
                    throw CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(rootProcess.bp_id.GetValueOrDefault(), CommonUtils.Exceptions.FormsErrorCode.ERR_WORKFLOW_ZERO_PROCESS);
                }

                // HTML Sanitize the submission Attribute Data first
                if (SubmissionAttributeData != null)
                {
                    // This runs inside the loop and changes the shared array in place. With two
                    // root processes, each RichText value passes through the formatter twice.
                    HtmlSanitizer sanitizer = FormDataProcessor.GetHtmlSanitizer();
                    for (int i = 0; i < SubmissionAttributeData.Count(); i++)
                    {
                        if (SubmissionAttributeData[i].Type == "RichText")
                        {
                            SubmissionAttributeData[i].Value = CallbackController.WFRTFFormatter(sanitizer, SubmissionAttributeData[i].Value);
                        }
                    }
                }

                // Zero worker instance and submission ids make this a new start. ProcessDataSet
                // stays null when no attribute data was sent. CreationDate is the UTC time with
                // its kind set to Unspecified.
                RoutingRequestParameters routingRequestParameters = new RoutingRequestParameters
                {
                    ProcessWorkerInstanceId = 0,
                    ProcessId = rootProcess.process_id,
                    ProcessDataSet = SubmissionAttributeData == null ? null : new SubmissionDataSet
                    {
                        AttributeDataSet = SubmissionAttributeData,
                        HeaderData = new QuaraZo.DataObjects.SubmissionHeaderData
                        {
                            SubmissionId = 0,
                            Action = FormsResource.Properties.NoTranslate.STR_XPATH_ACTION_WORKFLOW,
                            UserId = user?.user_id ?? 0,
                            IpAddress = this.GetCallingHostComputer(),
                            TypeofSubmission = TypeofSubmission.SERVER_WORKFLOW,
                            ExternalSubmitter = this.Submitter,
                            CreationDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified)
                        }
                    },
                    FormsHost = null,
                    CurrentLogonUser = user?.user_id ?? 0,
                    LastSubmissionId = 0,
                    ExternalSubmitter = Submitter
                };

                var proxy = new adms.InstanceProcessingProxy();

                var rpd = proxy.TriggerRouting(routingRequestParameters, false, RoutingMode.FROM_CALLBACK);

                // Throttling
                if (rpd.WaitForLater)
                {
                    // The recovery record is built from the same parameters that were just routed,
                    // then inserted or updated.
                    var record = new wfcallback_recovery(routingRequestParameters);
                    using (var repository = new WorkflowRecoveryRepository(FormsAppContext.Current))
                    {
                        repository.InsertOrUpdate(record);
                        CommonUtils.FormsLoggingService.Current.LogInfo("Workflow start process request is throttled, save to database.", nameof(StartProcessRequest) + "." + nameof(this.WriteResponseXml));
                    }
                }

                // Throttled results are added too, so the caller sees WaitForLater in the
                // response.
                response.Add(rpd);
            }

            var json = new JavaScriptSerializer();
            // WriteString escapes characters such as < and & in the JSON text, so the XML stays
            // well formed.
            writer.WriteString(json.Serialize(response));
        }
    }
}
