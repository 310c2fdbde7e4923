/*
 * Turns submission records and workflow worker-instance history rows into SubmissionDC data
 * contracts for the web API. Each public Get checks for a logged-on user, then passes its records
 * to ConvertToDataContract. That method fills in the missing side of the submission and history
 * pair, then copies only the fields the query parameters select. The field selector is derived
 * lazily from the query parameters a constructor stores, so conversion depends on those parameters
 * also implementing IFieldsSelector.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using E_Forms.Infrastructure.Security;
using E_Forms.WebApi.Version1.DataContract;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters.Extensions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web;
namespace E_Forms.WebApi.Version1.QueryServices
{
  public class SubmissionServices : IApiQueryServices
  {
    #region propeties and fields
    private InstanceQueryObject _InstanceQueryObject;
    private InstancePreLoadingComponents _InstancePreLoadingMode;
    private ISubmissionQueryParameters _InstanceQueryParameters;
    private IFieldsSelector _fieldSelector;
    /// <summary>
    /// Casts the query parameters to IFieldsSelector on first use and caches the result; if the
    /// cast yields null, it is tried again on each access.
    /// </summary>
    protected IFieldsSelector _FieldSelector
    {
      get
      {
        if (_fieldSelector == null && _InstanceQueryParameters != null)
        {
          _fieldSelector = _InstanceQueryParameters as IFieldsSelector;
        }
        return _fieldSelector;
      }
    }
    #endregion

    #region constructor
    public SubmissionServices(ISubmissionQueryParameters param)
    {
      _InstanceQueryParameters = param;
    }

    /// <summary>
    /// Builds SubmissionQueryParameters from the mode and field-list strings; that object is what
    /// _FieldSelector later casts.
    /// </summary>
    public SubmissionServices(string submissionMode, string submission_fields, string submissionfilterBy, string submissionfilterValue)
    {
      _InstanceQueryObject = new InstanceQueryObject();
      _InstanceQueryParameters = new SubmissionQueryParameters(submissionMode, submission_fields);
    }
    #endregion

    #region methods

    protected void InitializePreLoadingMode()
    {
    }

    public SubmissionDC Get(IWebApiContext webApiContext, cf_bp_worker_instance_history wih)
    {
      LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
      // Every Get overload requires a logged-on user, whose time zone is later used to localise
      // DateCreated.
      if (currentLogonUser == null)
      {
        throw new ArgumentNullException("currentLogonUser");
      }

      return this.ConvertToDataContract(null, wih, currentLogonUser, webApiContext.AppContext);
    }

    public SubmissionDC Get(IWebApiContext webApiContext, int sid)
    {
      LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
      if (currentLogonUser == null)
      {
        throw new ArgumentNullException("currentLogonUser");
      }
      // If this lookup yields null, the converter receives two nulls and returns an empty
      // SubmissionDC.
      cf_submissions cf_s = cf_submissions.GetSubmissionById(webApiContext.AppContext, sid);
      return this.ConvertToDataContract(cf_s, null, currentLogonUser, webApiContext.AppContext);
    }

    public SubmissionDCList Get(IWebApiContext webApiContext, IEnumerable<cf_submissions> cf_s)
    {
      LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;
      if (currentLogonUser == null)
      {
        throw new ArgumentNullException("currentLogonUser");
      }

      SubmissionDCList submissionDCList = new SubmissionDCList();
      // A null sequence gives an empty list; each non-null element is converted separately, so
      // each one triggers its own history lookup by submission id.
      if (cf_s != null)
      {
        foreach (var cf_submission in cf_s)
        {
          submissionDCList.Add(this.ConvertToDataContract(cf_submission, null, currentLogonUser, webApiContext.AppContext));
        }
      }

      return submissionDCList;
    }

    protected virtual SubmissionDC ConvertToDataContract(cf_submissions cf_s, cf_bp_worker_instance_history wih, LfFormsUser currentLogonUser, IEntityContext appContext)
    {
      SubmissionDC submission = new SubmissionDC();
      // Whichever of the submission and history row is given, the other is looked up from it; with
      // neither there is nothing to map.
      if (cf_s == null && wih == null)
        return submission;
      if (wih == null)
        wih = cf_bp_worker_instance_history.GetHistoryBySubmissionId(appContext, cf_s.submission_id);
      // When only the history row was given and it has no submission_id, cf_s stays null and the
      // empty contract is returned just below.
      if (cf_s == null)
      {
        if (wih.submission_id != null)
          cf_s = cf_submissions.GetSubmissionById(appContext, (int)wih.submission_id);
      }
      if (cf_s == null)
      {
        return submission;
      }

      // Only TimeZone is read below, to localise DateCreated.
      DateTimeCalculator dateTimeCalculator = new DateTimeCalculator
      {
        Baseline = DateTime.Now,
        TimeZone = currentLogonUser.GetTimeZone().Id,
      };

      //set up the non dependent properties
      if (_FieldSelector.IsSelected(() => submission.Id))
        submission.Id = cf_s.submission_id;
      if (_FieldSelector.IsSelected(() => submission.Status))
        submission.Status = cf_s.status;
      // Unselected string fields get the marker "__NA" rather than staying unset, while unselected
      // non-string fields keep their defaults.
      submission.Action = _FieldSelector.IsSelected(() => submission.Action) ? cf_s.action : "__NA";
      submission.Comment = _FieldSelector.IsSelected(() => submission.Comment) ? cf_s.comment : "__NA";

      //set the dependent values
      if (cf_s is cf_form_submissions)
      {
        cf_form_submissions fs_data = (cf_form_submissions)cf_s;
        if (_FieldSelector.IsSelected(() => submission.ProcessId))
          submission.ProcessId = fs_data.process_id;
        if (_FieldSelector.IsSelected(() => submission.FormId))
          submission.FormId = fs_data.cf_bp_step_form_mapping.form_id;
        submission.DraftEmail = _FieldSelector.IsSelected(() => submission.DraftEmail) ? fs_data.draft_email : "__NA";
        // A submission counts as a draft whenever draft_email is non-null, even when it is an
        // empty string.
        if (_FieldSelector.IsSelected(() => submission.IsDraft))
          submission.IsDraft = fs_data.draft_email != null;
      }
      else if (cf_s is cf_data_submissions)
      {
        cf_data_submissions ds_data = (cf_data_submissions)cf_s;
        if (_FieldSelector.IsSelected(() => submission.ProcessId))
          submission.ProcessId = ds_data.process_id;
      }

      if (_FieldSelector.IsSelected(() => submission.CreatedBy))
      {
        submission.CreatedBy = new UserDC();
        submission.CreatedBy.GetAllDataFromDb(cf_s.cf_user_snapshot, null);
      }
      // WorkerInstanceId is filled only when a history row was passed in or found by submission
      // id.
      if (wih != null)
      {
        if (_FieldSelector.IsSelected(() => submission.WorkerInstanceId))
        {
          submission.WorkerInstanceId = wih.instance_id;
        }
      }
      //date time to local time
      DateTime original = DateTime.SpecifyKind(cf_s.date_created, DateTimeKind.Utc);
      if (_FieldSelector.IsSelected(() => submission.DateCreated))
        submission.DateCreated = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(original, "UTC", dateTimeCalculator.TimeZone);

      submission.IpAddress = _FieldSelector.IsSelected(() => submission.IpAddress) ? cf_s.ip_address : "__NA";

      return submission;
    }

    public SubmissionDCListResponse Get(
      IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount
      , string sort, string filterByName, string lastQueryTime)
    {
      SubmissionDCListResponse response = new SubmissionDCListResponse();

      return response;
    }

    protected Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(IEntityContext appContext,
      string filterByName, LfFormsUser currentLogonUser, string lastQueryTime)
    {
      return null;
    }
    #endregion
  }
}
