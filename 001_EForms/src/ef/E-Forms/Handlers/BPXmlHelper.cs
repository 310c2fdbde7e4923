/*
 * Imports a business process from an uploaded XML file. TransformCurrentUpgradeStep loads the raw
 * XML and applies every migration whose threshold lies above the file's upgradestep attribute. It
 * returns a fresh reader plus that step, which match the inputs of ExtractBPFromReader and of
 * RunAction. RunAction calls PersistBPFromXmlReader to write the process, its forms, reports,
 * security and audit events, then cancels running work on deleted steps and writes the JSON or
 * message reply. Shared state is FormsAppContext.Current and HttpContext.Current, plus a Warnings
 * dictionary and a warning-exception list that each stage fills in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.Api.DataContract;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using Obnevio.AuditTrail.Models.V1.Forms;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.Routing;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    /// <summary>
    /// Holds no fields. All state passes through parameters, the ambient FormsAppContext.Current
    /// and HttpContext.Current, so one instance can serve one import call after another.
    /// </summary>
    public class BPXmlHelper
    {
        /// <summary>
        /// Persists the process, then trims license-dependent warnings. It stops early with a
        /// confirmation payload when steps with running instances would be deleted and the request
        /// did not confirm this. Otherwise it cancels instances, timers and reminders tied to
        /// deleted steps and writes the reply. Returns false with bpId 0 only on the confirmation
        /// path; every other completed path returns true with the saved process id.
        /// </summary>
        public bool RunAction(HttpContext context, bool OverrideBP, BusinessProcess businessProcess, int upgradeStep, Dictionary<String, String> Warnings, out int bpId, List<ReportUpdateConfig> updateReports = null, Guid? actionId = null)
        {
            bool DeleteStepsWithInstances = false;
            // A missing or unparsable request value leaves the flag false, so deletion of steps
            // that still have running instances must be confirmed explicitly.
            bool.TryParse(context.Request["DeleteStepsWithInstances"], out DeleteStepsWithInstances);

            var serializer = new JavaScriptSerializer();
            // The "as" cast yields null when the request identity is of another type; the user is
            // passed on unchecked to PersistBPFromXmlReader.
            ObnevioIdentity currentUser = HttpContext.Current.User.Identity as ObnevioIdentity;
            
            var warningExceptions = new List<LFFormsException>();
            // Warnings and warningExceptions are filled in place by the persist call and its
            // helpers; everything below reads what they left there.
            var dbNewBP = PersistBPFromXmlReader(businessProcess, currentUser, Warnings, warningExceptions, upgradeStep, overwrite: OverrideBP, DeleteStepsWithInstances: DeleteStepsWithInstances, reportUpdateConfigs: updateReports, actionId: actionId);
            
            // Remove lookup rule copied warning
            if (Warnings.ContainsKey("WRN_SOMELOOKUPRULESNOTCOPIED")
                && !StaticLicenseFeatures.GetLicenseFeatures().HasFeature(QuaraZo.CommonUtils.LicenseFeatures.FeatureList.LookupRule)
            )
            {
                // With no lookup-rule license feature, warnings about copying lookup rules are
                // taken out of the reply before it is built.
                Warnings.Remove("WRN_SOMELOOKUPRULESNOTCOPIED");
            }

            // Same license check for the copied-but-disabled variant; each key is removed only
            // when present.
            if (Warnings.ContainsKey("ERR_LOOKUP_RULES_COPIED_BUT_DISABLED")
                && !StaticLicenseFeatures.GetLicenseFeatures().HasFeature(QuaraZo.CommonUtils.LicenseFeatures.FeatureList.LookupRule)
            )
            {
                Warnings.Remove("ERR_LOOKUP_RULES_COPIED_BUT_DISABLED");
            }

            // PersistBPFromXmlReader queues DELETE_STEP_WITH_INSTANCES only when overwriting,
            // steps with running instances were dropped and deletion was not confirmed; it then
            // returns before saving the rest of the process.
            if (warningExceptions
                .Where(i => i.GetErrorCode() == FormsErrorCode.DELETE_STEP_WITH_INSTANCES).FirstOrDefault() != null) // has instances
            {
                // Prepare the warning message after override complete
                var instanceWarnings = Warnings.Where(i =>
                    i.Key.Length >= "WRN_DELETE_STEP_WITH_INSTANCES".Length
                    && i.Key.Substring(0, "WRN_DELETE_STEP_WITH_INSTANCES".Length)
                    == "WRN_DELETE_STEP_WITH_INSTANCES"
                ).ToList();

                // Without confirmation nothing more is done: no instances are cancelled and no
                // success reply is written here.
                if (!DeleteStepsWithInstances)
                {
                    // The reply carries the request's "id" parameter, the process name, the error
                    // code text and the numbered per-step warnings, serialized as JSON.
                    context.Response.Write(serializer.Serialize(new dr<string, string, string, List<KeyValuePair<string, string>>>(context.Request["id"],
                        dbNewBP.name, FormsErrorCode.DELETE_STEP_WITH_INSTANCES.ToString(), instanceWarnings)));
                    bpId = 0;
                    return false;
                }
                else
                {
                    // Once deletion is confirmed, the per-step warnings are dropped so they do not
                    // reach the final warning message.
                    foreach (var w in instanceWarnings)
                    {
                        Warnings.Remove(w.Key);
                    }
                }
            }

            // Deferred LINQ over the saved entity graph; it is enumerated again by Count and again
            // inside the instance query below.
            IEnumerable<int> deletedSteps = from process in dbNewBP.cf_bp_processes
                                            from step in process.cf_bp_steps
                                            where step.is_deleted == 1
                                            select step.step_id;

            // Instance cancellation and timer cleanup apply only when at least one step is flagged
            // deleted.
            if (deletedSteps.Count() > 0)
            {
                // Running instances of this process whose current step is one of the deleted step
                // ids.
                IQueryable<cf_bp_worker_instances> query = from wi in cf_bp_worker_instances.GetRunningInstancesInBP(FormsAppContext.Current, dbNewBP.bp_id)
                                                           where deletedSteps.Contains(wi.cf_bp_steps.step_id)
                                                           select wi;

                // Delete instances
                foreach (cf_bp_worker_instances workerInstance in query)
                {
                    // Each instance is cancelled in its own new entity context. A failure is
                    // logged as a warning and the loop moves on to the next instance.
                    using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
                    {
                        using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                        {
                            try
                            {
                                RoutingMainProcessInstance instance = new RoutingMainProcessInstance();
                                instance._AppContext = _AppContext;
                                instance.MainProcessInstanceId = workerInstance.bp_instance_id;
                                // Cancellation runs as the built-in SYSTEM user in DELETEINSTANCE
                                // mode.
                                instance.CancelProcessInstance(cf_users.GetSingleUserById(_AppContext, BuiltInUsers.SYSTEM),
                                                               BPInstanceCancelMode.DELETEINSTANCE);
                            }
                            catch (Exception ex)
                            {
                                FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, ex);
                            }
                        }
                    }
                }

                // Deleted boundary events of sub type "timer"; their pending timers must be
                // unregistered separately from the instance cancellation above.
                var BoundaryTimerEvents = (from process in dbNewBP.cf_bp_processes
                                           from step in process.cf_bp_steps
                                           where step.is_deleted == 1
                                           && step.step_type == "boundaryEvent"
                                           && step.step_sub_type == "timer"
                                           select step).ToList();
                if (BoundaryTimerEvents.Count() > 0)
                {
                    //then proceed
                    foreach (var boundaryEvent in BoundaryTimerEvents)
                    {
                        // A null result means nothing is pending on this timer, and the event is
                        // skipped.
                        var instances = boundaryEvent.GetWorkerInsPendingOnBoundaryTimer(FormsAppContext.Current);
                        if (instances != null)
                        {
                            //Then delete all instances
                            using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
                            {
                                using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                                {
                                    try
                                    {
                                        var serializer1 = new DataContractJsonSerialization();
                                        // The step's stored JSON definition is turned back into a
                                        // BoundaryEvent so UnregisterTimer can run against each
                                        // pending instance. Because the try wraps the whole loop,
                                        // the first failure skips the remaining instances of this
                                        // event only.
                                        var boundaryEventObj = (BoundaryEvent)serializer1.DeserializeObject(typeof(BoundaryEvent), boundaryEvent.definition_json);
                                        foreach (var instance in instances)
                                        {
                                            boundaryEventObj._AppContext = _AppContext;
                                            boundaryEventObj.UnregisterTimer(instance);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        //best effort, Enterprise API has same implementation.
                                        FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, ex);
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // Reminders flagged deleted in any process of the saved graph.
            var DeletedTaskReminders = from process in dbNewBP.cf_bp_processes
                                       from taskReminder in process.cf_bp_task_reminders
                                       where taskReminder.is_deleted == true
                                       select taskReminder;

            if (DeletedTaskReminders.Count() > 0)
            {
                try
                {
                    // All reminders share one context. A failure stops the remaining ones and is
                    // logged without failing the import.
                    using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
                    {
                        using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                        {
                            foreach (var taskReminder in DeletedTaskReminders)
                            {
                                TaskReminder.UnregisterTaskReminderInBulk(_AppContext, taskReminder.process_id, taskReminder.reminder_id);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    //best effort, don't break other stuff for this error, Enterprise has same implementation.
                    FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, ex);
                }

            }

            // Any warning or queued warning exception switches the reply to the message form
            // instead of the plain id/name JSON.
            if (Warnings.Count > 0 || warningExceptions.Count > 0)
            {
                foreach (var warningException in warningExceptions)
                {
                    // Each queued exception is tagged with the saved process id before logging.
                    warningException.SetBpId(dbNewBP.bp_id);
                    FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, warningException);
                }
                // The user-facing message is the warning texts joined by newlines; keys are not
                // shown.
                string message = String.Join("\n", Warnings.Select(x => x.Value));

                // Sent as a non-error message, with bp_id and name attached so the client still
                // learns which process was saved.
                FormsLoggingService.Current.SetAjaxMessageAndEndResponse(FormsAppContext.Current, message, isError: false,
                    extraInfoToSet: new Dictionary<object, object>()
                {
                    {"bp_id", dbNewBP.bp_id},
                    {"name", dbNewBP.name}
                }
                    );
            }
            else
            {
                // Clean import: only the new process id and name are serialized into the response.
                context.Response.Write(serializer.Serialize(new dt<int, string>(dbNewBP.bp_id, dbNewBP.name)));
            }

            // Reached after either reply form; bpId is the id of the saved entity.
            bpId = dbNewBP.bp_id;
            return true;
        }

        /// <summary>
        /// Transform the stream based on the upgrade step
        ///
        /// It is here because certain upgrades of any data transmutate the data in the xml in a way that simple migration of an
        /// upgradeStep in DataContract would not be able to affect.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="upgradeStep"></param>
        /// <returns></returns>
        public XmlDictionaryReader TransformCurrentUpgradeStep(Stream stream, out int upgradeStep, ref bool forceOverrideBp)
        {
            // Suffixes for reports split in the step-578 migration: the original aggregate report
            // keeps its name plus "-p1", and the copy that keeps the chart gets "-p2". For
            // example, "Sales" becomes "Sales-p1" and "Sales-p2". The migrations below run in
            // source order, each gated by "step below N", so a file with no step attribute passes
            // through all of them and a file at 400 only through those with thresholds above 400.
            var targetSuffix = "-p1";
            var targetExistingSuffix = "-p2";
            // Every reader limit is raised to int.MaxValue so large process files are not cut off.
            // The same quotas are reused for every nested reader built in this class.
            var import = new XmlDictionaryReaderQuotas();
            import.MaxDepth = int.MaxValue;
            import.MaxStringContentLength = int.MaxValue;
            import.MaxArrayLength = int.MaxValue;
            import.MaxBytesPerRead = int.MaxValue;
            import.MaxNameTableCharCount = int.MaxValue;

            // The input reader is disposed at the end, but the returned reader is built over a new
            // byte array and does not depend on it.
            using (var reader = XmlDictionaryReader.CreateTextReader(stream, import))
            {
                XElement doc = null;
                try
                {
                    // The whole document is loaded into memory. Any parse error is rethrown as
                    // FORM_FILE_UPLOAD_FAIL carrying the parser message.
                    doc = XElement.Load(reader);
                }
                catch (Exception ex)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_FILE_UPLOAD_FAIL, ex.Message);
                }

                //Check $upgradeStep the xml is upgraded to.
                var doesDataHaveUpgradeStepProp = doc.DescendantsAndSelf("businessprocess").Count() != 0;
                XAttribute upgradeStepXAttr = null;
                // Only the first businessprocess element, self or descendant, supplies the
                // upgradestep and override attributes.
                if (doesDataHaveUpgradeStepProp)
                {
                    var processElement = doc.DescendantsAndSelf("businessprocess").First();
                    upgradeStepXAttr = processElement.Attribute("upgradestep");

                    var overrideAttribute = processElement.Attribute("override");
                    if (overrideAttribute != null)
                    {
                        // forceOverrideBp is passed by ref. It keeps the caller's value when the
                        // attribute is absent, but an attribute that does not parse as a boolean
                        // resets it to false.
                        bool.TryParse(overrideAttribute.Value, out forceOverrideBp);
                    }
                }
                //Older xml file doesn't have upgrade step property, so 0(not upgraded) is default result.
                int upgradeStepFromXml = upgradeStepXAttr == null ? 0 : int.Parse(upgradeStepXAttr.Value);
                // A file without the attribute is treated as step 0. Every threshold below
                // compares against this single value, and the caller receives it through the out
                // parameter.
                upgradeStep = upgradeStepFromXml;

                // Step below 14: "Yes" in isRepeatable becomes "true", and every other value
                // becomes "false".
                if (upgradeStepFromXml < 14)
                {
                    foreach (var element in doc.Descendants("isRepeatable"))
                    {
                        element.Value = element.Value == "Yes" ? "true" : "false";
                    }

                    // Each rule with both a targetFieldId and an action has its single target
                    // rewritten into a one-item OldTarget list serialized as JSON, which replaces
                    // the text of targetFieldId.
                    foreach (var element in doc.Descendants("rule"))
                    {
                        var desc = element.Descendants();
                        List<OldTarget> targets = new List<OldTarget>();
                        OldTarget target = new OldTarget();
                        var targetElement = desc.FirstOrDefault(i => i.Name == "targetFieldId");
                        if (targetElement != null)
                        {
                            var targetActionElement = desc.FirstOrDefault(i => i.Name == "action");
                            if (targetActionElement != null)
                            {
                                // The target field id must be an integer; the action text is
                                // copied as is.
                                target.T = int.Parse(targetElement.Value);
                                target.A = targetActionElement.Value;
                                targets.Add(target);
                                var jsonSerializer = new DataContractJsonSerialization();
                                targetElement.Value = jsonSerializer.SerializeObject(targets.GetType(), targets);
                            }
                        }
                    }
                }

                //Transform definitionJson
                if (upgradeStepFromXml < 99)
                {
                    // Step below 99: each step's definitionJson is parsed, a stepSubtype is
                    // derived from __type or eventSubType, and e-mail or message bodies have their
                    // newlines turned into <br/>. Later checks overwrite earlier ones. A
                    // startEvent with eventSubType "message" first gets "none" and ends as
                    // "message"; eventSubType "timerEvent" gives "timer".
                    foreach (var element in doc.Descendants("step"))
                    {
                        var desc = element.Descendants();
                        var definitionElement = desc.FirstOrDefault(i => i.Name == "definitionJson");
                        // The cast requires the definition to be a JSON object; a JSON array or
                        // scalar would fail the cast.
                        JObject definitionObj = (JObject)JsonConvert.DeserializeObject(definitionElement.Value);
                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "startEvent" || definitionObj["__type"].ToString() == "endEvent")
                            {
                                definitionObj["stepSubtype"] = "none";
                            }
                        }

                        if (definitionObj["eventSubType"] != null)
                        {
                            if (definitionObj["eventSubType"].ToString() == "message" || definitionObj["eventSubType"].ToString() == "messageEvent")
                            {
                                definitionObj["stepSubtype"] = "message";
                                // The old message text is wrapped in the thank-you template with
                                // the localized thank-you and close-button strings. "\r\n" is
                                // replaced before "\n", so a CRLF pair yields one <br/> rather
                                // than two.
                                definitionObj["msgContent"] = string.Format(NoTranslate.TMP_THANKYOUTEMPLATE, Resources.STR_THANK_YOU, definitionObj["msgContent"], Resources.STR_BTN_CLOSE).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
                            }
                        }

                        if (definitionObj["eventSubType"] != null)
                        {
                            if (definitionObj["eventSubType"].ToString() == "timer" || definitionObj["eventSubType"].ToString() == "timerEvent")
                            {
                                definitionObj["stepSubtype"] = "timer";
                            }
                        }

                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "webhookService")
                            {
                                definitionObj["stepSubtype"] = "webhook";
                            }
                        }

                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "emailService")
                            {
                                definitionObj["stepSubtype"] = "email";
                            }
                        }

                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "serviceTask"
                                && definitionObj["service"]["__type"].ToString() == "emailService"
                                && definitionObj["service"] != null && definitionObj["service"]["body"] != null)
                            {
                                // Service-task e-mail bodies get the same CRLF-first newline to
                                // <br/> conversion.
                                definitionObj["service"]["body"] = definitionObj["service"]["body"].ToString().Replace("\r\n", "<br/>").Replace("\n", "<br/>");
                            }
                        }

                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "userTask"
                                && definitionObj["emailNotification"] != null && definitionObj["emailNotification"]["body"] != null)
                            {
                                // User-task notification bodies get the same conversion, only when
                                // a body exists.
                                definitionObj["emailNotification"]["body"] = definitionObj["emailNotification"]["body"].ToString().Replace("\r\n", "<br/>").Replace("\n", "<br/>");
                            }
                        }

                        if (definitionObj["__type"] != null)
                        {
                            if (definitionObj["__type"].ToString() == "saveToObnevio")
                            {
                                definitionObj["stepSubtype"] = "saveToLF";
                            }

                            if (definitionObj["__type"].ToString() == "wfService")
                            {
                                definitionObj["stepSubtype"] = "workflow";
                            }
                        }

                        if (definitionObj["stepSubtype"] != null)
                        {
                            // The derived subtype is also added as a sibling stepSubtype element
                            // of the step, only when one was set.
                            element.Add(new XElement("stepSubtype", definitionObj["stepSubtype"].ToString()));
                        }
                        // The definition is written back as compact JSON even when nothing in it
                        // changed.
                        definitionElement.Value = JsonConvert.SerializeObject(definitionObj);
                    }
                }

                // Step below 136 converts dataset attributes into variables. The else-branch (136
                // to 649) only normalizes isUserInSummary; files below 136 skip it here but still
                // reach the separate step-650 block further down.
                if (upgradeStepFromXml < 136)
                {
                    AttributeToVariableConversion(doc);
                }
                else if (upgradeStepFromXml < 650)
                {
                    foreach (var element in doc.Descendants("variable"))
                    {
                        var desc = element.Descendants();
                        var elem = desc.FirstOrDefault(i => i.Name == "isUserInSummary");
                        int elemValue;
                        // Values that already parse as integers are left alone. Others are read as
                        // a JSON boolean and written as 1 or 0, so "true" becomes "1".
                        if (elem != null && !int.TryParse(elem.Value, out elemValue))
                        {
                            bool value = (bool)JsonConvert.DeserializeObject(elem.Value);
                            elem.Value = JsonConvert.SerializeObject(value ? 1 : 0);
                        }
                    }
                }

                // Step below 150: a currencyFormat holding a numeric culture id is replaced by the
                // migrated format text. Empty or non-numeric values are kept.
                if (upgradeStepFromXml < 150)
                {
                    int culId;
                    var formatMigrator = new CurrencyFormat();
                    foreach (var element in doc.DescendantsAndSelf("currencyFormat"))
                    {
                        if (!string.IsNullOrEmpty(element.Value) && int.TryParse(element.Value, out culId))
                        {
                            element.Value = formatMigrator.MigrateCurrencyFormat(culId);
                        }
                    }
                }

                // Step below 300 covers three changes: the repeatable-rows flag of tables and
                // collections, two renamed currency codes, and a status filter value in reports.
                if (upgradeStepFromXml < 300)
                {
                    foreach (XElement element in doc.Descendants("field"))
                    {
                        var desc = element.Descendants();

                        var type = desc.FirstOrDefault(i => i.Name == "type");
                        if (type != null)
                        {
                            if (type.Value == "table" || type.Value == "collection")
                            {
                                var oldField = desc.FirstOrDefault(i => i.Name == "subLabel");
                                if (oldField != null)
                                {
                                    // The subLabel of a table or collection holds JSON. Its
                                    // boolean hasRepeatableRows is replaced by the integer
                                    // repeatableRowsType.
                                    var newField = (JObject)JsonConvert.DeserializeObject(oldField.Value);
                                    // JToken.ToString of a JSON boolean gives "True" or "False",
                                    // which bool.TryParse accepts. A missing or unparsable value
                                    // falls back to true.
                                    if (newField["hasRepeatableRows"] == null || !bool.TryParse(newField["hasRepeatableRows"].ToString(), out bool hasRepeatableRows))
                                    {
                                        // default to include 1 row in table/collection
                                        hasRepeatableRows = true;
                                    }
                                    // Worked case: {"hasRepeatableRows":false} becomes
                                    // {"repeatableRowsType":0}; a subLabel without the key becomes
                                    // {"repeatableRowsType":1}.
                                    newField["repeatableRowsType"] = hasRepeatableRows ? 1 : 0;
                                    newField.Remove("hasRepeatableRows");
                                    oldField.Value = JsonConvert.SerializeObject(newField);
                                }
                            }
                        }
                    }

                    // Only exact matches of the two old codes are replaced; every other currency
                    // code is left unchanged.
                    foreach (XElement element in doc.DescendantsAndSelf("currencyFormat"))
                    {
                        if (!string.IsNullOrEmpty(element.Value))
                        {
                            if (element.Value == "VEB")
                            {
                                element.Value = "VEF";
                            }

                            if (element.Value == "MXD")
                            {
                                element.Value = "MXN";
                            }
                        }
                    }

                    // In each report's filters, a filter on column "status" with value "5" has its
                    // value set to "6". Whitespace-only text nodes between filters are skipped.
                    foreach (var element in doc.Descendants("report"))
                    {
                        var desc = element.Descendants();
                        var filter = desc.FirstOrDefault(i => i.Name == "filters");
                        if (filter != null)
                        {
                            var nodes = filter.Nodes();
                            foreach (var node in nodes)
                            {
                                if (string.IsNullOrWhiteSpace(GetXNodeValue(node)))
                                    continue;
                                // Each remaining filter node is cast to XElement and read through
                                // its columnName and value children.
                                string columnName = ((XElement)node).Descendants().FirstOrDefault(i => i.Name == "columnName").Value;
                                string value = ((XElement)node).Descendants().FirstOrDefault(i => i.Name == "value").Value;
                                if (columnName == "status" && value == "5")
                                {
                                    ((XElement)node).Descendants().FirstOrDefault(i => i.Name == "value").Value = "6";
                                }
                            }
                        }
                    }
                }

                // XElement.Add appends, so a field that already carried maxDecimalPlaces would end
                // up with two such children.
                if (upgradeStepFromXml < 305)
                {
                    foreach (XElement element in doc.Descendants("field"))
                    {
                        var desc = element.Descendants();
                        var type = desc.FirstOrDefault(i => i.Name == "type");
                        if (type != null && type.Value == "number")
                        {
                            element.Add(new XElement("maxDecimalPlaces", "0"));    //Decimal number fields had fixed number of decimal places 10, therefore before upgrading they need to be converted to 0.
                        }
                    }
                }

                // Step below 400 covers hidden-field validation, isHidden moving to
                // hideSectionLabel, and report columns, filters and users moving to data-contract
                // shapes.
                if (upgradeStepFromXml < 400)
                {
                    foreach (var element in doc.Descendants("target"))
                    {
                        //Set all existing conditions to always validate target hidden fields.
                        element.Add(new XElement("hiddenBehavior", HiddenFieldValidationType.AlwaysValidate));
                    }

                    foreach (XElement element in doc.Descendants("field"))
                    {
                        var desc = element.Descendants();
                        var isHiddenElement = desc.FirstOrDefault(i => i.Name == "isHidden");
                        // isHidden moves to a new hideSectionLabel element, defaulting to "false"
                        // when absent, and the old element is removed.
                        element.Add(new XElement("hideSectionLabel", isHiddenElement != null ? isHiddenElement.Value : "false"));
                        if (isHiddenElement != null)
                        {
                            isHiddenElement.Remove();
                        }
                    }

                    {
                        // Step ids of end events are collected first so report filters that point
                        // at them can be dropped below.
                        List<string> oldEndEventStepIds = new List<string>();
                        foreach (var element in doc.Descendants("step"))
                        {
                            if (element.Element("stepType").Value == "endEvent")
                            {
                                oldEndEventStepIds.Add(element.Element("stepId").Value);
                            }
                        }

                        //change the old report
                        foreach (XElement report in doc.Descendants("report"))
                        {
                            var columns = report.Descendants("columns").FirstOrDefault();
                            if (columns != null)
                            {
                                // The child nodes are enumerated again on every pass. Replacing a
                                // node in place keeps the count, so j keeps pointing at the next
                                // unconverted node toward the front.
                                for (var j = columns.Nodes().Count() - 1; j >= 0; j--)
                                {
                                    var node = columns.Nodes().ElementAt(j);
                                       
                                        // The node text and its index j go to the converter, so
                                        // the index doubles as the column position. A null result
                                        // leaves the node unconverted.
                                        var columnParameter = DataFilterUtils.ConvertToColumnParameter(GetXNodeValue(node), j);
                                        if (columnParameter != null)
                                        {
                                            var columnParamterXml = ConvertToXElement(columnParameter);
                                            node.AddAfterSelf(columnParamterXml);
                                            node.Remove();
                                        }
                                    
                                }
                            }

                            var filters = report.Descendants("filters").FirstOrDefault();
                            if (filters != null)
                            {
                                // Old filters become ViewFilter entries that all use the "is"
                                // comparison. The whole filters element is then replaced by one
                                // serialized DataFilter.
                                var filterList = new List<ViewFilter>();
                                var nodes = filters.Nodes();
                                foreach (var node in nodes)
                                {
                                    if (string.IsNullOrWhiteSpace(GetXNodeValue(node)))
                                        continue;
                                    string columnName = ((XElement)node).Descendants().FirstOrDefault(i => i.Name == "columnName").Value;
                                    string comparison = "is";
                                    string value = ((XElement)node).Descendants().FirstOrDefault(i => i.Name == "value").Value;
                                    //end event may names change to it's own name when create new version. use key, which is id, to filter. 
                                    if(columnName == "step" && oldEndEventStepIds.Any(ee=>ee == value))
                                    {
                                        // A "step" filter whose value is an old end-event step id
                                        // is dropped rather than converted.
                                        continue;
                                    }
                                    
                                    ViewFilter filter = new ViewFilter(columnName, comparison, value);
                                    filterList.Add(filter);
                                }
                                
                                // Even when every filter was skipped, an empty list is converted
                                // and still replaces the old element.
                                var dataFilter = DataFilterUtils.ConvertToDataFilter(filterList);
                                
                                {
                                    var filterXml = ConvertToXElement(dataFilter);
                                    filters.AddAfterSelf(filterXml);
                                    filters.Remove();
                                }
                            }
                            
                            var userList = report.Descendants("users").FirstOrDefault();
                            if (userList != null)
                            {
                                // Each user node's text goes into vl, with dn and tp left empty.
                                // The whole users element is then replaced by the serialized
                                // ViewUserList.
                                var viewUserList = new ViewUserList();
                                foreach (var node in userList.Nodes())
                                {
                                    viewUserList.Add(new ViewUser
                                    {
                                        dn = "",
                                        tp = "",
                                        vl = GetXNodeValue(node)
                                    });
                                }
                                
                                {
                                    var viewUserListXml = ConvertToXElement(viewUserList);
                                    userList.AddAfterSelf(viewUserListXml);
                                    userList.Remove();
                                }
                            }
                        }
                    }
                }
                               
                // Step below 578 moves each report's old flat settings into one SubViewProfile. It
                // also splits aggregate reports that show a chart into two reports.
                if(upgradeStepFromXml < 578)
                {
                    List<XElement> aggregationAddedReports = new List<XElement>();
                    foreach (XElement report in doc.Descendants("reports").Descendants("report"))
                    {
                        bool chartIsNotNone = false;

                        //remove bpId
                        report.Element("bpid").Remove();

                        //change bpList member
                        var bpListXml = report.Element("bpList");
                        // The single old bpList entry becomes a one-item list; its id must be an
                        // integer.
                        ViewBusinessProcess bp = new ViewBusinessProcess()
                        {
                            Id = int.Parse(bpListXml.Element("id").Value),
                            Name = bpListXml.Element("name").Value
                        };

                        var bpListObjectXml = ConvertToXElement(new List<ViewBusinessProcess>() { bp });
                        // The serializer names the root after the list type, so it is renamed back
                        // to bpList before it replaces the old element.
                        bpListObjectXml.Name = "bpList";

                        bpListXml.AddAfterSelf(bpListObjectXml);

                        bpListXml.Remove();


                        SubViewProfile subViewProfile = new SubViewProfile();
                        // Each variable is a sequence of all matching descendants. Only the first
                        // match is read, but the Remove calls below delete every match.
                        var columns = report.Descendants("columns");
                        var sorts = report.Descendants("sorts");
                        var aggregations = report.Descendants("aggregations");
                        var groupBy = report.Descendants("groupBy");
                        var charts = report.Descendants("charts");
                        var reportType = report.Element("reportType"); //for all first level, inner level will recognize by property name.
                        var filter = report.Descendants("filter");


                        #region get profile from xml
                        // The filter element is written out, re-read and deserialized as a
                        // DataFilter with the shared quotas. Bad content raises
                        // FORM_FILE_UPLOAD_FAIL.
                        if (filter != null && filter.Any())
                        {
                            using (var stringWriter = new StringWriter())
                            using (var writer = new XmlTextWriter(stringWriter))
                            {
                                filter.FirstOrDefault().WriteTo(writer);

                                var itm = (DataFilter)ExtractReportDataFromXMLDicReader(XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(stringWriter.ToString()), import), typeof(DataFilter));
                                
                                subViewProfile.Filter = itm;

                                //remove 
                                filter.Remove();
                            }
                        }

                        if (reportType != null)
                        {
                            // A report type that does not parse leaves the enum at 0.
                            ReportType parsedReportType = 0;
                            Enum.TryParse(report.Element("reportType").Value, out parsedReportType);
                            subViewProfile.ReportType = parsedReportType;

                            //remove
                            reportType.Remove();
                        }

                        if (columns != null)
                        {
                            // Each child of the first columns element becomes one ColumnParameter
                            // in SubViewProfile.Columns; sorts and aggregations below follow the
                            // same pattern.
                            SetSubViewProp<ColumnParameter>(columns.FirstOrDefault(), subViewProfile, "Columns", import);

                            //remove 
                            columns.Remove();
                        }

                        if (sorts != null)
                        {
                            SetSubViewProp<SortParameter>(sorts.FirstOrDefault(), subViewProfile, "Sorts", import);

                            //remove 
                            sorts.Remove();
                        }

                        if (aggregations != null)
                        {
                            SetSubViewProp<DataAggregationParameter>(aggregations.FirstOrDefault(), subViewProfile, "Aggregations", import);

                            //remove 
                            aggregations.Remove();
                        }

                        // Charts are copied only when showChartOrReport is present and not "0".
                        // The charts elements are removed in either case.
                        if (charts != null && charts.Count() > 0)
                        {
                            var showChart = charts.Descendants("chartConfig").Descendants("chartDisplayInfo").Descendants("showChartOrReport").FirstOrDefault();
                            if (showChart != null)
                            {
                                chartIsNotNone = showChart.Value != "0";

                                if (chartIsNotNone)
                                {
                                    SetSubViewProp<ChartConfig>(charts.FirstOrDefault(), subViewProfile, "Charts", import);
                                }
                            }

                            //remove 
                            charts.Remove();
                        }

                        if (groupBy != null)
                        {
                            // alsoByYear is read only when the grouping was actually filled. It is
                            // stored both on the first grouping entry and on the profile.
                            if (SetSubViewProp<DataGroupingParameter>(groupBy.FirstOrDefault(), subViewProfile, "GroupBy", import))
                            {
                                bool alsoByYear = false;
                                var alsoByYearEle = report.Element("alsoByYear");
                                if (alsoByYearEle != null)
                                {
                                    bool.TryParse(alsoByYearEle.Value, out alsoByYear);

                                    subViewProfile.GroupBy.FirstOrDefault().AlsoByYear = alsoByYear;

                                    subViewProfile.AlsoByYear = alsoByYear;

                                    //remove 
                                    report.Element("alsoByYear").Remove();
                                }
                            }

                            groupBy.Remove();
                        }

                        #endregion

                        #region set SubViewList to report
                        // The assembled profile is wrapped in a one-item SubViewList and appended
                        // to the report.
                        SubViewList subViewList = new SubViewList();
                        subViewList.Add(subViewProfile);

                        var subViewListXml = ConvertToXElement(subViewList);
                        report.Add(subViewListXml);
                        #endregion

                        #region if this report is aggregation & it's chart is not none, then add new report which copy same data but minus the aggregation of attribute data for show chart. since old system data will show chart for both attritbue and aggregation
                        // An AGGREGATE report with a visible chart is copied before it is renamed.
                        // The original gets "-p1" and loses its charts; the copy keeps them and
                        // gets "-p2" below.
                        if (subViewListXml.Element("subView").Element("reportType").Value == "AGGREGATE" && chartIsNotNone)
                        {
                            aggregationAddedReports.Add(new XElement(report));

                            //if report has charts objects remove, which is same as shows report only.
                            report.Element("name").Value += targetSuffix;
                            report.Descendants("subViews").Descendants("subView").Descendants("charts").Remove();
                        }
                        #endregion
                    }

                    #region add aggregation to chart
                    // Each copied report keeps only the aggregation that the first chart series
                    // plots, then is appended under the first reports element.
                    if (aggregationAddedReports.Count() > 0)
                    {
                        var reportsNode = doc.Descendants("reports").FirstOrDefault();

                        foreach (var reportA in aggregationAddedReports)
                        {
                            //set name to report and charts columns
                            reportA.Element("name").Value += targetExistingSuffix;

                            var aggregationsXml = reportA.Descendants("subViews").Descendants("subView").Descendants("aggregations").FirstOrDefault();
                            var chartsXml = reportA.Descendants("subViews").Descendants("subView").Descendants("charts").Descendants("chartConfig").FirstOrDefault();
                            
                            //only migrate items are in charts.
                            XElement aggregationAddedXml = null;
                            // Matching uses the first chartSeries only. Its id must equal
                            // attributeId together with the aggregation's operation text, or equal
                            // aggregationColumnID ignoring case. The displayName must be empty or
                            // equal the series title. The series operation is stored as a number,
                            // so "2" is cast to AggregationType and compared by enum name.
                            foreach (var itm in aggregationsXml.Descendants("aggregationParameter"))
                            {
                                if (chartsXml.Descendants("chartSeries").FirstOrDefault().Element("id") != null)
                                {
                                    var id = chartsXml.Descendants("chartSeries").FirstOrDefault().Element("id").Value;
                                    var displayTitle = chartsXml.Descendants("chartSeries").FirstOrDefault().Element("title").Value;
                                    int operationInt = 0;
                                    int.TryParse(chartsXml.Descendants("chartSeries").FirstOrDefault().Element("operation").Value, out operationInt);
                                    var operation = (AggregationType)operationInt;

                                    //display name & opration type must be same as aggregation entry, else it is not same one. new method opration = result.Element("operation").Value, xml would be '2' instead of aggregation name 'sum'. So it is skip it not equal
                                    //new aggregation method, no display name assigned.
                                    if ((itm.Element("attributeId") != null
                                        && id == itm.Element("attributeId").Value
                                        && itm.Element("displayName") != null
                                        && ((itm.Element("displayName").Value == "" || displayTitle == itm.Element("displayName").Value)
                                        && (itm.Element("operation") != null
                                        && operation.ToString() == itm.Element("operation").Value)
                                        ))
                                        || ((itm.Element("aggregationColumnID") != null
                                        && id.ToLower() == itm.Element("aggregationColumnID").Value.ToLower()
                                        && itm.Element("displayName") != null
                                        && (itm.Element("displayName").Value == "" || displayTitle == itm.Element("displayName").Value))))
                                    {
                                        // The first matching aggregation is copied and the search
                                        // stops.
                                        aggregationAddedXml = new XElement(itm);
                                        break;
                                    }
                                    
                                }
                            }

                            //remove aggregation from report
                            if (aggregationAddedXml != null)
                            {
                                // RemoveAll clears all children and attributes. When no
                                // aggregation matched, the copy keeps every aggregation.
                                aggregationsXml.RemoveAll();

                                aggregationsXml.Add(aggregationAddedXml);
                            }
                            
                            //Usage of add method is always add an object into parent object if it doesn't run into any error,
                            //even you place them at the end of parent element, it sets as child is because the parent element is self-closed.
                            reportsNode.Add(reportA);
                        }
                    }
                    #endregion
                }

                // Step below 628: integer attributesGroupId values are stripped from each report's
                // subview parameters.
                if (upgradeStepFromXml < 628)
                {
                    foreach (XElement report in doc.Descendants("reports").Descendants("report"))
                    {
                        RemoveIntGuidInXml(report);
                    }
                    
                }

                // Step below 650 covers the nonExecutables casing, isUserInSummary values, default
                // button flags on user tasks, and a default payment account.
                if (upgradeStepFromXml < 650)
                {
                    // nonExecutables
                    foreach (var element in doc.Descendants("nonexecutables"))
                    {
                        element.Name = "nonExecutables";
                    }

                    // variable
                    foreach (var element in doc.Descendants("variable"))
                    {
                        var desc = element.Descendants();
                        // The helper rewrites the last isUserInSummary found under the variable,
                        // turning true/false into 1/0.
                        _HelpConvertVariable(desc);
                        var members = desc.FirstOrDefault(i => i.Name == "members");
                        if (members != null)
                        {
                            foreach (var mem in members.Descendants("variable"))
                            {
                                var mDesc = element.Descendants();
                                _HelpConvertVariable(mDesc);
                            }
                        }
                    }

                    // steps
                    foreach (var element in doc.Descendants("steps").Descendants("step"))
                    {
                        var stepType = element.Element("stepType").Value;
                        if (stepType == "userTask")
                        {
                            var definitionEleValue = (element.Element("definitionJson"));
                            var definition = definitionEleValue.Value;
                            // The JSON is edited as text. When none of the three flags exist, each
                            // button key gets a true flag inserted before it: {"submitBtn":"Send"}
                            // becomes {"submitBool":true, "submitBtn":"Send"}.
                            if (!definition.Contains("submitBool") &&
                                !definition.Contains("approveBool") &&
                                !definition.Contains("rejectBool"))
                            {
                                definition = definition.Replace("\"submitBtn\"", "\"submitBool\":true, \"submitBtn\"")
                                    .Replace("\"approveBtn\"", "\"approveBool\":true, \"approveBtn\"")
                                    .Replace("\"rejectBtn\"", "\"rejectBool\":true, \"rejectBtn\"");
                                definitionEleValue.Value = definition;
                            }
                        }

                        if (stepType == "userTask" || stepType == "startEvent")
                        {
                            var definitionEleValue = (element.Element("definitionJson"));
                            var definition = definitionEleValue.Value;
                            // "paymentAccount":"0" is inserted only after an exact
                            // "isPaymentCollected":true with no spaces. Definitions without that
                            // literal text stay unchanged.
                            if (!definition.Contains("paymentAccount"))
                            {
                                definition = definition.Replace("\"isPaymentCollected\":true",
                                    "\"isPaymentCollected\":true, " +
                                    "\"paymentAccount\":\"0\"");
                                definitionEleValue.Value = definition;
                            }
                        }
                    }
                }

                // Runs at every step. It must stay after AttributeToVariableConversion, which
                // looks for field children still named attributeID.
                foreach (var elt in doc.DescendantsAndSelf("attributeID"))
                {
                    elt.Name = "attributeId";
                }


                // The migrated tree is serialized to a string and handed back as a new UTF-8
                // reader with the same quotas.
                using (var stringWriter = new StringWriter())
                using (var writer = new XmlTextWriter(stringWriter))
                {
                    doc.WriteTo(writer);
                    return XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(stringWriter.ToString()), import);
                }
            }
        }

        /// <summary>
        /// In every subview's columns, sorts, aggregations and groupBy, a parameter whose
        /// attributesGroupId parses as an integer loses that child. SetElementValue with null
        /// removes the element. For example, "12" is removed, while a GUID value is kept.
        /// </summary>
        private void RemoveIntGuidInXml(XElement report)
        {
            IEnumerable<XElement> columns = report.Descendants("subViews").Descendants("subView").Descendants("columns");
            IEnumerable<XElement> sorts = report.Descendants("subViews").Descendants("subView").Descendants("sorts");
            IEnumerable<XElement> aggregations = report.Descendants("subViews").Descendants("subView").Descendants("aggregations");
            IEnumerable<XElement> groupBy = report.Descendants("subViews").Descendants("subView").Descendants("groupBy");


            #region remove attributeId, that attribute is usesless now. becaues id has been mapped

            foreach (XElement column in columns)
            {
                foreach (XElement node in column.Descendants("columnParameter"))
                {
                    int parsedInt;
                    if (node.Element("attributesGroupId") != null && int.TryParse(node.Element("attributesGroupId").Value, out parsedInt))
                    {
                        node.SetElementValue("attributesGroupId", null);
                    }
                }
            }

            foreach (XElement sort in sorts)
            {
                foreach (XElement node in sort.Descendants("sortParameter"))
                {
                    int parsedInt;
                    if (node.Element("attributesGroupId") != null && int.TryParse(node.Element("attributesGroupId").Value, out parsedInt))
                    {
                        node.SetElementValue("attributesGroupId", null);
                    }
                }
            }

            foreach (XElement aggregation in aggregations)
            {
                foreach (XElement node in aggregation.Descendants("aggregationParameter"))
                {
                    int parsedInt;
                    if (node.Element("attributesGroupId") != null && int.TryParse(node.Element("attributesGroupId").Value, out parsedInt))
                    {
                        node.SetElementValue("attributesGroupId", null);
                    }
                }
            }

            foreach (XElement grouping in groupBy)
            {
                foreach (XElement node in grouping.Descendants("dataGroupingParameter"))
                {
                    int parsedInt;
                    if (node.Element("attributesGroupId") != null && int.TryParse(node.Element("attributesGroupId").Value, out parsedInt))
                    {
                        node.SetElementValue("attributesGroupId", null);
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// Takes the last isUserInSummary among the given descendants. "true" becomes "1" and
        /// "false" becomes "0"; values that are not booleans, such as an existing "1", are left as
        /// they are.
        /// </summary>
        private void _HelpConvertVariable(IEnumerable<XElement> desc)
        {
            var elem = desc.LastOrDefault(i => i.Name == "isUserInSummary");
            bool elemValue = false;
            if (elem != null &&
                bool.TryParse(elem.Value, out elemValue))
            {
                elem.Value = (JsonConvert.SerializeObject(elemValue ? 1 : 0));
            } 
        }

        /// <summary>
        /// Deserializes every child of the given element as T, skipping null results, and assigns
        /// the list to the named SubViewProfile property through a generated setter. Returns false
        /// and leaves the property untouched when the element is null or has no child elements.
        /// propertyName must name a List&lt;T&gt; property.
        /// </summary>
        private bool SetSubViewProp<T>(XElement elements, SubViewProfile subViewProfile, string propertyName, XmlDictionaryReaderQuotas import)
        {
            if (elements != null && elements.HasElements)
            {
                var sortList = new List<T>();

                foreach (var node in elements.Elements())
                {
                    using (var stringWriter = new StringWriter())
                    using (var writer = new XmlTextWriter(stringWriter))
                    {
                        node.WriteTo(writer);
                        var itm = (T)ExtractReportDataFromXMLDicReader(XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(stringWriter.ToString()), import), typeof(T));
                        if (itm != null)
                        {
                            sortList.Add(itm);
                        }
                    }
                }

                Utility.CreatePropertySetter<SubViewProfile, List<T>>(propertyName)(subViewProfile, sortList);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Text and element nodes yield their text. Any other node kind, such as a comment inside
        /// filters or users, raises WORKSPACE_OBJ_DATA_ERROR and stops the import.
        /// </summary>
        private string GetXNodeValue(XNode obj)
        {
            if (obj is XText)
                return (obj as XText).Value;
            if (obj is XElement)
                return (obj as XElement).Value;

            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.WORKSPACE_OBJ_DATA_ERROR);
        }

        /// <summary>
        /// Serializes with the object's runtime type, so the root element name comes from that
        /// type's data contract. The result is parsed back into a detached XElement.
        /// </summary>
        private XElement ConvertToXElement<T>(T obj)
        {
            DataContractSerializer ser = new DataContractSerializer(obj.GetType());

            using (var stringWriter = new StringWriter())
            using (var writer = new XmlTextWriter(stringWriter))
            {
                //Object is getting serialized
                ser.WriteStartObject(writer, obj);
                ser.WriteObjectContent(writer, obj);
                ser.WriteEndObject(writer);

                return XElement.Parse(stringWriter.ToString());
            }
        }

        private void AttributeToVariableConversion(XElement doc)
        {
            // For each Process element it builds a VariableList from the old datasets and appends
            // it as a child. A process without datasets gets an empty list.
            VariableHelper variableHelper = VariableHelper.Current;
            foreach (XElement node in doc.Descendants("Process"))
            {
                // Add tracking variable for bp in each process
                int processId = int.Parse(node.Descendants("processId").FirstOrDefault().Value);
                // Process id comes from the first processId descendant and is stamped on every
                // variable created for this process.
                VariableList collection = new VariableList();
                //If dataset not exist no need for changes.
                XElement datasets = node.Descendants("datasets").FirstOrDefault();

                if (datasets != null)
                {
                    //If collection exist
                    var dsc = node.Descendants("datasetcollection");

                    //fields
                    var fieldsNode = node.Descendants("field");

                    // Keyed by the parsed attributeId of each collection; each entry becomes a
                    // Lookup variable whose Members collect the attributes that belong to it.
                    Dictionary<int, Variable> processedCollectionDataset = new Dictionary<int, Variable>();
                    //Collections own are broken into two pieces in old format,one
                    var collectionsFirstHalf = dsc.Elements().Where(dscelements => dscelements.Name == "attributeId");
                    int attrId = 0;

                    DatasetAttribute tempDatasetAtt = null;

                    if (collectionsFirstHalf != null && collectionsFirstHalf.Count() > 0)
                    {
                        foreach (var eachFirstHalfAttr in collectionsFirstHalf.ToList())
                        {
                            tempDatasetAtt = GetDatasetAttribute(eachFirstHalfAttr.Parent.Descendants());

                            foreach (var fnode in fieldsNode.Elements().Where(i => i.Name == "attributeID" && i.Value == tempDatasetAtt.AttributeId.ToString()))
                            {
                                var pnode = fnode.Parent.Elements().FirstOrDefault(a => a.Name == "attributeID");
                                pnode.Value = tempDatasetAtt.AttributeId.ToString();
                            }

                            attrId = 0;
                            if (int.TryParse(eachFirstHalfAttr.Value, out attrId))
                            {
                                // Names swap hyphens for underscores while DisplayName keeps the
                                // original, so "Order-Items" gets Name "Order_Items".
                                string tempName = tempDatasetAtt.AttributeName.Replace("-", "_");
                                processedCollectionDataset[attrId] = new Variable()
                                {
                                    Name = tempName,
                                    DisplayName = tempDatasetAtt.AttributeName,
                                    Type = variableHelper.getPrimitiveDataType(tempDatasetAtt.AttributeType),
                                    ProcessId = processId,
                                    VariableId = tempDatasetAtt.AttributeId,
                                    EntityName = tempName,
                                    EntityNameSpace = "0",
                                    EntityId = tempDatasetAtt.AttributeId,
                                    EntityType = entity_type.Lookup,
                                    Multiplicity = 0,
                                    AttributeId = tempDatasetAtt.AttributeId,
                                    DefaultAttributeType = tempDatasetAtt.AttributeType,
                                    IsUserInSummary = (short)(tempDatasetAtt.InSummary ? 1 : 0),
                                };
                                // Members start empty and are filled in the datasetattribute pass
                                // below.
                                processedCollectionDataset[attrId].Members = new VariableList();
                            }
                        }
                    }

                    //Then process rest of all redundent attr
                    foreach (var e in datasets.Descendants("datasetattribute"))
                    {
                        // Every datasetattribute becomes a variable with its type mapped by
                        // VariableHelper and its flag converted to 1 or 0.
                        DatasetAttribute dsa = GetDatasetAttribute(e.Descendants());
                        Variable var = new Variable
                        {
                            Name = dsa.AttributeName.Replace("-", "_"),
                            DisplayName = dsa.AttributeName,
                            Type = variableHelper.getPrimitiveDataType(dsa.AttributeType),
                            ProcessId = processId,
                            VariableId = dsa.AttributeId,
                            AttributeId = dsa.AttributeId,
                            DefaultAttributeType = dsa.AttributeType,
                            IsUserInSummary = (short)(dsa.InSummary ? 1 : 0)
                        };

                        // An attribute with a positive collection id becomes a member of that
                        // collection. If the collection was not built above, the attribute is
                        // skipped entirely, including the field updates at the end of this loop.
                        if (dsa.CollectionId != null && dsa.CollectionId > 0)
                        {
                            if (!processedCollectionDataset.ContainsKey(dsa.CollectionId.Value))
                                continue;

                            var c = processedCollectionDataset[dsa.CollectionId.Value];
                            //Should we consider Collection of Addresses here?
                            //I think no, because the DM changes have been done so that the 
                            //Address field will have to be imported as one thing
                            var.EntityId = c.VariableId;
                            // Address members of a collection are typed as the special "Address"
                            // entity. Other members point at the collection's variable and name.
                            if (dsa.AttributeType == "address")
                            {
                                var.EntityName = "Address";
                                var.EntityType = entity_type.Special;
                                var.Multiplicity = null;
                            }
                            else
                            {
                                var.EntityName = c.Name;
                                var.EntityType = entity_type.Lookup;
                                var.Multiplicity = null;
                            }
                            var.EntityNameSpace = "0";
                            processedCollectionDataset[dsa.CollectionId.Value].Members.Add(var);

                        }
                        else if (dsa.AttributeType == "address")
                        {
                            //Address is treated not as redundant like all other primitive datatype, therefore it must be treated specifically.
                            var.EntityName = "Address";
                            // A standalone address is kept at top level as a special entity.
                            var.EntityType = entity_type.Special;
                            var.Multiplicity = null;
                            collection.Add(var);

                        }
                        else if (var.Type != primitive_type.List)
                        {
                            // Standalone attributes of List type are not added to the process
                            // variables.
                            collection.Add(var);
                        }

                        // Fields bound to this attribute get a memberId child holding the
                        // attribute id.
                        var attrs = fieldsNode.Elements().Where(i => i.Name == "attributeID" && i.Value == dsa.AttributeId.ToString());
                        foreach (var fnode in attrs)
                        {
                            var pnode = fnode.Parent.Elements().FirstOrDefault(a => a.Name == "attributeID");
                            pnode.Value = dsa.AttributeId.ToString();

                            fnode.Parent.Add(new XElement("memberId", dsa.AttributeId));
                        }

                    }

                    // Collection variables follow the standalone ones in the final list.
                    foreach (var v in processedCollectionDataset)
                    {
                        collection.Add(v.Value);
                    }

                }
                // Serialize the variable
                DataContractSerializer jsonXml = new DataContractSerializer(collection.GetType());

                // The list is written through DataContractSerializer and appended under the
                // Process element for the later deserialization to read.
                using (var stringWriter = new StringWriter())
                using (var writer = new XmlTextWriter(stringWriter))
                {
                    jsonXml.WriteStartObject(writer, collection);
                    jsonXml.WriteObjectContent(writer, collection);
                    jsonXml.WriteEndObject(writer);
                    node.Add(XElement.Parse(stringWriter.ToString()));
                }
            }
        }

        /// <summary>
        /// Static entry shared by the report migrations. Any deserialization failure is rethrown as
        /// FORM_FILE_UPLOAD_FAIL with the original message.
        /// </summary>
        public static object ExtractReportDataFromXMLDicReader(XmlDictionaryReader reader, Type objectType)
        {
            object Report = null;
            DataContractSerializer deserializer = new DataContractSerializer(objectType);

            try
            {
                Report = deserializer.ReadObject(reader);
            }
            catch (Exception ex)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_FILE_UPLOAD_FAIL, ex.Message);
            }
            return Report;
        }

        /// <summary>
        /// Reads one dataset attribute from loose child elements and returns null when id, name or
        /// type is missing. A collectionId that does not parse becomes null. A missing inSummary
        /// leaves false, and a present one must be exactly a boolean literal.
        /// </summary>
        private DatasetAttribute GetDatasetAttribute(IEnumerable<XElement> datasetAttr)
        {
            var attrIdValue = datasetAttr.FirstOrDefault(i => i.Name == "attributeId");
            var attrNameValue = datasetAttr.FirstOrDefault(i => i.Name == "attributeName");
            var attrTypeValue = datasetAttr.FirstOrDefault(i => i.Name == "attributeType");
            var collectionIdValue = datasetAttr.FirstOrDefault(i => i.Name == "collectionId");
            var inSummaryValue = datasetAttr.FirstOrDefault(i => i.Name == "inSummary");

            if (attrIdValue == null || attrNameValue == null || attrTypeValue == null)
            {
                return null;
            }

            var attr = new DatasetAttribute();

            attr.AttributeId = int.Parse(attrIdValue.Value);
            attr.AttributeName = attrNameValue.Value;
            attr.AttributeType = attrTypeValue.Value;
            int collectionId;
            if (collectionIdValue != null && int.TryParse(collectionIdValue.Value, out collectionId))
            {
                attr.CollectionId = collectionId;
            }
            else
            {
                attr.CollectionId = null;
            }
            if (inSummaryValue != null)
            {
                attr.InSummary = bool.Parse(inSummaryValue.Value);
            }

            return attr;
        }

        /// <summary>
        /// Deserializes the migrated XML into a BusinessProcess. A result without Processes is
        /// reported as a corrupted file, so callers can rely on Processes being non-null.
        /// </summary>
        public BusinessProcess ExtractBPFromReader(XmlDictionaryReader reader)
        {
            BusinessProcess businessProcess = new BusinessProcess();

            DataContractSerializer serializer = new DataContractSerializer(businessProcess.GetType());
            try
            {
                businessProcess = (BusinessProcess)serializer.ReadObject(reader);
            }
            catch (Exception ex)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_FILE_UPLOAD_FAIL, ex.Message);
            }
            if (businessProcess.Processes == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_FILE_UPLOAD_FAIL, FormsResource.Properties.Resources.STR_CORRUPTED_XML_FILE);
            }

            return businessProcess;
        }


        /// <summary>
        /// Writes the uploaded process to the database. An existing process with the same UniqueId
        /// is replaced only when overwrite is set; otherwise a new one is created. Order matters:
        /// old ids are captured before deletion, then the data is written and checked for deleted
        /// steps with running instances. After that come naming, upgrades, save, form audit, form
        /// id remapping, commit, reports, id remapping, report audit, security and late upgrades. A
        /// failure after the write marks a new process deleted and reports a corrupted file.
        /// </summary>
        public cf_business_processes PersistBPFromXmlReader(
            BusinessProcess bp,
            ObnevioIdentity currentUser,
            Dictionary<string, string> Warnings,
            List<LFFormsException> warningExceptions,
            int upgradeStep = -1,
            string name = null,
            bool overwrite = false,
            bool DeleteStepsWithInstances = false,
            List<ReportUpdateConfig> reportUpdateConfigs = null,
            Guid? actionId = null)
        {
            bool isNew = false;
            // Looked up by UniqueId, not by name or id, so renaming a process does not stop an
            // overwrite from finding it.
            cf_business_processes dbBP = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId); // db db BP

            // formMap is unique id to old form id. reportMap is unique id to (shared by more than
            // one process, old view id, old first subview id). auditDeleteFormMap is old form id
            // to name.
            var formMap = new Dictionary<Guid, int>();
            var reportMap = new Dictionary<Guid, Tuple<bool, int, int>>();
            var auditDeleteFormMap = new Dictionary<int, string>();

            // One action id groups every audit event recorded by this import.
            var auditWriteActionId = actionId ?? Guid.NewGuid();

            if (overwrite && dbBP != null) // upload bp is already in db, so this is an override process
            {

                // Old ids are read before DeleteBPForOverride runs, so later remapping can point
                // instances, submissions, schedules and favorites at the new rows.
                PrepareMaps(dbBP, formMap, reportMap, auditDeleteFormMap);
                DeleteBPForOverride(bp, dbBP, currentUser.UserId);

            }
            else
            {
                // Also taken when overwrite is requested but no process with that UniqueId exists.
                dbBP = CreateNewBP(bp, name, currentUser.TenantId);
                isNew = true;

            }
            // Every imported process starts deactivated; DeleteBPForOverride records status
            // details when the replaced one was active.
            bp.IsActivated = false;
            // bpNotInCurServer is evaluated after the override deletion step, so it reflects the
            // repository lookup at that moment.
            BusinessProcessContext context = new BusinessProcessContext
            {
                bpNotInCurServer = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId) == null,
                IsSystemAdmin = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.SystemAdministrator, TenantScope.NoTenant),
            };

            DataSourceSecurityService securityService = new DataSourceSecurityService(FormsAppContext.Current, LfFormsRoles.Current);
            // The returned data source ids are used only to record data source access events
            // further down.
            List<int> dataSourceAddedToBp = securityService.AddDataSourceToNewBusinessProcess(dbBP, bp.ExternalDatabaseList, isNew);

            #region Write and validate BP to db

            // Runs before WriteDataToDb so every form has its position -1 pagebreak and every step
            // its AttachedToRef when the entities are built.
            FixAttachedToRef(bp);
            bp._AppContext = FormsAppContext.Current;
            bp.TenantId = currentUser.TenantId;
            bp.WriteDataToDb(
                overwrite: overwrite,
                BpContext: dbBP, context: context,
                forceIgnoreLimits: true,
                Warnings: Warnings,
                warningExceptions: warningExceptions,
                credentialFormat: ProfileCredentialHandling.OnlyEncryptedCredentialsInJsonFormat);
            #endregion

            // HandleDeletedSteps always runs and adds numbered warnings. Only an unconfirmed
            // overwrite queues DELETE_STEP_WITH_INSTANCES and returns before the save below, which
            // RunAction turns into the confirmation reply.
            if (HandleDeletedSteps(dbBP, Warnings) && overwrite && !DeleteStepsWithInstances)
            {
                var wrn = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.DELETE_STEP_WITH_INSTANCES);
                warningExceptions.Add(wrn);
                return dbBP;
            }
            
            if (isNew)
            {
                // A new process gets the next free name in the tenant, based on the uploaded name.
                dbBP.name = FormsAppContext.Current.BusinessProcessRepository.GetNextValidName(bp.Name, currentUser.TenantId);
            }

            #region handle upgrade route before 1.0.9
            // adjust lookup settings
            if (upgradeStep < 109)
            {
                // Older files get a lookup warning when any field has a column mapping, and always
                // get a responsiveness warning.
                HandleUpgradeBefore109(dbBP, Warnings, warningExceptions);
            }
            #endregion

            #region check activation status
            // ensure bp is deactivated
            //preserve_on_upgrade, preserve_on_overwrite, preserve_on_restore fields require deactivated bp.

            if (!overwrite)
            {
                // A copied process is refreshed for the importing user, its FAQ settings are
                // cleared, and the uploaded friendly name is used.
                dbBP.UpdateAfterDuplicate(FormsAppContext.Current, cf_users.GetSingleUserById(FormsAppContext.Current, currentUser.UserId));
                dbBP.RemoveFaqSettings();
                dbBP.friendly_name = bp.FriendlyName;
            }
            else
            {
                // track MarkAsUpdated
                dbBP.date_updated = DateTime.UtcNow;
                // The reused entity is brought back to a live, not-deleted state with a fresh
                // update time.
                dbBP.IsDeleted = false;
            }


            #endregion
            #region map IDs and save
            // The id map is built from the first process's variables before anything is saved.
            var idMap = new IdMap(dbBP, upgradeStep, bp.Processes.FirstOrDefault().Variables, context);
         
            // CreateNewBP resets bp.Id to 0, so only new processes are added to the context here;
            // an overwrite keeps the tracked entity.
            var _DB = FormsAppContext.Current.GetPersistenceContext();
            //Save to new BP into db
            if (bp.Id == 0)
                _DB.cf_business_processes.Add(dbBP);
            _DB.SaveChanges();

            //Audit create forms
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                // Deferred query over the saved forms, enumerated once per audit check below.
                var uploadForms = from process in dbBP.cf_bp_processes
                             from form in process.cf_forms
                             select form;

                var auditDeleteFormIds = new List<int>();
                var auditDeleteFormNames = new List<string>();
                var auditCreateForms = new List<Tuple<int, string>>();

                //Delete forms
                foreach (var pair in auditDeleteFormMap)
                {
                    // Old forms whose id is gone after the save count as deleted, and new form ids
                    // not in the old map count as created. For example, old {5:"A", 6:"B"} with
                    // saved forms 6 and 9 records delete 5 "A" and create 9.
                    if (uploadForms.All(f => f.form_id != pair.Key))
                    {
                        auditDeleteFormIds.Add(pair.Key);
                        auditDeleteFormNames.Add(pair.Value);
                    }
                }
                // The bulk event is recorded even when both lists are empty.
                FormsAuditEventFactory.FormDeleteBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, dbBP.bp_id, dbBP.name, auditDeleteFormIds, auditDeleteFormNames, auditWriteActionId).Record();

                //Create forms
                foreach (var f in uploadForms)
                {
                    if (!auditDeleteFormMap.ContainsKey(f.form_id))
                    {
                        auditCreateForms.Add(new Tuple<int, string>(f.form_id, f.name));
                    }
                }
                FormsAuditEventFactory.FormCreateBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, dbBP.bp_id, dbBP.name, auditCreateForms, auditWriteActionId).Record();
            }
     
            if (overwrite)
            {
                // Only on overwrite, and after SaveChanges so the new form ids exist. Convergence
                // info is cleared and running instances and submissions are pointed at the new
                // forms.
                HandleConvergenceInfo(dbBP);
                HandleFormIdChanged(dbBP, formMap);
            }
            #endregion

            try
            {
                // Post-copy work runs inside the try, so its failures also mark a new process
                // deleted.
                dbBP.PostOperationsCopy(FormsAppContext.Current);

                FormsAppContext.Current.Commit(0);


                // Splits the caller's report choices: ids to delete and ids to create. No choices
                // gives an empty delete list and a null create list.
                DivideReports(reportUpdateConfigs, out List<Guid> deletingReportIds, out List<Guid> newReportIds);

                List<AuditReportModel> auditDeleteReportList = new List<AuditReportModel>();
                List<int> auditCreateReport = new List<int>();
                // A copy removes every report on the target process. An overwrite deletes only the
                // reports chosen for replacement.
                if (!overwrite)
                {
                    DeleteAllReports(dbBP);
                }
                else
                {
                    DeleteReports(dbBP, deletingReportIds, newReportIds, Warnings, warningExceptions, auditDeleteReportList);
                }

                // only create top-level reports. child reports will be created along with their root report
                var uploadReports = bp.Processes.Find(i => !i.RootProcessId.HasValue).Reports;
                // On overwrite, only reports whose every BpList entry carries the uploaded process
                // id are kept.
                if (bp.Id != 0)
                {
                    uploadReports = uploadReports.Where(x => x.BpList.All(bpl => bpl.Id == bp.Id)).ToList();
                }
                if (uploadReports != null)
                {
                    // Creates the chosen reports and fills auditCreateReport with the new view
                    // ids.
                    CreateReports(dbBP, uploadReports, currentUser, idMap, reportMap, overwrite, Warnings, warningExceptions, newReportIds, auditCreateReport);
                }

                // Map variables to forms, processes, data filters, aggregation filters, routing rules, and notifications.
                HandleBPIdChanged(idMap, dbBP, bp, context.StepCollection,context.StepUniqueIdMapping, overwrite, Warnings, warningExceptions);

                // Saves the remapped process data before reports are audited and security is
                // written.
                _DB.SaveChanges();
                #region Audit create/delete reports
                //get list of audit items after write to db:

                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    // A separate context reads the saved view profiles and their security for the
                    // audit records.
                    using (var _DB1 = new QuaraZo.EntityModels.LFFormsEntities())
                    {
                        using (var _AppContext1 = new E_Forms.Infrastructure.FormsAppContext(_DB1))
                        {
                            var viewList = cf_view_profile_by_bp.GetAllViewProfilesByBPId(_AppContext1, dbBP.bp_id).ToList();

                            if (overwrite)
                            {
                                FormsAuditEventFactory.CustomReportDeleteBulk(HttpContext.Current.Request.UserAgent, currentUser, auditDeleteReportList, auditWriteActionId).Record();

                                // On overwrite, only reports created in this run are audited, in
                                // creation order; ids that are not found are dropped.
                                viewList = auditCreateReport.Select(viewId => viewList.FirstOrDefault(v => v.view_id == viewId)).Where(v => v != null).ToList();
                            }

                            List<(AuditReportModel, List<AuditAccessRightModel>)> auditCreateReportItems = new List<(AuditReportModel, List<AuditAccessRightModel>)>();
                            foreach (var viewItem in viewList)
                            {
                                // Only processes not marked deleted are listed in the report's
                                // audit record.
                                var processList = viewItem.cf_business_processes.Where(ia => ia.IsDeleted == false);

                                List<int> processIds = processList.Select(id => id.bp_id).ToList();
                                List<string> processNames = processList.Select(nid => nid.name).ToList();

                                AuditReportModel tempAuditReportModel = new AuditReportModel(viewItem.view_id, viewItem.view_name, processIds, processNames);
                                List<AuditAccessRightModel> tempAccessRightList = viewItem.cf_view_security
                                                                                    .Select(v =>
                                                                                    {
                                                                                        // Security type 0 is audited as a user and any other
                                                                                        // value as a group, with name and SID looked up by
                                                                                        // id.
                                                                                        AuditAccessRightModel tempData = new AuditAccessRightModel()
                                                                                        {
                                                                                            AccountType = (v.type == 0) ? Forms.Auditing.Model.AuditAccountType.USER : Forms.Auditing.Model.AuditAccountType.GROUP,
                                                                                            ProcessIDs = processIds,
                                                                                            ProcessNames = processNames

                                                                                        };

                                                                                        if (v.type == 0)
                                                                                        {
                                                                                            var tempUsers = cf_users.GetSingleUserById(FormsAppContext.Current, v.user_group_id);

                                                                                            tempData.Name = tempUsers.username;
                                                                                            tempData.SID = tempUsers.sid;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            var tempGroups = cf_usergroups.GetGroupById(FormsAppContext.Current, v.user_group_id);

                                                                                            tempData.Name = tempGroups.full_group_name;
                                                                                            tempData.SID = tempGroups.sid;
                                                                                        }

                                                                                        return tempData;

                                                                                    }).ToList();

                                auditCreateReportItems.Add((tempAuditReportModel, tempAccessRightList));

                            }

                            List<CustomReportCreate> customReport = new List<CustomReportCreate>();
                            List<ReportAccessRightsAdd> reportAccessRight = new List<ReportAccessRightsAdd>();
                            List<DataSourceProcessesAddOrRemove> dataSourceAccessRight = new List<DataSourceProcessesAddOrRemove>();

                            foreach (var eachCreateItem in auditCreateReportItems)
                            {
                                var currentReport = eachCreateItem.Item1;
                                var currentUserSecurity = eachCreateItem.Item2;

                                customReport.Add(FormsAuditEventFactory.CustomReportCreate(HttpContext.Current.Request.UserAgent,
                                                                                            HttpContext.Current.User.Identity,
                                                                                            currentReport.ReportId,
                                                                                            currentReport.ReportName,
                                                                                            currentReport.ProcessIdList,
                                                                                            currentReport.ProcessNameList,
                                                                                            auditWriteActionId));
                                reportAccessRight.AddRange(FormsAuditEventFactory.ReportAccessRightsAddBulk(HttpContext.Current.Request.UserAgent,
                                                                                            HttpContext.Current.User.Identity,
                                                                                            currentReport.ReportId,
                                                                                            currentReport.ReportName,
                                                                                            currentUserSecurity,
                                                                                            auditWriteActionId));


                            }

                            // Each data source newly tied to the process is audited under its
                            // display name or "server database (account)".
                            foreach (int eachDataSourceId in dataSourceAddedToBp)
                            {
                                var eachDataSource = cf_external_databases.GetExternalDb(FormsAppContext.Current, eachDataSourceId);
                                string dataSourceName = eachDataSource.database_display_name ?? string.Format("{0} {1} ({2})", eachDataSource.sql_server, eachDataSource.sql_database, eachDataSource.user_account);
                                dataSourceAccessRight.Add(FormsAuditEventFactory.DataSourceProcessesAddOrRemove(HttpContext.Current.Request.UserAgent,
                                                HttpContext.Current.User.Identity,
                                                eachDataSourceId,
                                                dataSourceName,
                                                new string[] { dbBP.name },
                                                new string[] { },
                                                auditWriteActionId));

                            }

                            // Report and access events are always recorded; data source events
                            // only when there are any.
                            customReport.ToArray().Record();
                            reportAccessRight.ToArray().Record();
                            if (dataSourceAccessRight.Any())
                            {
                                dataSourceAccessRight.ToArray().Record();
                            }
                        }
                    }
                }


                #endregion
                // overwrite user and user gruop security setting
                UpdateBPSecurity(bp, dbBP.bp_id, currentUser, Warnings);

                #region handle upgrade route before 1.0.17.11
                // Late upgrades run after security and use the process flagged global, with
                // is_global 1, as their target.
                if (upgradeStep < 659)
                {
                    HandleUpgradeBefore659(_DB, dbBP);
                }
                #endregion

                #region handle upgrade route before 1.0.12.0
                if (upgradeStep < 481)
                {
                    HandleUpgradeBefore481(_DB, dbBP);
                }
                #endregion
                return dbBP;
            }
            catch (Exception ex)
            {
                // On failure a new process is marked deleted, while an overwritten one keeps its
                // changed state. The saved changes are flushed and the cause is replaced by the
                // corrupted-file message.
                if (!overwrite)
                {
                    dbBP.MarkAsDelete();
                }
                _DB.SaveChanges();
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_FILE_UPLOAD_FAIL, FormsResource.Properties.Resources.STR_CORRUPTED_XML_FILE);
            }
        }

        /// <summary>
        /// Old forms and non-deleted old reports are keyed by unique id so the rebuilt rows can be
        /// matched later. Form names are kept only when auditing is on.
        /// </summary>
        private void PrepareMaps(cf_business_processes dbExistingBP, Dictionary<Guid, int> formMap, Dictionary<Guid, Tuple<bool, int, int>> reportMap, Dictionary<int, string> auditDeleteFormMap)
        {
            foreach (var oldForm in dbExistingBP.cf_bp_processes.SelectMany(p => p.cf_forms))
            {
                formMap[oldForm.unique_id] = oldForm.form_id;

                //Audit Form
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    auditDeleteFormMap[oldForm.form_id] = oldForm.name;
                }
            }

            foreach (var oldReport in dbExistingBP.cf_view_profile_by_bp)
            {
                if (!oldReport.is_deleted)
                {
                    // Stores whether the report is shared with other processes, its view id and
                    // its first subview id, which later drives the schedule and favorite
                    // remapping.
                    reportMap[oldReport.unique_id] = Tuple.Create(oldReport.cf_business_processes.Count > 1,
                                                                  oldReport.view_id,
                                                                  oldReport.report_subview.FirstOrDefault().subview_id);
                }
            }
        }

        /// <summary>
        /// Deletes the existing process through the repository without committing, and copies its
        /// name onto the upload so the replacement keeps it.
        /// </summary>
        private void DeleteBPForOverride(BusinessProcess bp, cf_business_processes dbExistingBP, int userId)
        {
            dbExistingBP.pm_date_updated = DateTime.UtcNow;

            IBusinessProcessRepository repo = new BusinessProcessRepository(FormsAppContext.Current);
            cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, userId);
            repo.DeleteProcess(dbExistingBP, user, shouldCommit: false);
            bp.Name = dbExistingBP.name;

            // When the replaced process was active, the status change time and the importing
            // user's SID are recorded, because the import leaves it deactivated.
            if (dbExistingBP.is_activated == 1)
            {
                bp.StatusDateUpdated = DateTime.UtcNow;
                bp.StatusUpdatedBySID = user.sid;
            }
        }

        /// <summary>
        /// Builds an empty entity for a new process. A non-empty name parameter is made unique
        /// among the tenant's non-deleted processes.
        /// </summary>
        private cf_business_processes CreateNewBP(BusinessProcess bp, string name, int tenantId)
        {
            cf_business_processes dbBP = new cf_business_processes();

            if (!String.IsNullOrEmpty(name))
            {
                bp.Name = LegacyNameHelper.Current.GetNextValidName(FormsAppContext.Current.GetPersistenceContext().cf_business_processes.Where(b => b.tenant_id == tenantId && b.is_deleted == 0), PropertyHelper<cf_business_processes>.GetProperty(f => f.name), name, 500, false);
            }

            // Resetting Id to 0 makes PersistBPFromXmlReader add the entity and keeps the upload
            // from reusing a foreign id. Status fields are cleared and StorageType defaults to 0.
            bp.Id = 0;
            bp.StatusDateUpdated = null;
            bp.StatusUpdatedBySID = null;
            if (bp.StorageType == null)
            {
                bp.StorageType = (byte)0;
            }
            return dbBP;
        }

        /// <summary>
        /// Groups running instances on deleted steps by their current step and returns true when
        /// any exist. For example, two steps with 3 and 1 instances give keys ...1 and ...2, with
        /// the step name and count in the text.
        /// </summary>
        private bool HandleDeletedSteps(cf_business_processes dbBP, Dictionary<string, string> Warnings)
        {
            bool needStop = false;

            IEnumerable<int> deletedSteps = (from process in dbBP.cf_bp_processes
                                            from step in process.cf_bp_steps
                                            where step.is_deleted == 1
                                            select step.step_id);

            if (deletedSteps.Count() > 0)
            {
                IQueryable<IGrouping<int, cf_bp_worker_instances>> query = from wi in cf_bp_worker_instances.GetRunningInstancesInBP(FormsAppContext.Current, dbBP.bp_id)
                                                                           where deletedSteps.Contains(wi.cf_bp_steps.step_id)
                                                                               group wi by wi.current_step_id;

                int warningCount = 0;
                foreach (IGrouping<int, cf_bp_worker_instances> stepInstances in query)
                {
                    needStop =  true;
                    LFFormsExceptionFactory.Current.NewExceptionToLog((FormsErrorCode)4118);
                    // Pre-increment means numbering starts at 1; RunAction later matches these
                    // keys by prefix.
                    Warnings["WRN_DELETE_STEP_WITH_INSTANCES" + ++warningCount] =
                        string.Format(FormsResource.Properties.Resources.WRN_DELETE_STEP_WITH_INSTANCES,
                                      stepInstances.FirstOrDefault().cf_bp_steps.name,
                                      stepInstances.Count());
                }
            }

            return needStop;
        }

        /// <summary>
        /// Only an upload from older files reaches this method. A lookup warning is added when any
        /// field has a column mapping; the responsiveness warning is added in every case.
        /// </summary>
        private void HandleUpgradeBefore109(cf_business_processes dbBP, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            //if has any field populated by lookup table
            // hasLookup
            var fields = from process in dbBP.cf_bp_processes
                         from form in process.cf_forms
                         from field in form.cf_fields
                         where field.cf_field_column_mapping != null
                         select field;


            if (fields.Any())
            {
                var bpWarning = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.LOOKUP_NO_AUTOSUGGEST);
                Warnings["WRN_LOOKUP_NO_AUTOSUGGEST"] = bpWarning.Message;
                warningExceptions.Add(bpWarning);
            }
            var dbWarning = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.RESPONSIVENESS_TURNED_OFF);
            Warnings["WRN_RESPONSIVENESS_TURNED_OFF"] = dbWarning.Message;
            warningExceptions.Add(dbWarning);
        }

        /// <summary>
        /// Collects the process ids of the saved graph and clears two kinds of convergence info for
        /// them. A null or empty collection skips the call.
        /// </summary>
        private void HandleConvergenceInfo(cf_business_processes dbBP)
        {
            var processIdsInUploadBp = dbBP.cf_bp_processes?.Select(item => item.process_id)
                                               .ToHashSet();
            if (processIdsInUploadBp?.Count > 0)
            {
                // Remove convergence info. This method checks MSSQL and Entity Framework LINQ provider only supports Contains() 
                cf_bp_processes.ClearConvergenceInfo(FormsAppContext.Current, processIdsInUploadBp, new List<string> { "para-con", "incl-con" });
            }
        }

        /// <summary>
        /// Points running instances and submissions from old form ids to the new ones, matched
        /// through formMap by unique id.
        /// </summary>
        private void HandleFormIdChanged(cf_business_processes dbBP, Dictionary<Guid, int> formMap)
        {
            // Forms
            IEnumerable<cf_forms> forms = from process in dbBP.cf_bp_processes
                                          from form in process.cf_forms
                                          select form;


            // Update form id in worker instances
            IEnumerable<cf_bp_steps> relatedSteps = from process in dbBP.cf_bp_processes
                                                    from step in process.cf_bp_steps
                                                    where step.step_type == "userTask"
                                                    select step;

            // A user task with a mapped form updates its instances from id 0. Without a mapping,
            // each form with a known old id is applied to the step's instances.
            foreach (cf_bp_steps step in relatedSteps)
            {
                cf_forms relatedForm = step.cf_bp_step_form_mapping?.cf_forms;
                if (relatedForm != null && relatedForm.form_id != 0)
                {
                    cf_forms.UpdateWorkerInstancesFormId(FormsAppContext.Current, step.process_id, step.step_id, 0,
                                                         relatedForm.form_id, relatedForm.name);
                }
                else
                {
                    foreach (cf_forms form in forms)
                    {
                        if (formMap.ContainsKey(form.unique_id))
                        {
                            cf_forms.UpdateWorkerInstancesFormId(FormsAppContext.Current, step.process_id, step.step_id, formMap[form.unique_id],
                                                                 form.form_id, form.name);
                        }
                    }
                }
            }

            // Update form id in submissions and review
            foreach (cf_forms form in forms)
            {
                // Submissions move from each old form id to the new id of the form with the same
                // unique id.
                if (formMap.ContainsKey(form.unique_id))
                {
                    cf_forms.UpdateSubmissionsFormId(FormsAppContext.Current, formMap[form.unique_id], form.form_id);
                }
            }
        }

        /// <summary>
        /// Deletes every report linked to the process in its own context. It commits only when at
        /// least one delete succeeded and returns the deleted unique ids.
        /// </summary>
        private List<Guid> DeleteAllReports(cf_business_processes dbBP)
        {
            List<Guid> deletedReportIds = new List<Guid>();

            using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
            {
                using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                {
                    bool anyDeleted = false;
                    foreach (var oldReport in dbBP.cf_view_profile_by_bp)
                    {
                        var deleted = ViewProfile.DeleteDataInDb(_AppContext, oldReport.view_id, true);

                        if (deleted) deletedReportIds.Add(oldReport.unique_id);
                        
                        anyDeleted |= deleted;
                    }

                    if (anyDeleted)
                    {
                       _AppContext.Commit(0);
                    }
                }
            }

            return deletedReportIds;
        }

        /// <summary>
        /// For each report chosen for replacement, it looks for live reports with that unique id
        /// that belong to this process alone. None means skip; exactly one is deleted and audited.
        /// More than one is recorded as not deletable and turned into a warning.
        /// </summary>
        private List<Guid> DeleteReports(cf_business_processes dbBP, List<Guid> deletingReportIds, List<Guid> newReportIds, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions, List<AuditReportModel> auditDeleteReportList)
        {
            List<Guid> deletedReportIds = new List<Guid>();
            Dictionary<Guid, List<string>> cannotDeleteReports = new Dictionary<Guid, List<string>>();
            bool isAuditEventLogEnabled = FormsAuditingService.Current.AuditEventLoggerEnabled;
            using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
            {
                using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                {
                    bool anyDeleted = false;

                    foreach (Guid deletingReportId in deletingReportIds)
                    {
                        List<cf_view_profile_by_bp> savedReport = dbBP.cf_view_profile_by_bp.Where(v => v.unique_id == deletingReportId && !v.is_deleted && v.cf_business_processes.Count == 1).ToList();

                        if (savedReport == null || savedReport.Count == 0)
                        {
                            continue;
                        }
                        if (savedReport.Count == 1)
                        {
                            var report = savedReport[0];
                            var deleted = ViewProfile.DeleteDataInDb(_AppContext, report.view_id, false);

                            if (deleted)
                            {
                                deletedReportIds.Add(report.unique_id);
                                if (isAuditEventLogEnabled)
                                {
                                    auditDeleteReportList.Add(new AuditReportModel(report.view_id, report.view_name,
                                                                                   report.cf_business_processes.Select(bp => bp.bp_id).ToList(),
                                                                                   report.cf_business_processes.Select(bp => bp.name).ToList()));
                                }
                            }
                                
                            anyDeleted |= deleted;
                        }
                        else
                        {
                            List<string> reportNames = savedReport.Select(v => v.view_name).ToList();
                            cannotDeleteReports[deletingReportId] = reportNames;
                        }
                    }

                    // The separate context commits only when something was deleted.
                    if (anyDeleted)
                    {
                       _AppContext.Commit(0);
                    }
                }
            }

            HandleCannotDeleteReports(cannotDeleteReports, newReportIds, Warnings, warningExceptions);
            return deletedReportIds;

        }

        /// <summary>
        /// Each report that could not be deleted is removed from newReportIds, so no replacement is
        /// created. It also gets a warning keyed by its unique id listing the report names.
        /// </summary>
        private void HandleCannotDeleteReports(Dictionary<Guid, List<string>> cannotDeleteReports, List<Guid> newReportIds, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            if (cannotDeleteReports == null || cannotDeleteReports.Count == 0) return;

            foreach (KeyValuePair<Guid, List<string>> pair in cannotDeleteReports)
            {
                if (newReportIds != null)
                {
                    newReportIds.RemoveAll(id => id == pair.Key);
                }
                string reportNames = string.Join(",", pair.Value);
                var warning = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.MULTI_BP_REPORT_OVERRIDE, reportNames);
                Warnings.Add("OverwriteMultipleReports" + pair.Key.ToString(), warning.Message);
                warningExceptions.Add(warning);
            }
        }

        /// <summary>
        /// Creates reports in a separate context and commits once at the end. It skips a report
        /// when no choices were given and a live report with the same unique id exists. It also
        /// skips, on overwrite with choices, any report not chosen. Reports linked to more than one
        /// process are skipped after renaming.
        /// </summary>
        private void CreateReports(cf_business_processes dbBP, List<ViewProfile> uploadReports, ObnevioIdentity currentUser, IdMap idMap, Dictionary<Guid, Tuple<bool, int, int>> reportMap, bool overwrite, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions, List<Guid> newReportIds, List<int> auditCreateReport)
        {
            using (var _DB = new QuaraZo.EntityModels.LFFormsEntities())
            {
                using (var _AppContext = new E_Forms.Infrastructure.FormsAppContext(_DB))
                {
                    // The proxy is used only to move scheduled e-mail triggers to new subview ids
                    // on overwrite.
                    FormsModel.SharedContracts.IRoutingEngineServiceProxy proxy = new FormsModel.SharedContracts.RoutingEngineServiceProxy();

                    foreach (var report in uploadReports)

                    {
                        if (newReportIds == null && dbBP.cf_view_profile_by_bp.Any(v => !v.is_deleted && v.unique_id == report.UniqueId))
                        {
                            continue;
                        }
                        if (overwrite && newReportIds != null && !newReportIds.Contains(report.UniqueId))
                        {
                            continue;
                        }
                        // The name is adjusted against existing report names before creation.
                        report.Name = cf_view_profile_by_bp.GetSuggestedNameFromDb(_AppContext, report.Name);
                        if (report.BpList != null && report.BpList.Count() > 1)
                        {
                            continue;
                        }

                        // add report creator & report recipient to the list of users
                        if (!report.Users.Select(u => u.vl).Contains(currentUser.SID))
                        {
                            // The importing user is added as a report user (type "u") when their
                            // SID is not already listed.
                            report.Users.Add(new ViewUser
                            {
                                vl = currentUser.SID,
                                tp = "u",
                                dn = currentUser.Name
                            });
                        }

                        if (report.SubViews != null)
                        {
                            foreach (var subView in report.SubViews)
                            {
                                // Ids inside each subview are remapped to the new process before
                                // columns, sorts, aggregations and grouping are refreshed.
                                idMap.RemapIdsForBpSubView(subView, dbBP.bp_id, Warnings, warningExceptions);
                                subView.UpdateReportColumns(subView.Columns);
                                subView.UpdateReportSortings(subView.Sorts);
                                subView.UpdateReportAggregations(subView.Aggregations);
                                subView.UpdateReportGrouping(subView.GroupBy, subView.AlsoByYear);
                            }
                        }

                        //Besure to update BP section, since we retrieve deleted item, bpId change points to old deleted bp.
                        foreach (var item in report.BpList)
                        {
                            // Every BpList entry is pointed at the saved process id.
                            item.Id = dbBP.bp_id;
                        }

                        var viewId = report.CreateDataInDb(_AppContext as IEntityContext);
                        if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                        {
                            auditCreateReport.Add(viewId);
                        }
                        // On overwrite, e-mail schedules move from the old first subview id to the
                        // new one, both in the database and in the routing engine.
                        if (overwrite && report.SubViews != null && reportMap.ContainsKey(report.UniqueId))
                        {
                            var scheduleConfig = new ReportEmailSchedulingConfig();
                            var oldSubViewId = reportMap[report.UniqueId].Item3;
                            var newSubViewId = report.SubViews.FirstOrDefault().ReportSubView.subview_id;
                            scheduleConfig.UpdateSubViewId(_AppContext, oldSubViewId, newSubViewId);
                            proxy.UpdateScheduledEmailTriggerSubViewId(oldSubViewId, newSubViewId);
                        }

                        // Check if report is one of signed in user's fav report, if so update view id
                        if (overwrite && reportMap.ContainsKey(report.UniqueId))
                        {
                            // Users' favorite lists are moved from the old view id to the new one.
                            var oldViewId = reportMap[report.UniqueId].Item2;
                            cf_user_profile.UpdateFavViewList(_AppContext, viewId, oldViewId);
                        }
                    }

                    _AppContext.Commit(0);
                }
            }
        }

        /// <summary>
        /// Order kept as is: process ids are remapped first, then participants and teams are
        /// checked, then dashboard security is remapped.
        /// </summary>
        private void HandleBPIdChanged(IdMap idMap, cf_business_processes dbBP, BusinessProcess bp, Dictionary<string, cf_bp_steps> stepCollection,Dictionary<Guid,Guid> stepUniqueIdMapping, bool overwrite, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            idMap.RemapIdsForProcess(overwrite, dbBP, stepCollection,stepUniqueIdMapping, Warnings, warningExceptions);
            idMap.FindInvalidParticipantsAndTeams(dbBP, Warnings, warningExceptions);
            idMap.RemapIdsForDashboardSecuritySetting(overwrite, dbBP, bp.DashboardViewAccessList, DashboardType.PerformanceDashboard);
        }

        /// <summary>
        /// Imports user and group roles that resolve by SID on this server and warns about those
        /// that do not. The importing user becomes process "admin" when nothing was imported, or
        /// when they lack system administrator rights on this process, or when they are absent from
        /// the imported list. Example: an imported list naming only other users still makes the
        /// importer an admin.
        /// </summary>
        private void UpdateBPSecurity(BusinessProcess bp, int bpId, ObnevioIdentity currentUser, Dictionary<string, string> Warnings)
        {
            List<cf_v_user_group_in_role> userGroupInRoleImportList = new List<cf_v_user_group_in_role>();
            //retrieve User Group list info
            if (bp.UserGroupsInRoleList != null)
            {
                List<string> userGroupNotImportedList = new List<string>();
                RetrieveUserGroupInfo(bp.UserGroupsInRoleList, userGroupInRoleImportList, userGroupNotImportedList);

                if (userGroupNotImportedList.Count > 0)
                {
                    Warnings.Add("WRN_IMPORTED_LIST_SOME_USERS_GROUPS_NOT_FOUND", string.Format(Resources.WRN_IMPORTED_LIST_SOME_USERS_GROUPS_NOT_FOUND, string.Join(",", userGroupNotImportedList)));
                }

                // remove current user from the list so that if only system admin, bp admin, workflow designer is present in the list,
                // we can still include current user as a bp admin. this is not the best solution, but fine for now
                if (userGroupInRoleImportList.Count > 0)
                {
                    // The first entry for the importing user with RoleId above 1 is dropped before
                    // saving. The user can then count as absent below and be re-added as admin.
                    int indx = userGroupInRoleImportList.FindIndex(item => item.Sid == currentUser.SID && item.RoleId > 1);
                    if (indx >= 0)
                    {
                        userGroupInRoleImportList.RemoveAt(indx);
                    }
                }

                // save the bp security setting
                AuthorizationViewModel asp = new AuthorizationViewModel(bpId, userGroupInRoleImportList);
                asp.SaveBPSecuritySettings(currentUser.UserId);
            }

            bool isCurUserSysAdmin = LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.SystemAdministrator, bpId, TenantScope.NoTenant);

            //if bpOwner is null, mark current user to be the BP Admin
            //if current user is not system admin, mark current user to be the BP Admin
            //if current user is system admin and he got some userGroup roles assigned, however he doesn't have a role now, still mark him as BP Admin
            //That gives SysAdmin permission to BP Admin privlege when he import BP to a new Forms server
            if (userGroupInRoleImportList.Count == 0 || !isCurUserSysAdmin ||
                (userGroupInRoleImportList.Count > 0 && userGroupInRoleImportList.FindIndex(item => item.Sid == currentUser.SID) == -1))
            {
                LfFormsRoles.Current.AddUserToRole(FormsAppContext.Current, currentUser.SID,
                                               "admin", bpId);
            }
            
            // Role changes are committed here, apart from the report commits.
            FormsAppContext.Current.Commit(0);
        }

        /// <summary>
        /// Resolves each uploaded user or group by SID and copies its id and tenant mapping id, 0
        /// when no mapping exists. Unresolved names go to the not-imported list.
        /// </summary>
        private void RetrieveUserGroupInfo(UserGroupInRoleList uploadedUserGroupList, List<cf_v_user_group_in_role> userGroupImportList, List<string> userGroupNotImportedList)
        {
            foreach (UserGroupInRole item in (List<UserGroupInRole>)uploadedUserGroupList)
            {
                cf_v_user_group_in_role newItem = item.GetDataFromDb(new cf_v_user_group_in_role());
                if (newItem.IsGroup)
                {
                    cf_usergroups result = FormsAppContext.Current.UserRepository.GetSingleUsergroupBySId(newItem.Sid);

                    if (result != null)
                    {
                        newItem.Id = result.group_id;
                        cf_tenant_group_mapping tenantGroupMappingObj = result.cf_tenant_group_mapping.Where(i => i.group_id == newItem.Id).FirstOrDefault();
                        newItem.UniqueId = tenantGroupMappingObj == null ? 0 : tenantGroupMappingObj.tenant_group_id;
                        userGroupImportList.Add(newItem);
                    }
                    else
                    {
                        userGroupNotImportedList.Add(newItem.Name);
                    }
                }
                else
                {
                    cf_users result = FormsAppContext.Current.UserRepository.GetUserBySID(newItem.Sid);

                    if (result != null)
                    {
                        newItem.Id = result.user_id;
                        cf_tenant_user_mapping tenantUserMappingObj = result.cf_tenant_user_mapping.Where(i => i.user_id == newItem.Id).FirstOrDefault();
                        newItem.UniqueId = tenantUserMappingObj == null ? 0 : tenantUserMappingObj.cf_tenant_user_id;
                        userGroupImportList.Add(newItem);
                    }
                    else
                    {
                        userGroupNotImportedList.Add(newItem.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Both milestone fixes run on the process flagged is_global 1.
        /// </summary>
        private void HandleUpgradeBefore659(QuaraZo.EntityModels.IFormsEntities _DB, cf_business_processes dbBP)
        {
            _DB.FixMilestoneIds(dbBP.cf_bp_processes.First(p => p.is_global == 1).process_id);
            _DB.FixMilestoneEndsAt(dbBP.cf_bp_processes.First(p => p.is_global == 1).process_id);
        }

        private void HandleUpgradeBefore481(QuaraZo.EntityModels.IFormsEntities _DB, cf_business_processes dbBP)
        {
            _DB.FixMilestoneDuplicate(dbBP.cf_bp_processes.First(p => p.is_global == 1).process_id);
        }

        /// <summary>
        /// Only Replace entries count. Example: {Target=A, Upload=B, Replace} adds A to delete and
        /// B to create. A null config list yields an empty delete list and a null create list,
        /// which CreateReports reads as "no selection".
        /// </summary>
        private void DivideReports(List<ReportUpdateConfig> reportUpdateConfigs, out List<Guid> deletingReports, out List<Guid> newReports)
        {
            if (reportUpdateConfigs == null)
            {
                deletingReports = new List<Guid>();
                newReports = null;
                return;
            }
            deletingReports = new List<Guid>();
            newReports = new List<Guid>();
            foreach (ReportUpdateConfig config in reportUpdateConfigs)
            {
                if (config.TargetReportId.HasValue && config.Action == ReportAction.Replace)
                {
                    deletingReports.Add(config.TargetReportId.Value);
                }
                if (config.UploadReportId.HasValue && config.Action == ReportAction.Replace)
                {
                    newReports.Add(config.UploadReportId.Value);
                }
            }
        }

        //Data Contract

        //Attributes

        [DataContract(Namespace = "", Name = "Dataset")]
        public class DatasetAttribute
        {
            /// <summary>
            /// Filled by GetDatasetAttribute rather than by the serializer; that method sets no
            /// value for ProcessId or XPath.
            /// </summary>
            [DataMember(Name = "attributeId", Order = 0)]
            public int AttributeId { get; set; }

            [DataMember(Name = "processId", Order = 1)]
            public int ProcessId { get; set; }

            [DataMember(Name = "attributeName", Order = 2)]
            public string AttributeName { get; set; }

            [DataMember(Name = "attributeType", Order = 3)]
            public string AttributeType { get; set; }

            [DataMember(Name = "xPath", Order = 4)]
            public string XPath { get; set; }

            /// <summary>
            /// Null or 0 means a standalone attribute; a positive value names the collection it
            /// belongs to.
            /// </summary>
            [DataMember(Name = "collectionId", Order = 5)]
            public int? CollectionId { get; set; }

            /// <summary>
            /// Converted to IsUserInSummary 1 or 0 on the variable.
            /// </summary>
            [DataMember(Name = "inSummary", Order = 6)]
            public bool InSummary { get; set; }
        }

        /// <summary>
        /// This method tries to fix the form that has attached to ref, this will occur when the value of json is string rather than int
        /// </summary>
        /// <param name="bp"></param>
        public void FixAttachedToRef(BusinessProcess bp)
        {
            // ie8 always got "attachTo": "" which can never convert to an int? 
            // the fix here sets 0 into entity model when ef attempts to write
            foreach (Process p in bp.Processes)
            {
                // Each form without a pagebreak at position -1 gets one. Its id is max+1 when some
                // field has id 0, otherwise 0; ids 0 and 3 give 4, while ids 7 and 8 give 0.
                foreach (Form f in p.Forms)
                {
                    if (!f.Fields.Any(i => i.Position == -1 && i.Type == "pagebreak"))
                    {
                        int id = f.Fields.Any(i => i.FieldId == 0) ? f.Fields.Max(i => i.FieldId) + 1 : 0;
                        f.Fields.Add(new Field()
                        {
                            Position = -1,
                            FieldId = id,
                            Type = "pagebreak",
                            FormId = f.FormId,
                            Label = FormsResource.Properties.Resources.STR_PAGE_BREAK_DEFAULT,
                            IsRequired = false,
                            HideSectionLabel = false,
                            IsUnique = false,
                            IsReadOnly = false,
                            IsUseVal = false,
                            IsDigits = false,
                            IsAllowOther = false,
                            OtherChoice = "false",
                            IsPreviousDataPreserved = false,
                            IsSeparatorEnabled = false,
                            IsNumberStringUsedAsText = false,
                            IsRepeatable = false,
                            ShowTime = false,
                            IsUserInSummary = false,
                            LoadDefaultSignature = false,
                            LookupPopulatedParentList = new LookupPopulatedParentFieldList()
                        });
                    }
                }
                if (p.Steps != null)
                {
                    foreach (Step s in p.Steps)
                    {
                        // Steps lacking AttachedToRef take it from attachTo. An empty string gives
                        // 0, a number or numeric string such as "12" converts, and a JSON null
                        // stays null.
                        JObject definitionJObj = (JObject)JsonConvert.DeserializeObject(s.DefinitionJson);
                        if (!s.AttachedToRef.HasValue && definitionJObj["attachTo"] != null)
                        {
                            var attachTo = definitionJObj["attachTo"];
                            s.AttachedToRef = attachTo.Type == JTokenType.String && string.IsNullOrEmpty((string)attachTo) ? 0 : (int?)attachTo;
                        }
                    }
                }
            }
        }
    }
}
