using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.Form;
using E_Forms.Models.ViewModels.ModernForm;
using Forms.Auditing.Event;
using FormsResource.Properties;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using static QuaraZo.CommonUtils.LicenseFeatures;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Mvc;
using System.Web.Routing;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Mvc.HttpPostAttribute;

namespace E_Forms.Controllers
{
    public partial class FormController : _MasterController
	{
        public ActionResult ViewDraft(int submissionid)
        {
            try
            { 
                using (var formsEntities = new LFFormsEntities())
                {
                    var submission = formsEntities
                        .cf_submissions.OfType<cf_form_submissions>().Include(q => q.cf_bp_step_form_mapping).FirstOrDefault(q => q.submission_id == submissionid);
                    if (submission == null || submission.status != (int)SubmissionStatus.DRAFT)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DraftNotExists);
                    }
                    if (submission.cf_bp_step_form_mapping.cf_bp_steps.IsDeleted || !submission.cf_bp_step_form_mapping.form_id.HasValue)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormNotFound);
                    }
                    var formId = submission.cf_bp_step_form_mapping.form_id.Value;
                    var bp = _BusinessRepo.GetBusinessProcessByFormId(formId);
                    if (bp == null || bp.is_deleted == 1)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BizProcNotFoundById);
                    }
                    
                    var identity = User.Identity as ObnevioIdentity;
                    if (!submission.IsAnonymousDraft && (identity == null || submission.cf_user_snapshot?.user_id != identity.UserId))
                    {
                        FormsAuditEventFactory.DraftViewDetail(
                            HttpContext.Request.UserAgent, User.Identity, submission.submission_id, submission.draft_name, bp.bp_id, bp.name
                        ).RecordFailure(FormsErrorCode.DraftOfAnotherUser);
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DraftOfAnotherUser);
                    }

                    if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormSubmitter,
                            bp.bp_id))
                    {
                        FormsAuditEventFactory.DraftViewDetail(
                            HttpContext.Request.UserAgent, User.Identity, submission.submission_id, submission.draft_name, bp.bp_id, bp.name
                        ).RecordFailure(FormsErrorCode.DraftOfAnotherUser);
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DraftOfAnotherUser);
                    }

                    FormsAuditEventFactory.DraftViewDetail(
                        HttpContext.Request.UserAgent, User.Identity, submission.submission_id, submission.draft_name, bp.bp_id, bp.name
                    ).Record();
                    
                    if (submission.cf_bp_step_form_mapping.cf_forms.form_type == FormType.ModernForm)
                    {
                        var model = new ModernFormRendererModel(formId);
                        model.RetrieveFormInfoFromReadOnlyDraft(submissionid);
                        ViewBag.Title = Resources.STR_VIEW_DRAFT_TITLE + " | " + Resources.STR_QUARAZO;
                        return View("~/Views/ModernForm/ModernFormRenderer.cshtml", model);
                       
                    }
                    else
                    {
                        return PartialView("ResumeSubmission", new ResumeSubmission(formId, submissionid, Url));
                    }
                }
                
            }
            catch (Exception e)
            {
                HttpContext.Response.ClearContent();
                var errorModel = new Error(e.Message, "", isFromViewDraftPage: true);
                return View("Error", errorModel);
            }
        }

        [HttpPost]
        public ActionResult RetainSubmission(FormCollection collection)
        {
            var jsonData = collection["RetainFormInfo"];

            var queryValues = new RouteValueDictionary();
            if (!string.IsNullOrEmpty(jsonData) && jsonData.ToLower() == "true")
            {
                TempData["UserRetainedData"] = collection;

                var originalquery = collection["RetainFormQuery"];
                if (!string.IsNullOrEmpty(originalquery))
                {
                    var reqvalues = HttpUtility.ParseQueryString(originalquery);

                    foreach (var key in reqvalues)
                    {
                        queryValues[(string)key] = reqvalues[(string)key];
                    }
                }

                var resumeId = collection["routingResumeId"];
                var isFormid = int.TryParse(collection["formid"], out var formId);
                if (!string.IsNullOrEmpty(resumeId))
                {
                    queryValues["routingResumeId"] = resumeId;
                    return RedirectToAction("AVSubmission", "Form", queryValues);
                }
                if (isFormid)
                {
                    var bpData = cf_business_processes.GetBusinessProcessByFormId(FormsAppContext.Current, formId);
                    if (bpData != null)
                    {
                        if (collection["RetainFormNewPath"]?.ToLower() == "true")
                        {
                            queryValues["bpId"] = bpData.bp_id;
                            return RedirectToAction("TriggerForm", "Form", queryValues);
                        }

                        var subId = int.TryParse(collection["submissionId"], out var submissionId);
                        if (subId && submissionId > 0)
                        {
                            queryValues["formId"] = formId;
                            queryValues["submissionid"] = submissionId;
                            return RedirectToAction("Resume", "Form", queryValues);
                        }
                        else
                        {
                            queryValues["FriendlyName"] = bpData.friendly_bp_id_col;
                            return RedirectToAction("CheckFriendlyName", "Form", queryValues);
                        }
                    }
                }
                TempData.Remove("UserRetainedData");
            }
            var errormodel = new Error(
              Resources.STR_INVALID_RETAIN_FORM_REQUEST, "", isFromViewDraftPage: true);
            return View("Error", errormodel);
        }

        private LFFormsException GenerateLookupError(Exception ex)
        {
            if (ex is LFFormsException)
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, ex);
            }
            else
            {
                FormsLoggingService.Current.HandleError(FormsAppContext.Current,
                    LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.LookUpFailed));
            }
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.LookUpFailed);
        }

        [HttpPost]
        public ContentResult PrePopulate(string fieldId, int formId, string uniqueid)
        {
            try
            {
                string prePopulateResult = null;
                var fieldIdInt = int.Parse(fieldId);

                if(GlobalVariables.EnableRoutingLookupProxy)
                {
                    prePopulateResult = new FormsModel.SharedContracts.LookupServiceProxy().PrePopulate(formId, fieldIdInt);
                }
                else
                {
                    prePopulateResult = new LookupServiceProvider(formId, FormsAppContext.Current.GetPersistenceContext()).PrePopulate(fieldIdInt);
                }
                
                return JsonContent(prePopulateResult);
            }
            catch (Exception ex)
            {
                throw GenerateLookupError(ex);
            }
        }

        [HttpPost]
        public ContentResult AutoPopulate(int formId, string uniqueid, int storeNum)
        {
        try
            {
                var globalLicenseFeatures = GlobalLicenseFeatures;
                if (!globalLicenseFeatures.HasFeature(FeatureList.FormsAdvancedLookup))
                {
                    return JsonContent("");
                }
                var sessionData = SessionVariables.Get(uniqueid, ObnevioIdentity.CreateCommonIdentity(HttpContext.User));

                var formDataSet = sessionData.FormDataValues.GetValue(uniqueid);
                if (formDataSet == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.DataSetLost);
                }
                var formMode = formDataSet.FormMode;
                if(formDataSet.formid != formId){
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Custom, "FormId is invalid");
                }
                string username = HttpContext.User.Identity.Name;
                if(formDataSet.userConnectedSid != null) {   
                    var user = cf_users.GetSingleUserBySid(FormsAppContext.Current, formDataSet.userConnectedSid);
                    if(user != null){         
                        username = user.username;
                    }
                }
                var isEditing = formMode == FormMode.Update;
                List<FieldPopulation> populationList = null;

                if (GlobalVariables.EnableRoutingLookupProxy)
                {
                    populationList = new FormsModel.SharedContracts.LookupServiceProxy().AutoPopulate(formId, username, isEditing);
                }
                else
                {
                    populationList = new LookupServiceProvider(formId, FormsAppContext.Current.GetPersistenceContext()).AutoPopulate();
                }
                
                if (populationList.Count == 0)
                {
                    return JsonContent("");
                }

                var readonlyfields = formDataSet.readonlyFields;
               
                var repoPopulateFieldList = populationList.Where(p => p.RepeatPopulation);
                foreach (var repoField in repoPopulateFieldList.ToList())
                {
                    readonlyfields[repoField.FieldId.ToString()].AddValues(repoField.FieldValues.ToArray(), false);
                }

                ILookUpRuleRepository ruleRepo = new Forms.Persistence.EntityFramework.Repositories.LookUpRuleRepository(FormsAppContext.Current);
                var rulesType = ruleRepo.GetLookUpRulesByFormId(formId, false);
                var dropDownLookupFieldTargets = new HashSet<int>();
                if (_OptionRepo.validateNonReadonlyDropdown())
                {
                    dropDownLookupFieldTargets.UnionWith(rulesType.SelectMany(r => r.cf_lookup_populated_fields).Select(p => p.cf_fields)
                        .Where(f => f.cf_field_types.is_drop_down).Select(f => f.field_id));
                }

                var fields = FormsAppContext.Current.FormRepository.Find(formId).cf_fields;
                var populationFieldIds = fields.Where(f => f.readonly_value == true).Select(f => f.field_id).ToList();
              

                var colPopulationList = new List<FieldPopulation>();
                foreach (var fp in populationList)
                {
                    if (populationFieldIds.Contains(fp.FieldId) || fp.ExpandColTable) colPopulationList.Add(fp);
                }
                //If we need to populate
                if(colPopulationList.Count != 0){
                  

                    var editing = formMode != null && (formMode == FormMode.Update || formMode == FormMode.None);

                    var sessionTable = sessionData.LookupValues;
                    sessionTable.AddLookupValues(uniqueid, colPopulationList, storeNum, addselected: true, isResponsive: true, isEditing: editing);
                     
                }



                var serializer = new DataContractJsonSerializer(typeof(List<FieldPopulation>));
                var ms = new System.IO.MemoryStream();
                serializer.WriteObject(ms, populationList); ;
                ms.Position = 0;
                using (var sr = new System.IO.StreamReader(ms))
                {
                    return JsonContent(sr.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                throw GenerateLookupError(e);
            }
    }

}
}
