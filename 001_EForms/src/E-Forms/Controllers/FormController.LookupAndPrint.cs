/*
 * Runs routing lookups for a live form, prints submitted routing forms, and checks submission auth
 * keys before building a submitted form's PDF data. Lookup reads the form instance's session
 * entry, keyed by uniqueid, and forwards a posted value only where the server can vouch for it. It
 * runs the rule, adds the results back into the session, and returns them as JSON.
 * VerifySubmitAuth polls for the submission and compares the submit key against the one held in
 * the session entry keyed by authKey. GetSubmissionPDFAndFormData relies on that check passing
 * before it reads the same session entry.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using WebCommonCtrls;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using RoutingEngineServiceProxy = FormsModel.SharedContracts.RoutingEngineServiceProxy;
using E_Forms.Models;
using E_Forms.Models.ViewModels.Form;
using E_Forms.Models.ViewModels.ModernForm;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.Routing;
using FormsModel.SharedContracts;
using FormsResource.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Mvc;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
    {
        #region Ajax Related
        /// <summary>
        /// Produces a JSON list of field populations for one lookup rule. The steps run in order:
        /// filter the posted values, check that the rule belongs to the form, run the lookup,
        /// record the results in the session, then serialize.
        /// </summary>
        [HttpPost]
        public ContentResult Lookup(string data, int ruleId, int formId, string uniqueid, int storeNum, bool startEvent = false)
        {
            try
            {
                // Without the routing lookup license feature no lookup runs, and the client gets
                // empty content rather than an error.
                if (!GlobalLicenseFeatures.HasFeature(QuaraZo.CommonUtils.LicenseFeatures.FeatureList.RoutingLookup))
                {
                    return JsonContent("");
                }

                Dictionary<string, FieldValue> readonlyFields;
                Dictionary<string, string> postedFormData;

                // Lifts the serializer's default length limit so a form with many or long field
                // values still deserializes.
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }; serializer.MaxJsonLength =
 Int32.MaxValue;
                // Posted keys are field ids, optionally suffixed with a parenthesized column
                // number such as "12(3)".
                postedFormData = serializer.Deserialize<Dictionary<string, string>>(data);

                var sessionVariables = SessionVariables.Get(uniqueid, ObnevioIdentity.CreateCommonIdentity(this.HttpContext.User));
                var alltokens = sessionVariables.FormDataValues;
                var fd = alltokens.GetValue(uniqueid);
                // A missing session entry means the form state expired, so the lookup stops before
                // anything is read from it.
                if (fd == null)
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.STALE_FORM_DATA);
                // The session entry must belong to the same form that the request names, so one
                // form's stored values can't feed another form's lookup.
                if (fd.formid != formId)
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FF_LOOKUP_WRONG_FORMID, "FormId is invalid");
                readonlyFields = fd.readonlyFields;
                // The user is loaded only when a non-date read-only field is compared, because
                // token replacement needs it.
                var user = (cf_users)null; //Lazy load later.
                var serverUrl = FormsAppContext.Current.OptionRepository.GetFormsServerForEmail();
                var lookupfields = SessionVariables.Get(uniqueid, ObnevioIdentity.CreateCommonIdentity(this.HttpContext.User)).LookupValues.GetValue(uniqueid);

                // Gets the number inside the parentheses of a suffixed key: "12(3)" gives field
                // "12" and column 3. When several keys carry a suffix, the last one processed
                // wins. A non-numeric suffix makes int.Parse throw, which ends in the outer catch.
                var column = (int?)null;
                var alteredPostedFormData = new Dictionary<string, string>();
                if (postedFormData != null)
                {
                    // Iterates over a snapshot of the keys.
                    foreach (var fieldId in postedFormData.Keys.ToArray())
                    {
                        var newFieldId = fieldId;
                        var bracketInd = fieldId.IndexOf('(');
                        if (bracketInd != -1)
                        {
                            newFieldId = fieldId.Substring(0, bracketInd);
                            if (fieldId.IndexOf(')') > bracketInd)
                            {
                                column =
                                    int.Parse(
                                        fieldId.Substring(bracketInd + 1,
                                                          fieldId.IndexOf(')') - bracketInd - 1));
                            }
                        }
                        // Despite its name, isReadOnly marks a value that may be forwarded to the
                        // lookup. Fields absent from readonlyFields are forwarded as posted.
                        // Fields present are forwarded only when the posted value matches a value
                        // the server holds for them.
                        bool isReadOnly = false;
                        if (!readonlyFields.ContainsKey(newFieldId))
                        {
                            isReadOnly = true;
                        }
                        else
                        {
                            //Date readonly fields
                            if (readonlyFields[newFieldId].FieldType == "date")
                            {
                                // Normalizes each stored date to its date-only string. Stored
                                // values that neither parse nor equal "today" are skipped.
                                var roDates = new List<string>();
                                foreach (var roDate in readonlyFields[newFieldId].GetValues())
                                {
                                    DateTime validDate;
                                    if (DateTime.TryParse(roDate, CultureInfo.InvariantCulture, DateTimeStyles.None,
                                                          out validDate))
                                    {
                                        roDates.Add(validDate.Date.ToString());
                                    }
                                    else if (string.Compare(roDate, "today", true) == 0)
                                    {
                                        // Resolves "today" as the current date in the form's
                                        // stored time zone. An unknown zone id throws, and the
                                        // outer catch handles it.
                                        roDates.Add(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc), "UTC",
                                                                                               fd.Timezone.ToString()).Date.ToString());
                                    }
                                }
                                //Date ones are expected to be in a valid date format.
                                DateTime postedDate;
                                // A posted date that fails to parse is never forwarded.
                                if (DateTime.TryParse(postedFormData[fieldId], CultureInfo.InvariantCulture, DateTimeStyles.None, out postedDate))
                                {
                                    // Both sides are reduced to the date without time, so a stored
                                    // value with a time and a posted value on the same day compare
                                    // equal.
                                    if (roDates.Contains(postedDate.Date.ToString()))
                                    {
                                        isReadOnly = true;
                                    }
                                }

                            }
                            else
                            {
                                // Loads the user once for all later fields in this request.
                                if (user == null)
                                {
                                    user = GetConnectedUser();
                                }
                                // Stored values may contain tokens, so each one is resolved
                                // through ReplaceCachedTokens before it is compared.
                                foreach (var tokenValue in readonlyFields[newFieldId].GetValues())
                                {
                                    // Numeric fields compare as doubles parsed with en-US rules,
                                    // so "1,000.50" and "1000.5" match even though their strings
                                    // differ.
                                    if ((readonlyFields[newFieldId].FieldType == "currency" || readonlyFields[newFieldId].FieldType == "number"))
                                    {
                                        double value1;
                                        double value2;
                                        if (double.TryParse(AttributeToken.Current.ReplaceCachedTokens("", "", user, "", "", uniqueid, tokenValue, serverUrl, "", ""),
                                          NumberStyles.Number,
                                          CultureInfo.CreateSpecificCulture("en-US"), out value1) &&
                                           double.TryParse(postedFormData[fieldId],
                                          NumberStyles.Number,
                                          CultureInfo.CreateSpecificCulture("en-US"), out value2) && value1 == value2)
                                        {
                                            isReadOnly = true;
                                            // A numeric match skips the string comparison for this
                                            // stored value.
                                            continue;
                                        }
                                    }

                                    // Case-insensitive text comparison. It is used for other field
                                    // types and for numeric values that didn't match numerically.
                                    if (string.Compare(AttributeToken.Current.ReplaceCachedTokens("", "", user, "", "", uniqueid, tokenValue, serverUrl, "", ""),
                                  postedFormData[fieldId], true) == 0)
                                    {
                                        isReadOnly = true;
                                    }
                                }
                            }

                            // A value not vouched for above is still forwarded when this field's
                            // stored lookup result has exactly one value equal to the posted one.
                            // That comparison is exact and case-sensitive.
                            if (isReadOnly == false && lookupfields.ContainsKey(newFieldId))
                            {
                                var pops = lookupfields[newFieldId];
                                if (pops.FieldValues.Count == 1 &&
                                    pops.FieldValues[0] == postedFormData[fieldId])
                                {
                                    //Special case for when people use this token(<<LOOKUPFORMFIELD:-2>>) to sync target readonly form field along with from form field.
                                    isReadOnly = true;
                                }
                            }
                        }

                        if (isReadOnly)
                        {
                            // Forwarded under the stripped id, so "12(3)" is sent as "12". A later
                            // key with the same base id overwrites an earlier one.
                            alteredPostedFormData[newFieldId] = postedFormData[fieldId];
                        }
                    }
                }

                // The lookup proxy gets the authenticated name by default. When the session
                // records a connected SID that resolves to a user, that user's name is used
                // instead.
                string userName = HttpContext.User.Identity.Name;
                if (fd.userConnectedSid != null)
                {
                    var connectedUser = cf_users.GetSingleUserBySid(FormsAppContext.Current, fd.userConnectedSid, UserPreLoading.NoLoad);
                    if (connectedUser != null)
                    {
                        userName = connectedUser.username;
                    }
                }

                var formMode = fd.FormMode;
                List<FieldPopulation> populations = null;
                // Form mode 3 turns on edit mode for the proxy lookup. Modes 1 and 3 also set
                // isLightningExecuteRules further down.
                var enableEditMode = formMode == 3;

                //This section is required to prevent a user from passing in a ruleid that is not associated to the form and bypass readonly
                ILookUpRuleRepository lookupRuleRepository = new Forms.Persistence.EntityFramework.Repositories.LookUpRuleRepository(FormsAppContext.Current);
                var lookups = lookupRuleRepository.GetLookUpRulesByFormId(formId, false);
                if (!lookups.Select(p => p.rule_id).Contains(ruleId))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FF_LOOKUP_WRONG_FORMID, "Rule doesn't belong to form");
                }
                // end higher level readonly section

                if (GlobalVariables.EnableRoutingLookupProxy)
                {
                    // The proxy path receives the user name and edit mode, while the in-process
                    // provider receives only the rule and the filtered values.
                    populations = new LookupServiceProxy().GetLookupResult(formId, ruleId, alteredPostedFormData, userName, enableEditMode);
                }
                else
                {
                    var lookupProvider = new LookupServiceProvider(formId, FormsAppContext.Current.GetPersistenceContext());
                    populations = lookupProvider.GetLookupResult(ruleId, alteredPostedFormData);
                }

                // Results for tracked fields are added to the session's held values, so a later
                // lookup can forward them as vouched-for input.
                foreach (var population in populations.Where(p => readonlyFields.ContainsKey(p.FieldId.ToString())).ToList())
                {
                    readonlyFields[population.FieldId.ToString()].AddValues(population.FieldValues.ToArray(), false);
                }

                // Every population gets the column from the posted key, so the client can place
                // the results in that row.
                if (column.HasValue)
                {
                    foreach (var population in populations)
                    {
                        population.Column = column;
                    }
                }

                // Decides which populations are stored in the session: name and document fields
                // always qualify, and dropdown targets of this form's rules qualify when that
                // option is enabled.
                var modelFormEntity = FormsAppContext.Current.FormRepository.Find(formId);
                var dropDownLookupFieldTargets = new HashSet<int>();

                if (_OptionRepo.validateNonReadonlyDropdown())
                {
                    dropDownLookupFieldTargets.UnionWith(lookups.SelectMany(p => p.cf_lookup_populated_fields).Select(p => p.cf_fields).Where(p => p.field_display_type == CommonUtils.FormFieldDisplayTypes.DropDownList).Select(p => p.field_id));
                }

                var validFieldIds = modelFormEntity.cf_fields.Where(p => p.field_display_type == CommonUtils.FormFieldDisplayTypes.Name || p.field_display_type == CommonUtils.FormFieldDisplayTypes.Document || dropDownLookupFieldTargets.Contains(p.field_id)).Select(p => p.field_id).ToList<int>(); //lookups populate the values for documents and names

                var validpopulations = new List<FieldPopulation>();

                // Populations that expand a column table are kept regardless of their field id.
                foreach (var p in populations) //Only allow valid fields
                {
                    if (validFieldIds.Contains(p.FieldId) || p.ExpandColTable)
                    {
                        validpopulations.Add(p);
                    }
                }

                // The session is updated only when something qualifies. The JSON response still
                // carries every population, including those not stored.
                if (validpopulations.Count != 0)
                {
                    bool isLightningExecuteRules = ((formMode.HasValue && formMode == 1) ||
                                                      (formMode.HasValue && formMode == 3));

                    sessionVariables.LookupValues.AddLookupValues(uniqueid, validpopulations,
                          storeNum, startEvent, false, isLightningExecuteRules, alteredPostedFormData);
                }

                // Writes to a memory stream and resets Position to 0; without the reset ReadToEnd
                // would return an empty string.
                var jsonSerializer = new DataContractJsonSerializer(typeof(List<FieldPopulation>));
                var jsonpopulations = new MemoryStream();
                jsonSerializer.WriteObject(jsonpopulations, populations);
                jsonpopulations.Position = 0;
                using (StreamReader reader = new StreamReader(jsonpopulations))
                {
                    var result = reader.ReadToEnd();
                    return JsonContent(result);
                }
            }
            catch (Exception e)
            {
                // Every failure, including the validation exceptions above, leaves through
                // GenerateLookupError.
                throw GenerateLookupError(e);
            }

        }
        #endregion


        #region Routing
        /// <summary>
        /// Renders a submitted routing form for printing, as either the modern renderer or the
        /// classic Print view.
        /// </summary>
        public ViewResult PrintForm(int bpInstanceId, int formId, int processId, int submissionId, string authkey, int callStepId = 0, string RoutingResumeId = null, string sidUserPrinting = null)
        {
            // Each print gets a fresh unique id, and CheckPrintAuth validates the auth key against
            // the instance before any form data loads.
            var formUniqueId = Guid.NewGuid().ToString();
            CheckPrintAuth(authkey, bpInstanceId, formUniqueId);

            Guid idGuid;
            // A resume id that isn't a GUID is dropped to null, so later steps treat it as absent.
            if (!string.IsNullOrEmpty(RoutingResumeId) && !Guid.TryParse(RoutingResumeId, out idGuid))
            {
                RoutingResumeId = null;
            }

            bool isModernForm;
            cf_forms formEntity;
            // With no form id, TryGetModernForm finds the form from the resume id, instance or
            // submission. When it returns false, the classic model is built with formId 0.
            if (formId != 0)
            {
                formEntity = _FormRepo.Find(formId);
                isModernForm = formEntity.form_type == FormType.Modern;
            }
            else
            {
                isModernForm = TryGetModernForm(RoutingResumeId, bpInstanceId, submissionId, out formEntity);
            }

            if (isModernForm)
            {
                var modernFormModel = new ModernFormRendererModel(formEntity.form_id);
                modernFormModel.RetrieveFormInfoForPrint(RoutingResumeId, bpInstanceId, submissionId, processId, callStepId, formUniqueId, sidUserPrinting);
                ViewBag.Title = Resources.STR_SUBMITTED_FORM;
                return View("~/Views/ModernForm/ModernFormRenderer.cshtml", modernFormModel);
            }
            else
            {
                // The classic view model receives the Url helper and the same unique id used for
                // the auth check.
                var viewModel = new Print(bpInstanceId, formId, processId, submissionId, formUniqueId, callStepId, Url, RoutingResumeId, sidUserPrinting);
                return View(viewModel);
            }
        }

        /// <summary>
        /// Convenience overload that discards the attempt count.
        /// </summary>
        public static cf_submissions VerifySubmitAuth(string authKey, string submitAuthKey, CommonIdentity identity, out FormDataSet formdata, int MaxAttempts = 1)
        {
            int attemptTimes;
            return VerifySubmitAuth(authKey, submitAuthKey, identity, out formdata, out attemptTimes, MaxAttempts);
        }


        /// <summary>
        /// Checks in a fixed order and throws at the first failure. Both keys must parse as GUIDs
        /// and the routing engine must answer. The submission must exist, and the session entry
        /// under authKey must hold a submit key equal to submitAuthKey. Returns the submission.
        /// </summary>
        public static cf_submissions
            VerifySubmitAuth(string authKey, string submitAuthKey, CommonIdentity identity, out FormDataSet formdata, out int attemptTimes, int MaxAttempts = 1)
        {
            int bpid = 0, instanceId = 0;
            cf_submissions sub = null;
            try
            {
                Guid authKeyGuid;

                if (!Guid.TryParse(authKey, out authKeyGuid))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INVALID_AUTH_KEY).AddDataToError(Resources.WRN_INVALID_AUTH_KEY, "ShowFormSubmission"); //log the error, but give the user a generic response. 
                }

                Guid submitAuthKeyGuid;

                if (!Guid.TryParse(submitAuthKey, out submitAuthKeyGuid))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INVALID_AUTH_KEY).AddDataToError(Resources.WRN_INVALID_SUBMISSION_AUTH_KEY, "ShowFormSubmission");
                }

                try
                {
                    // GetSyncStatus serves as a reachability probe; any failure becomes
                    // HTTP_CRE_DOWN.
                    IRoutingEngineServiceProxy proxy = new RoutingEngineServiceProxy();
                    proxy.GetSyncStatus();
                }
                catch (Exception)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.HTTP_CRE_DOWN);
                }

                attemptTimes = 0;
                // Polls for the submission. With MaxAttempts 1 it waits 500 ms before the single
                // query and another 500 ms after a miss, about 1 s in all. With 3 it makes up to 3
                // queries, waiting 500 ms after each miss. With 0 or less the loop never runs, and
                // the submission is reported as not existing.
                while (attemptTimes < MaxAttempts)
                {
                    if (MaxAttempts == 1)
                    {
                        System.Threading.Thread.Sleep(500); //give time for db to update
                    }

                    sub = cf_submissions.GetSubmissionByUniqueId(FormsAppContext.Current, authKeyGuid);
                    if (sub != null)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(500);
                    attemptTimes = attemptTimes + 1;
                }

                if (sub == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.SUBMISSION_IDNT_EXISTS).AddDataToError(Resources.WRN_NO_AUTH_KEY, "ShowFormSubmission");
                }

                // The session entry is found by authKey, not by submitAuthKey.
                formdata = SessionVariables.Get(authKey, identity).FormDataValues.GetValue(authKey);
                if (formdata == null || formdata.showSubAuthKey == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.STALE_FORM_DATA);
                }

                var authKeyInSession = formdata.showSubAuthKey;

                // Compared as exact strings, so the same GUID written with a different letter case
                // fails.
                if (string.IsNullOrEmpty(authKeyInSession) || authKeyInSession != submitAuthKey)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.INVALID_AUTH_KEY).AddDataToError(Resources.WRN_NO_SUBMISSION_AUTH_KEY, "ShowFormSubmission"); //log the error, but give the user a generic response. 
                }

                return sub;
            }
            catch (Exception e)
            {
                // Adds the process and instance ids to the error when the submission was loaded.
                // Lookup failures inside this block are ignored and leave both ids at 0. The error
                // is logged as a warning and rethrown unchanged.
                CommonUtility.IgnoreExceptions(() =>
                {
                    if (sub != null)
                    {
                        bpid = sub.cf_bp_main_instances.cf_bp_processes.bp_id.Value;
                        instanceId = sub.bp_instance_id.GetValueOrDefault();
                    }
                });

                e.SetInstanceId(instanceId);
                e.SetBpId(bpid);
                FormsLoggingService.Current.HandleWarning(FormsAppContext.Current, e);
                throw;
            }
        }

        /// <summary>
        /// This method retrieve PDF and form data for the submitted form (Mobile).
        /// </summary>
        public async static Task<GetSubmissionPDFResult> GetSubmissionPDFAndFormData(string authKey,
                                                string submitAuthKey,
                                                string timeZone,
                                                CommonIdentity identity,
                                                string printingLanguage = "")
        {
            // Uses the default of one attempt, so verification waits about half a second before
            // its query.
            int attemptTimes;
            FormDataSet formdata;
            var sub = VerifySubmitAuth(authKey, submitAuthKey, identity, out formdata, out attemptTimes);

            // The current culture applies unless a printing language is given. An unrecognized
            // culture name makes the CultureInfo constructor throw.
            var printingCulture = LanguageHelper.GetCurrentCulture();

            if (!String.IsNullOrEmpty(printingLanguage))
            {
                printingCulture = new CultureInfo(printingLanguage);
            }

            // Same session entry that VerifySubmitAuth already required to exist. Missing
            // extracted results are replaced with empty ones so the model always receives both.
            var tokenResponse = SessionVariables.Get(authKey, identity).FormDataValues.GetValue(authKey);

            var extractedReadonlyValuesResult = tokenResponse.ExtractedReadonlyValueResult != null
                    ? tokenResponse.ExtractedReadonlyValueResult : new ExtractedReadonlyValueResult();
            var extractedPageValuesResult = tokenResponse.ExtractedPageValueResult != null
                    ? tokenResponse.ExtractedPageValueResult : new ExtractedPageValueResult();

            SubmittedFormModel submissionFormModel = new SubmittedFormModel(
                                    sub,
                                    timeZone,
                                    extractedReadonlyValuesResult,
                                    extractedPageValuesResult,
                                    printingCulture);
            // The PDF and form data are produced asynchronously by the model built from the
            // verified submission.
            return await submissionFormModel.GetSubmissionPdfDataAsync();
        }
        #endregion
    }
}
