/*
 * Serves the application's main MVC pages: the desktop and mobile task inbox, submissions,
 * reports, manage, template listing, documentation and the direct-approval links sent to
 * approvers. Most page actions read the signed-in user's stored profile JSON and pass it to the
 * view through ViewBag, using "{}" when no profile row exists. Role checks either throw a forms
 * exception or return an error view before any page data is loaded. The direct-approval actions
 * decrypt the "m" query value, deserialize it as JSON into link data and hand it to
 * DirectApprovalModel, which performs or checks the approval.
 */
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using FormsResource.Properties;
using QuaraZo.Api;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Mvc;

namespace E_Forms.Controllers
{
  /// <summary>
  /// Page actions for the signed-in area; ForceDesktopPage, IsMobileUserAgent, _UserRepo and Error
  /// come from _MasterController.
  /// </summary>
  public class HomeController : _MasterController
  {
    public ActionResult MobileTasks()
    {
      ViewBag.currentView = "Inbox";

      // The hard cast throws InvalidCastException if the current identity is not an
      // ObnevioIdentity, so this action relies on the authentication setup supplying that type.
      ObnevioIdentity identity = (ObnevioIdentity)HttpContext.User.Identity;
      // The stub is built only so the WebApiContext given to UserServices below knows who is
      // calling.
      LfFormsUser currentLogonUserStub = new LfFormsUser(FormsAppContext.Current)
      {
        SID = identity.SID,
        TenantId = identity.TenantId,
        FullUserName = identity.Name
      };

      cf_user_profile profile = FormsAppContext.Current.UserRepository.GetUserProfileSettings(identity.UserId);
      if (profile != null)
      {
        ViewBag.mobileInboxSettings = profile.mobile_inbox_settings;
      }
      else
      {
        ViewBag.mobileInboxSettings = "{}";
      }

      //Get user grouping
      var bpIds = FormsAppContext.Current.UserRepository.Find(identity.UserId).cf_users_in_role.Where(r => r.cf_roles.lowered_role_name == "admin" || r.cf_roles.lowered_role_name == "system administrator" || r.cf_roles.lowered_role_name == "data admin").Select(s => s.bizprocess_applied);
      // Turns role-holding process ids into "id:true" pairs, for example ids 3 and 7 give
      // "3:true,7:true" and no ids give an empty string; the roles are matched on their lowered
      // names.
      ViewBag.BpAdminList = string.Join(":true,", bpIds) + (bpIds.Count() > 0 ? ":true" : "");

      UserServices usersServices = new UserServices(new WebApiContext(FormsAppContext.Current)
      {
        CurrentLogonUserStub = currentLogonUserStub
      }, "all", "", "none", "", "all", "name,id,description,yourAdminRights,yourMemberRights", "none", "", "hide");
      UserDC ret = usersServices.Get(identity.SID, "date_des");

      // The user data is serialized with DataContractJsonSerializer rather than Json.NET, and the
      // bytes are read back as UTF-8 so the view receives a ready JSON string.
      using (var ms = new MemoryStream())
      {
        var ser = new DataContractJsonSerializer(typeof(UserDC));
        ser.WriteObject(ms, ret);
        ViewBag.UserPoolData = Encoding.UTF8.GetString(ms.ToArray());
      }
      return View("Mobile/MobileInbox", new EmptyViewModel());
    }

    public ActionResult Inbox()
    {
      // Inbox is only an alias; Tasks may redirect again to MobileTasks for mobile browsers.
      return RedirectToAction("Tasks", "Home");
    }

    /// <summary>The signed-in user's submissions and drafts (the route "Home/MySubmissions").</summary>
    public ViewResult MySubmissions(string sortBy = "date_des", int page = 1, string filter = "")
    {
      return View(new Models.ViewModels.Form.MySubmissions(HttpContext.User.Identity.Name, sortBy, page, filter));
    }

    public ActionResult Tasks()
    {

      // A mobile user agent is sent to the mobile inbox unless the base controller reports that
      // the desktop page was forced.
      if (!ForceDesktopPage && IsMobileUserAgent)
      {
        return RedirectToAction("MobileTasks", "Home");
      }

      ViewBag.currentView = "Inbox";

      ObnevioIdentity identity = (ObnevioIdentity)HttpContext.User.Identity;
      cf_user_profile profile = FormsAppContext.Current.UserRepository.GetUserProfileSettings(identity.UserId);
      if (profile != null)
      {
        ViewBag.inboxSettings = profile.inbox_settings_json;
      }
      else
      {
        ViewBag.inboxSettings = "{}";
      }

      //Get user grouping
      var bpIds = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.Administrator, includeParticipantsGroup: false);
      var managerBpIds = LfFormsRolesServices.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.Manager, includeParticipantsGroup: false);
      // A null result gives an empty string, the same text as an empty id list; otherwise the
      // format matches MobileTasks, for example "5:true,9:true".
      ViewBag.BpAdminList = bpIds != null ? string.Join(":true,", bpIds) + (bpIds.Count() > 0 ? ":true" : "") : "";
      ViewBag.BpManagerList = managerBpIds != null ? string.Join(":true,", managerBpIds) + (managerBpIds.Count() > 0 ? ":true" : "") : "";

