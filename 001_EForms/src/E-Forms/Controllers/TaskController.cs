/*
 * Serves bulk actions on tasks that are identified by resume ids: claim, release, edit priority,
 * edit due date, rename drafts, reassign, resend notifications and direct approval. Most actions
 * split a comma-separated id string into trimmed, distinct ids and produce one BulkActionResultDC
 * per id, recording failures instead of throwing. BulkActionWrapper then turns that list into a
 * JSON response. When audit logging is on, the priority, due-date and reassign actions snapshot
 * the old task values before acting, and AuditTaskBulkAction turns the snapshots and the results
 * into audit events. Some actions work in batches of 200, while reassign and resend run ids in
 * parallel through DEPRICATED_DoBulkAction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Script.Serialization;
using E_Forms.WebApi.InternalObjects;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.DataContracts.RequestContracts;
using QuaraZo.SharedServices.QueryServices;
using FormsModel.DomainServices;
using WebCommonCtrls;

namespace E_Forms.WebApi.Version1.Controllers
{
  public class TaskController : MainController
  {
    /// <summary>
    /// Stays null until the property below is first read.
    /// </summary>
    private IWorkerInstanceToResumeRepository workerInstanceToResumeRepository;
    protected IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository
    {
      get
      {
        // Built once per controller instance against the app context and reused afterwards; only
        // AuditTaskBulkAction reads it, to reload task rows by resume id.
        if (this.workerInstanceToResumeRepository == null)
          this.workerInstanceToResumeRepository = (IWorkerInstanceToResumeRepository) new WorkerInstanceToResumeRepository(this._WebApiContext.AppContext);
        return this.workerInstanceToResumeRepository;
      }
    }

    /// <summary>
    /// Only delegates to the base class; nothing extra is set up for this controller.
    /// </summary>
    protected override void Initialize(HttpControllerContext controllerContext)
    {
      base.Initialize(controllerContext);
    }

    [HttpPost]
    [ActionName("ClaimTasks")]
    public HttpResponseMessage ClaimTasks([FromBody] SimpleDC resumeIds)
    {
      BulkActionService bulkActionService = new BulkActionService(this._WebApiContext);
      // Trimming runs before Distinct, so "a, b,a" becomes "a","b". An empty string still yields
      // one empty id, which is passed to the service like any other.
      IEnumerable<string> source = ((IEnumerable<string>) resumeIds.String.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      // Each id gets its own result; catching here lets the remaining ids go on after one fails.
      return bulkActionService.DoBulkAction(source, (Func<IWebApiContext, string, BulkActionResultDC>) ((webApiContext, resumeId) =>
      {
        try
        {
          new E_Forms.WebApi.Version1.QueryServices.TaskServices(webApiContext).ClaimTask(resumeId, (string) null);
          return new BulkActionResultDC(resumeId, (Exception) null, false);
        }
        catch (Exception ex)
        {
          // The stored exception marks this id as failed when BulkActionWrapper counts results.
          return new BulkActionResultDC(resumeId, ex, false);
        }
      }));
    }

    [HttpPost]
    [ActionName("ReleaseTasks")]
    public HttpResponseMessage ReleaseTasks([FromBody] TaskController.ReleaseTaskParams dc)
    {
      BulkActionService bulkActionService = new BulkActionService(this._WebApiContext);
      // ResumeIds is bound from the JSON member "string", as ReleaseTaskParams declares.
      IEnumerable<string> source = ((IEnumerable<string>) dc.ResumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      return bulkActionService.DoBulkAction(source, (Func<IWebApiContext, string, BulkActionResultDC>) ((webApiContext, resumeId) =>
      {
        try
        {
          // The same KeepDraft flag applies to every id in the request.
          new E_Forms.WebApi.Version1.QueryServices.TaskServices(webApiContext).ReleaseTask(resumeId, dc.KeepDraft, (string) null);
          return new BulkActionResultDC(resumeId, (Exception) null, false);
        }
        catch (Exception ex)
        {
          return new BulkActionResultDC(resumeId, ex, false);
        }
      }));
    }

    [HttpPost]
    [ActionName("EditTaskPriority")]
    public HttpResponseMessage EditTaskPriority([FromBody] TaskController.EditPriorityParams priorityParams)
    {
      IEnumerable<string> strings = ((IEnumerable<string>) priorityParams.resumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      BulkActionParams bulkParams = new BulkActionParams() { priority = priorityParams.priority };
      E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
      // The notification check runs once and its result is shared by every batch, not repeated per
      // id.
      bool isNotificationSet = new NotificationService().CheckNotificationService();
      AuditTaskActionModel auditTaskActionModel = new AuditTaskActionModel();
      List<AuditTaskActionModel> oldTaskActionList = new List<AuditTaskActionModel>();
      // The old values must be read before any edit runs, or the snapshot would already hold the
      // new priority and the audit change would show no difference.
      if (FormsAuditingService.Current.AuditEventLoggerEnabled)
      {
        // The raw byte from the request is cast directly to AuditTaskPriority; it becomes the
        // "new" side of every audit change.
        auditTaskActionModel.Priority = (AuditTaskPriority) priorityParams.priority;
        oldTaskActionList = taskServices.GetAuditTaskActionModelsByResumeIds(strings);
      }
      BulkActionResultDCList results = new BulkActionResultDCList();
      // num1 is the batch size and num2 the offset already handled. With 450 ids the batches are
      // 200, 200 and 50, and then Skip(600) yields nothing, which ends the loop.
      int num1 = 200;
      int num2 = 0;
      for (IEnumerable<string> resumeIds = strings.Take<string>(num1); resumeIds.Count<string>() > 0; resumeIds = strings.Skip<string>(num2).Take<string>(num1))
      {
        BulkActionResultDCList collection = taskServices.EditTaskAttr(resumeIds, TaskControllerBulkAction.EditPriority, bulkParams, isNotificationSet);
        results.AddRange((IEnumerable<BulkActionResultDC>) collection);
        // The offset must advance after each batch, or the loop would resend the same ids forever.
        num2 += num1;
      }
      // Audit runs after all batches so it can split ids by their actual success or failure.
      this.AuditTaskBulkAction(results, TaskControllerBulkAction.EditPriority, auditTaskActionModel, oldTaskActionList);
      return this.BulkActionWrapper(results);
    }

    [HttpPost]
    [ActionName("RenameDraft")]
    public HttpResponseMessage RenameDraft([FromBody] TaskController.RenameDraftParams p)
    {
      IEnumerable<int> submissionIds = p.submissionIds;
      string draftName = p.draftName;
      E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
      BulkActionResultDCList results = new BulkActionResultDCList();
      int num1 = 200;
      int num2 = 0;
      // Submission ids are sent in batches of 200 with one shared draft name; this action writes
      // no audit events.
      for (IEnumerable<int> submissionIds1 = submissionIds.Take<int>(num1); submissionIds1.Count<int>() > 0; submissionIds1 = submissionIds.Skip<int>(num2).Take<int>(num1))
      {
        BulkActionResultDCList collection = taskServices.EditDraftName(submissionIds1, draftName);
        results.AddRange((IEnumerable<BulkActionResultDC>) collection);
        num2 += num1;
      }
      return this.BulkActionWrapper(results);
    }

    [HttpPost]
    [ActionName("EditTaskDueDate")]
    public HttpResponseMessage EditTaskDueDate([FromBody] TaskController.EditDueDateTaskParams p)
    {
      IEnumerable<string> strings = ((IEnumerable<string>) p.resumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      BulkActionParams bulkParams = new BulkActionParams();
      bulkParams.dueDate = p.dueDate;
      // The logged-on user's time zone id travels with the raw due-date string to the edit
      // service.
      bulkParams.timeZone = this._WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
      E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
      bool isNotificationSet = new NotificationService().CheckNotificationService();
      BulkActionResultDCList results = new BulkActionResultDCList();
      int num1 = 200;
      int num2 = 0;
      AuditTaskActionModel auditTaskActionModel = new AuditTaskActionModel();
      List<AuditTaskActionModel> oldTaskActionList = new List<AuditTaskActionModel>();
      if (FormsAuditingService.Current.AuditEventLoggerEnabled)
      {
        // An unparsable date leaves the audit DueDate null. Otherwise the parsed local time is
        // converted from the user's zone to UTC, so 09:00 in a UTC+2 zone is recorded as 07:00
        // UTC.
        DateTime? nullable = new DueDateCalculator().ParseDueDate(p.dueDate);
        auditTaskActionModel.DueDate = nullable.HasValue ? new DateTimeOffset?((DateTimeOffset) TimeZoneInfo.ConvertTimeBySystemTimeZoneId(nullable.Value, bulkParams.timeZone, "UTC")) : new DateTimeOffset?();
        oldTaskActionList = taskServices.GetAuditTaskActionModelsByResumeIds(strings);
      }
      for (IEnumerable<string> resumeIds = strings.Take<string>(num1); resumeIds.Count<string>() > 0; resumeIds = strings.Skip<string>(num2).Take<string>(num1))
      {
        BulkActionResultDCList collection = taskServices.EditTaskAttr(resumeIds, TaskControllerBulkAction.EditDueDate, bulkParams, isNotificationSet);
        results.AddRange((IEnumerable<BulkActionResultDC>) collection);
        num2 += num1;
      }
      this.AuditTaskBulkAction(results, TaskControllerBulkAction.EditDueDate, auditTaskActionModel, oldTaskActionList);
      return this.BulkActionWrapper(results);
    }

    /// <summary>
    /// Builds the audit events for one bulk call: one event for the successful ids, and one failure
    /// event for ids that failed with ResumeNotConsumed.
    /// </summary>
    private void AuditTaskBulkAction(
      BulkActionResultDCList results,
      TaskControllerBulkAction action,
      AuditTaskActionModel newTaskAction,
      List<AuditTaskActionModel> oldTaskActionList,
      string comment = null)
    {
      // Callers only take snapshots when this same flag is on, so both sides agree on whether
      // auditing happens.
      if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
        return;
      // Keyed by resume GUID, this holds the successful changes; the dictionary below holds the
      // ResumeNotConsumed failures. ContainsKey checks keep one entry per GUID.
      Dictionary<Guid, AuditTaskActionChangesModel> dictionary1 = new Dictionary<Guid, AuditTaskActionChangesModel>();
      Dictionary<Guid, AuditTaskActionChangesModel> dictionary2 = new Dictionary<Guid, AuditTaskActionChangesModel>();
      using (List<BulkActionResultDC>.Enumerator enumerator = ((List<BulkActionResultDC>) results).GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          BulkActionResultDC current = enumerator.Current;
          Guid result;
          // Results whose resume id does not parse as a GUID are left out of every audit event.
          if (Guid.TryParse(current.resumeId, out result))
          {
            if (current.isSuccess)
            {
              // The row is reloaded to get the instance, step and task names that the results do
              // not carry.
              cf_bp_worker_instnc_to_resume byEntityKey = this.WorkerInstanceToResumeRepository.Find((object) current.resumeId);
              AuditTaskActionModel auditTaskActionModel = oldTaskActionList.Find((Predicate<AuditTaskActionModel>) (t => t.ResumeId == current.resumeId));
              cf_bp_main_instances cfBpMainInstances = byEntityKey?.cf_bp_worker_instances?.cf_bp_main_instances;
              // The id is skipped if its row, its main instance or its old snapshot is missing.
              if (byEntityKey != null && cfBpMainInstances != null && auditTaskActionModel != (AuditTaskActionModel) null && !dictionary1.ContainsKey(result))
              {
                AuditTaskActionChangesModel actionChangesModel = new AuditTaskActionChangesModel()
                {
                  InstanceId = new int?(cfBpMainInstances.bp_instance_id),
                  InstanceName = cfBpMainInstances.title,
                  StepId = new int?(byEntityKey.step_id),
                  StepName = byEntityKey.cf_bp_worker_instances?.cf_bp_steps?.name,
                  ResumeId = result,
                  TaskName = byEntityKey.step_name
                };
                // Each entry pairs its own old snapshot with the single newTaskAction object
                // shared by all entries.
                actionChangesModel.TaskActionChanges = new Obnevio.AuditTrail.Models.Change<AuditTaskActionModel>(auditTaskActionModel, newTaskAction);
                dictionary1.Add(result, actionChangesModel);
              }
            }
            else if (current._Exception != null && current._Exception is LFFormsException && ((LFFormsException) current._Exception).GetErrorCode().Equals((object) FormsErrorCode.ResumeNotConsumed))
            {
              // Only LFFormsException failures with code ResumeNotConsumed reach here; other
              // failures are not audited. No old snapshot or change pair is attached.
              cf_bp_worker_instnc_to_resume byEntityKey = this.WorkerInstanceToResumeRepository.Find((object) current.resumeId);
              cf_bp_main_instances cfBpMainInstances = byEntityKey?.cf_bp_worker_instances?.cf_bp_main_instances;
              if (byEntityKey != null && cfBpMainInstances != null && !dictionary2.ContainsKey(result))
              {
                AuditTaskActionChangesModel actionChangesModel = new AuditTaskActionChangesModel()
                {
                  InstanceId = new int?(cfBpMainInstances.bp_instance_id),
                  InstanceName = cfBpMainInstances.title,
                  StepId = new int?(byEntityKey.step_id),
                  StepName = byEntityKey.cf_bp_worker_instances?.cf_bp_steps?.name,
                  ResumeId = result,
                  TaskName = byEntityKey.step_name
                };
                dictionary2.Add(result, actionChangesModel);
              }
            }
          }
        }
      }
      // One operation id is shared by the success and failure events of this call, so the two can
      // be correlated.
      Guid HttpOperationId = Guid.NewGuid();
      // Only EditDueDate, EditPriority and Reassign produce events; any other action value records
      // nothing.
      if (dictionary1.Count > 0)
      {
        if (action == TaskControllerBulkAction.EditDueDate)
          FormsAuditEventFactory.TaskEditDueDateBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary1, HttpOperationId).Record();
        else if (action == TaskControllerBulkAction.EditPriority)
          FormsAuditEventFactory.TaskEditPriorityBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary1, HttpOperationId).Record();
        else if (action == TaskControllerBulkAction.Reassign)
          FormsAuditEventFactory.TaskReassignBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary1, comment, HttpOperationId).Record();
      }
      // Failures are written with RecordFailure and the ResumeNotConsumed code instead of Record.
      if (dictionary2.Count <= 0)
        return;
      if (action == TaskControllerBulkAction.EditDueDate)
        FormsAuditEventFactory.TaskEditDueDateBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary2, HttpOperationId).RecordFailure(FormsErrorCode.ResumeNotConsumed);
      else if (action == TaskControllerBulkAction.EditPriority)
        FormsAuditEventFactory.TaskEditPriorityBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary2, HttpOperationId).RecordFailure(FormsErrorCode.ResumeNotConsumed);
      else if (action == TaskControllerBulkAction.Reassign)
        FormsAuditEventFactory.TaskReassignBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, (IReadOnlyDictionary<Guid, AuditTaskActionChangesModel>) dictionary2, comment, HttpOperationId).RecordFailure(FormsErrorCode.ResumeNotConsumed);
    }

    [HttpPost]
    [ActionName("ReassignTask")]
    public HttpResponseMessage ReassignTask([FromBody] TaskController.ReassignTaskParams p)
    {
      IEnumerable<string> strings = ((IEnumerable<string>) p.resumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      BulkActionParams bulkParams = new BulkActionParams();
      bulkParams.comment = p.Comment;
      bulkParams.approversDC = p.approvers;
      // A missing keepDraft (null) is treated as false.
      bulkParams.keepDraft = p.keepDraft.HasValue && p.keepDraft.Value;
      AuditTaskActionModel auditTaskActionModel = new AuditTaskActionModel();
      List<AuditTaskActionModel> oldTaskActionList = new List<AuditTaskActionModel>();
      if (FormsAuditingService.Current.AuditEventLoggerEnabled)
      {
        E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
        // For reassignment, the "new" audit value is the approver info built from the requested
        // approvers.
        auditTaskActionModel = taskServices.GetAuditTaskActionApproverInfoByApproversDC(p.approvers);
        oldTaskActionList = taskServices.GetAuditTaskActionModelsByResumeIds(strings);
      }
      // Reassign uses the parallel path with no batching, so the whole id list is processed in one
      // call.
      BulkActionResultDCList results = this.DEPRICATED_DoBulkAction(strings, TaskControllerBulkAction.Reassign, bulkParams);
      this.AuditTaskBulkAction(results, TaskControllerBulkAction.Reassign, auditTaskActionModel, oldTaskActionList, p.Comment);
      return this.BulkActionWrapper(results);
    }

    [HttpPost]
    [ActionName("ResendEmailNotification")]
    public HttpResponseMessage ResendEmailNotification(
      [FromBody] TaskController.ResendEmailNotificationParams p)
    {
      IEnumerable<string> resumeIdArray = ((IEnumerable<string>) p.resumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>();
      // Resend passes no BulkActionParams and is never audited.
      return this.BulkActionWrapper(this.DEPRICATED_DoBulkAction(resumeIdArray, TaskControllerBulkAction.ResendEmailNotification));
    }

    [HttpPost]
    [ActionName("PreDirectApproval")]
    public HttpResponseMessage PreDirectApproval(
      [FromBody] DirectApprovalDC request)
    {
      List<string> list = ((IEnumerable<string>) request.ResumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>().ToList<string>();
      E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
      BulkActionResultDCList results = new BulkActionResultDCList();
      // The current user's drafts, looked up by SID, are handed to the service together with the
      // full id list.
      IEnumerable<cf_form_submissions> drafts = this._WebApiContext.UserRepository.GetDrafts(this._WebApiContext.CurrentLogonUserStub.SID);
      BulkActionResultDCList actionResultDcList = taskServices.PreDirectApproval(list, drafts, request.Action);
      results.AddRange((IEnumerable<BulkActionResultDC>) actionResultDcList);
      return this.BulkActionWrapper(results);
    }

    [HttpPost]
    [ActionName("DirectApproval")]
    public HttpResponseMessage DirectApproval(
      [FromBody] DirectApprovalDC request)
    {
      List<string> list = ((IEnumerable<string>) request.ResumeIds.Split(',')).Select<string, string>((Func<string, string>) (s => s.Trim())).Distinct<string>().ToList<string>();
      E_Forms.WebApi.Version1.QueryServices.TaskServices taskServices = new E_Forms.WebApi.Version1.QueryServices.TaskServices(this._WebApiContext);
      BulkActionResultDCList results = new BulkActionResultDCList();
      // The client IP taken from the current request is passed to the approval service.
      BulkActionResultDCList actionResultDcList = taskServices.DirectApproval(list, request.Action, null, GetHostHelper.GetIp(HttpContext.Current.Request), false);
      results.AddRange((IEnumerable<BulkActionResultDC>) actionResultDcList);
      return this.BulkActionWrapper(results);
    }

    /// <summary>
    /// Counts ids that succeeded (null exception) and ids that failed. If at least one succeeded,
    /// the response is 200 even when others failed. If none succeeded and exactly one failed, that
    /// exception is rethrown so the normal error pipeline handles it. Otherwise the response is
    /// 400. With three ids, one success and two failures give 200 with all three results. An empty
    /// list gives 400 with an empty JSON array.
    /// </summary>
    private HttpResponseMessage BulkActionWrapper(
      BulkActionResultDCList results)
    {
      int num1 = 0;
      int num2 = 0;
      Exception exception = (Exception) null;
      foreach (BulkActionResultDC result in (List<BulkActionResultDC>) results)
      {
        if (result._Exception != null)
        {
          // Only the first exception is kept; it is rethrown only when it is the sole result.
          if (exception == null)
            exception = result._Exception;
          ++num2;
        }
        else
          ++num1;
      }
      HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      if (num1 == 0)
      {
        if (num2 == 1 && exception != null)
          throw exception;
        response.StatusCode = System.Net.HttpStatusCode.BadRequest;
      }
      BulkActionResultDCList actionResultDcList = new BulkActionResultDCList();
      foreach (BulkActionResultDC actionResultDc in (List<BulkActionResultDC>) results)
        ((List<BulkActionResultDC>) actionResultDcList).Add(actionResultDc);
      // Results are serialized as UTF-8 JSON in the order held by the list.
      response.Content = (HttpContent) new StringContent(new JavaScriptSerializer().Serialize((object) actionResultDcList), Encoding.UTF8, "application/json");
      return response;
    }

    /// <summary>
    /// Runs up to 16 ids at once. Each id gets its own LFFormsEntities and GeneralEntityContext,
    /// disposed when that id finishes, so threads never share a database context; the logged-on
    /// user is copied from the request's context.
    /// </summary>
    private BulkActionResultDCList DEPRICATED_DoBulkAction(
      IEnumerable<string> resumeIdArray,
      TaskControllerBulkAction bulkAction,
      BulkActionParams bulkParams = null)
    {
      ConcurrentBag<BulkActionResultDC> results = new ConcurrentBag<BulkActionResultDC>();
      // Parallel.ForEach worker threads may not carry HttpContext.Current, so it is captured here
      // and set again inside each iteration for the services that read it.
      HttpContext sharedContext = HttpContext.Current;
      System.Threading.Tasks.Parallel.ForEach<string>(resumeIdArray, new ParallelOptions()
      {
        MaxDegreeOfParallelism = 16
      }, (resumeId => {
        using (var lfFormsEntities = new LFFormsEntities())
        {
          using (var generalEntityContext = new GeneralEntityContext((IFormsEntities)lfFormsEntities))
          {
            HttpContext.Current = sharedContext;
            var taskServices = 
              new E_Forms.WebApi.Version1.QueryServices.TaskServices(
                  (IWebApiContext)new WebApiContext(
                      (IEntityContext)generalEntityContext)
                  {
                    CurrentLogonUserStub = this._WebApiContext.CurrentLogonUserStub
                  });
            try
            {
              // Each id is tried up to three times. An exception whose exact type is
              // LFFormsException is rethrown at once, since GetType is compared exactly and
              // subclasses are still retried. Two transient failures followed by a success end as
              // a success.
              int index = 0;
              while (index < 3)
              {
                try
                {
                  switch (bulkAction)
                  {
                    case TaskControllerBulkAction.Claim:
                      taskServices.ClaimTask(resumeId, (string) null);
                      break;
                    case TaskControllerBulkAction.Release:
                      // Release tolerates null params and then uses keepDraft false.
                      taskServices.ReleaseTask(resumeId, bulkParams != null && bulkParams.keepDraft, (string) null);
                      break;
                    case TaskControllerBulkAction.EditPriority:
                    case TaskControllerBulkAction.EditDueDate:
                      taskServices.EditTaskAttr(resumeId, bulkAction, bulkParams);
                      break;
                    case TaskControllerBulkAction.Reassign:
                      // Reassign dereferences bulkParams, so callers must pass non-null params for
                      // this action.
                      taskServices.ReassignTask(resumeId, bulkParams.approversDC, bulkParams.comment, bulkParams.keepDraft);
                      break;
                    case TaskControllerBulkAction.ResendEmailNotification:
                      taskServices.ResendEmailNotification(resumeId);
                      break;
                  }
                  // Leaves the retry loop after a successful call; the breaks inside the switch
                  // only leave the switch. An action value with no case makes no call and is
                  // reported as a success.
                  break;
                }
                catch (Exception ex)
                {
                  ++index;
                  if (index >= 3 || ex.GetType() == typeof (LFFormsException))
                    throw;
                }
              }
              results.Add(new BulkActionResultDC(resumeId, (Exception) null, false));
            }
            catch (Exception ex)
            {
              // The bag accepts adds from parallel threads; the order of results does not follow
              // the input order.
              results.Add(new BulkActionResultDC(resumeId, ex, false));
            }
          }
        }
      }));
      // Copies the bag into the list type that the wrapper and the audit method expect; the order
      // stays unspecified.
      BulkActionResultDCList actionResultDcList = new BulkActionResultDCList();
      foreach (BulkActionResultDC actionResultDc in results)
        ((List<BulkActionResultDC>) actionResultDcList).Add(actionResultDc);
      return actionResultDcList;
    }

    /// <summary>
    /// Binds the JSON members "type" and "qstrings" under the contract name "filterparam".
    /// </summary>
    [DataContract(Name = "filterparam", Namespace = "")]
    public class filterParams
    {
      [DataMember(Name = "type")]
      public string type;
      [DataMember(Name = "qstrings")]
      public string[] qstrings;
    }

    /// <summary>
    /// ResumeIds holds comma-separated resume ids from the JSON member "string"; KeepDraft defaults
    /// to false.
    /// </summary>
    [DataContract]
    public class ReleaseTaskParams
    {
      [DefaultValue("")]
      [DataMember(Name = "string")]
      public string ResumeIds;
      [DefaultValue(false)]
      [DataMember(Name = "keepDraft")]
      public bool KeepDraft;
    }

    /// <summary>
    /// priority is a single byte applied to every id and cast to AuditTaskPriority for audit.
    /// </summary>
    public class EditPriorityParams
    {
      [DefaultValue("")]
      public string resumeIds;
      [DefaultValue(0)]
      public byte priority;
    }

    /// <summary>
    /// Unlike the other parameter classes, ids here are integer submission ids given as a list, not
    /// a comma-separated string.
    /// </summary>
    public class RenameDraftParams
    {
      [DefaultValue(null)]
      public IEnumerable<int> submissionIds;
      [DefaultValue("")]
      public string draftName;
    }

    /// <summary>
    /// dueDate stays a raw string; DueDateCalculator parses it for the audit, and the edit service
    /// receives it unchanged.
    /// </summary>
    public class EditDueDateTaskParams
    {
      [DefaultValue("")]
      public string resumeIds;
      [DefaultValue("")]
      public string dueDate;
    }

    /// <summary>
    /// approvers feeds both the reassignment and the audit's new value; keepDraft is nullable and
    /// read as false when absent.
    /// </summary>
    public class ReassignTaskParams
    {
      [DefaultValue("")]
      public string Comment;
      public ApproverDCList approvers;
      [DefaultValue("")]
      public string resumeIds;
      public bool? keepDraft;
    }

    /// <summary>
    /// Holds only the comma-separated resume ids whose notifications are resent.
    /// </summary>
    public class ResendEmailNotificationParams
    {
      [DefaultValue("")]
      public string resumeIds;
    }
  }
}