      // The grid load limit comes from the option repository and is handed to the inbox view.
      ViewBag.GridLoadLimit = FormsAppContext.Current.OptionRepository.GetGridLoadLimit();

      return View("Inbox", new EmptyViewModel());
    }

    public ViewResult Team()
    {
      ViewBag.currentView = "Team";
      return View(new EmptyViewModel());
    }

    public ViewResult StartProcess()
    {
      return View("StartProcess", new EmptyViewModel());
    }

    public ViewResult Reports()
    {

      // Participants are rejected with an exception instead of an error view; every other role
      // falls through to the reports page.
      if (LfFormsRoles.Current.IsParticipant(FormsAppContext.Current))
      {
        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_NOT_FORMS_ANALYSIS_ADMIN_ROLE);
      }
      else
      {
        ViewBag.currentView = "Reports";

        ObnevioIdentity identity = (ObnevioIdentity)HttpContext.User.Identity;
        cf_user_profile profile = FormsAppContext.Current.UserRepository.GetUserProfileSettings(identity.UserId);
        if (profile != null)
        {
          ViewBag.processmetricsSettings = profile.process_metrics_info;
        }
        else
        {
          ViewBag.processmetricsSettings = "{}";
        }
      }

      return View(new EmptyViewModel());
    }

    /// <summary>
    /// ValidateInput(false) turns off ASP.NET request validation for this action, so query values
    /// containing markup-like text are not rejected before it runs.
    /// </summary>
    [ValidateInput(false)]
    public ActionResult Manage(int page = 1, string opt = "all", int pageSize = 50, string filter = "", string sortua = "date_des", int bpid = -1)
    {
      ViewBag.currentView = "Manage";

      if (LfFormsRoles.Current.IsParticipant(FormsAppContext.Current))
      {
        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_ANALYSIS_MANAGE_ROLE);
      }

      ObnevioIdentity identity = (ObnevioIdentity)HttpContext.User.Identity;
      string sid = identity.SID;

      // Failure to read the configured email sender is not fatal; the page is shown with an empty
      // default sender.
      try
      {
        ViewBag.DefaultSender = FormsCustomConfigManager.GetEmailSender(FormsAppContext.Current);
      }
      catch (Exception)
      {
        ViewBag.DefaultSender = "";
      }

      EmptyViewModel model = new EmptyViewModel();


      ViewBag.Sort = this._UserRepo.GetManageSortBy(sid);
      ViewBag.SID = sid;

      cf_user_profile profile = FormsAppContext.Current.UserRepository.GetUserProfileSettings(identity.UserId);
      if (profile != null)
      {
        ViewBag.processmetricsSettings = profile.process_metrics_info;
        ViewBag.manageSettings = profile.manage_sortby;
      }
      else
      {
        ViewBag.processmetricsSettings = "{}";
        ViewBag.manageSettings = "{}";
      }

      return View(model);
    }

    public ViewResult ProcessMonitoring()
    {
      return View("ProcessMonitoring", new EmptyViewModel());
    }

    public ActionResult GetCustomTemplates(string q)
    {
      // An empty q lists only template files whose names start with an underscore; any other
      // value, null included, lists every XML file in the folder.
      var searchString = q == string.Empty ? "_*.xml" : "*.xml";
      var files = Directory.GetFiles(Server.MapPath("~/Template/"), searchString, SearchOption.TopDirectoryOnly)
                           .Select(Path.GetFileNameWithoutExtension).ToArray();

      List<object> obj = new List<object>();
      foreach (var item in files)
      {
        // These two names are skipped because fixed entries for them are inserted below, which
        // would otherwise show them twice.
        if (item != "_FormOnly" && item != "_ApprovalProcess")
        {
          var data = new { img = "custom-template.png", desc = "", pName = item, pTemplate = item };
          obj.Add(data);
        }
      }

      // Inserting at indices 0, 1 and 2 in turn puts the three built-in choices first, ahead of
      // the file-based templates; for q="" and files _FormOnly, _Foo and Bar, the result is the
      // three built-ins followed by _Foo.
      obj.Insert(0, new { img = "FormSubmission.png", desc = Resources.STR_START_FORM_ONLY_DESC, pName = Resources.STR_START_FORM_ONLY, pTemplate = "_FormOnly" });
      obj.Insert(1, new { img = "FormApproval.png", desc = Resources.STR_START_APPROVAL_DESC, pName = Resources.STR_START_APPROVAL, pTemplate = "_ApprovalProcess" });
      obj.Insert(2, new { img = "BlankProcess.png", desc = Resources.STR_BLANK_BP_DESC, pName = Resources.STR_CUSTOM, pTemplate = "" });

      // MVC refuses JSON responses to GET requests unless AllowGet is passed.
      return Json(obj, JsonRequestBehavior.AllowGet);
    }

    public PartialViewResult _LogOnPartial(bool SettingActive, bool MobileLayout = false)
    {
      EmptyViewModel model = new EmptyViewModel();
      ViewBag.SettingActive = SettingActive;
      ViewBag.MobileLayout = MobileLayout;
      return PartialView("_LogOnPartial", model);
    }

    public PartialViewResult _MainNav(string type, object model = null)
    {
      // Anything that is not a BaseViewModel, including null, is replaced with an empty model; the
      // type argument does not affect the result.
      if (!(model is BaseViewModel))
      {
        model = new EmptyViewModel();
      }
      return PartialView("_MainNav", model);
    }

    public ViewResult Error404()
    {
      return Error("404");
    }

    public ViewResult BrowserNotSupported()
    {
      return View();
    }

    public ViewResult Blank()
    {
      return View("Blank", new EmptyViewModel());
    }

    public ViewResult UiRouterPOC()
    {
      return View();
    }

    [LogActionFilter(CacheProfile = "StaticPage", VaryByParam = "*")]
    public ViewResult About()
    {
      ViewBag.About = true;
      return View();
    }

    [LogActionFilter(CacheProfile = "StaticPage", VaryByParam = "*")]
    public ViewResult Loading()
    {
      return View();
    }

    public ViewResult FormulaWebPortal()
    {
      return View("WebPortal", new EmptyViewModel());
    }

    public ViewResult Documentation(int bpId)
    {
      // Documentation is shown only to administrators of the requested process; others receive the
      // 403 error view.
      if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Administrator, bpId, TenantScope.CurrentUser))
      {
        Documentation doc = new Documentation(bpId);
        return View(doc);
      }
      else
      {
        return this.Error("403");
      }
    }

    public ViewResult ExpiredAccountDraftSaved(string loc)
    {
      ViewBag.draftLocation = loc;
      return View("ExpiredAccountDraftSaved");
    }

    #region direct approval page

    public ViewResult DirectApproval(string routingResumeId, string m)
    {
      try
      {

        // The m value is the encrypted link payload; decryption and JSON parsing failures both
        // land in the catch below.
        var linkDataString = LFEncryptionProvider.Decrypt(m);

        var approvalData = JsonConvert.DeserializeObject<DirectApprovalLinkData>(linkDataString);


        DirectApprovalModel result = new DirectApprovalModel(routingResumeId, m, approvalData);
        // CheckDataAndPerform sets the model's outcome before the view renders it.
        result.CheckDataAndPerform();
        return View("DirectApproval", result);
      }
      catch (Exception ex)
      {
        // Any failure is logged with the retry error code, and the user still gets the
        // DirectApproval view with a general error response instead of an exception page.
        FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(ex, FormsErrorCode.E_DIRECT_APPROVAL_FAIL_RETRY));

        DirectApprovalModel result = new DirectApprovalModel();

        result.TypeOfResponse = DirectApprovalTypeResponse.GeneralError;

        return View("DirectApproval", result);
      }
    }

    public ActionResult DirectApprovalCheckStatus(string routingResumeId, string m)
    {
      // Both the try and catch paths assign status, so the JSON always reports a value.
      bool status;

      string content = string.Empty;
      string contentError = string.Empty;

      try
      {
        var linkDataString = LFEncryptionProvider.Decrypt(m);

        var approvalData = JsonConvert.DeserializeObject<DirectApprovalLinkData>(linkDataString);

        DirectApprovalModel result = new DirectApprovalModel(routingResumeId, m, approvalData);
        status = result.CheckApprovalStatus();
        // Content is filled only when the approval is already processed, formatting the action
        // name into the resource string; otherwise it stays empty.
        content = status ? string.Format(FormsResource.Properties.Resources.STR_DIRECT_APPROVAL_STATUS_PROCESSED, result.ActionName) : string.Empty;
      }
      catch (Exception ex)
      {
        status = false;
        // Errors are returned as the exception message in contentError with status false, rather
        // than as an HTTP error.
        contentError = ex.Message;
      }

      return Json(new { status = status, content = content, contentError = contentError }, JsonRequestBehavior.AllowGet);

    }

    #endregion
  }
}
