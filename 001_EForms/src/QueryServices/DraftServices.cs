/*
 * Turns stored submissions into DraftDC contracts for the current user, copying only the fields
 * the query parameters select. Both list and single Get check for a logged-on user and then call
 * ConvertToDataContract. That method reads the user's time zone and tests each DraftDC property
 * against the field selector. It fills selected properties from the form submission and from its
 * linked mapping, step, process and business process.
 */
using E_Forms.Infrastructure.Security;
using E_Forms.WebApi.Version1.DataContract;
using E_Forms.WebApi.Version1.QueryServices.QueryParameters;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.DataModel;
using QuaraZo.EntityModels.QueryObjects;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// DraftServices provides GET methods for Drafts  
    /// </summary>
    public class DraftServices : IApiQueryServices
    {
        InstanceQueryObject _InstanceQueryObject;
        InstancePreLoadingComponents _InstancePreLoadingMode;
        IDraftQueryParameters _InstanceQueryParameters;
        /// <summary>
        /// Cache for the selector, filled on the first read of _FieldSelector from the query
        /// parameters object.
        /// </summary>
        private IFieldsSelector _fieldSelector = null;

        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _InstanceQueryParameters != null)
                {
                    // The query parameters object doubles as the selector, so this cast throws
                    // InvalidCastException if it does not implement IFieldsSelector. The result is
                    // cached for later calls.
                    _fieldSelector = (IFieldsSelector)_InstanceQueryParameters;
                }
                return _fieldSelector;
            }
        }

        public DraftServices(IDraftQueryParameters param)
        {
            _InstanceQueryParameters = param;
        }

        public DraftServices(string submissionMode, string submission_fields, string submissionfilterBy, string submissionfilterValue)
        {
            _InstanceQueryObject = new InstanceQueryObject();
            _InstanceQueryParameters = new DraftQueryParameters(submissionMode, submission_fields);
        }

        protected void InitializePreLoadingMode()
        {
        }

        /// <summary>
        /// Gets a Submission
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="sub_id"></param>
        public DraftDC Get(IWebApiContext webApiContext, int sub_id)
        {
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;

            // A missing logged-on user stops the call before any database read.
            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            cf_submissions cf_s = cf_submissions.GetSubmissionById(webApiContext.AppContext, sub_id);

            return ConvertToDataContract(cf_s, currentLogonUser, webApiContext.AppContext);
        }

        /// <summary>
        /// Wraps a collection of submissions in a DataContract DraftDCList
        /// </summary>
        /// <param name="webApiContext"></param>
        /// <param name="cf_s"></param>
        public DraftDCList Get(IWebApiContext webApiContext, IEnumerable<cf_submissions> cf_s)
        {
            LfFormsUser currentLogonUser = webApiContext.CurrentLogonUserStub;

            if (currentLogonUser == null)
            {
                throw new ArgumentNullException("currentLogonUser");
            }

            DraftDCList drafts = new DraftDCList();

            // A null sequence yields an empty list rather than an error, and each submission is
            // converted one by one, in order.
            if (cf_s != null)
            {
                foreach (cf_submissions sub in cf_s)
                {
                    drafts.Add(ConvertToDataContract(sub, currentLogonUser, webApiContext.AppContext));
                }
            }

            return drafts;
        }

    protected virtual DraftDC ConvertToDataContract(cf_submissions cf_s, LfFormsUser currentLogonUser, IEntityContext appContext)
    {
        DraftDC draft = new DraftDC();

        // Null input and submissions that are not cf_form_submissions both produce an empty
        // DraftDC with default values, not null.
        if (cf_s == null || !(cf_s is cf_form_submissions))
        {
            return draft;
        }

        cf_form_submissions formsub = (cf_form_submissions)cf_s;

        // The time zone is looked up once per converted draft, using the user's SID.
        string timeZone = cf_user_profile.TryGetTimeZoneBySID(appContext, currentLogonUser.SID);
        DateTimeCalculator calculator = new DateTimeCalculator()
        {
            Baseline = DateTime.Now,
            TimeZone = timeZone
        };

        // Each IsSelected call receives a lambda naming the DraftDC property, so the selector can
        // tell which field it stands for. Fields that are not selected keep their defaults.
        if (_FieldSelector.IsSelected(() => draft.Id))
        {
            draft.Id = cf_s.submission_id;
        }

        if (_FieldSelector.IsSelected(() => draft.ProcessId))
        {
            draft.ProcessId = formsub.process_id;
        }

        if (_FieldSelector.IsSelected(() => draft.FormId))
        {
            draft.FormId = formsub.cf_bp_step_form_mapping.form_id;
        }

        // Unlike the numeric fields, the string fields DraftEmail and IpAddress hold the marker
        // "__NA" when they are not selected.
        draft.DraftEmail = _FieldSelector.IsSelected(() => draft.DraftEmail) ? formsub.draft_email : "__NA";

        if (_FieldSelector.IsSelected(() => draft.CreatedBy))
        {
            draft.CreatedBy = new UserDC();
            draft.CreatedBy.GetAllDataFromDb(cf_s.cf_user_snapshot, null);
        }

        // date_created is tagged as UTC without shifting its value, then converted from the "UTC"
        // zone to the user's zone. For example, 14:00 stored becomes 16:00 for a zone at UTC+2.
        DateTime date = DateTime.SpecifyKind(cf_s.date_created, DateTimeKind.Utc);
        if (_FieldSelector.IsSelected(() => draft.DateCreated))
        {
            draft.DateCreated = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(date, "UTC", calculator.TimeZone);
        }

        draft.IpAddress = _FieldSelector.IsSelected(() => draft.IpAddress) ? cf_s.ip_address : "__NA";

        // The name defaults to "__NA" and is overwritten only when selected. The business process
        // is reached through four navigation steps and is loaded only if its id or name is wanted.
        draft.BusinessProcessName = "__NA";
        bool bpIdIsSelected = _FieldSelector.IsSelected(() => draft.BusinessProcessId);
        bool bpNameIsSelected = _FieldSelector.IsSelected(() => draft.BusinessProcessName);
        if (bpIdIsSelected || bpNameIsSelected)
        {
            cf_business_processes bp = formsub.cf_bp_step_form_mapping.cf_bp_steps.cf_bp_processes.cf_business_processes;
            if (bpIdIsSelected)
            {
                draft.BusinessProcessId = bp.bp_id;
            }
            if (bpNameIsSelected)
            {
                draft.BusinessProcessName = bp.name;
            }
        }

        return draft;
    }

        public DraftDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount, String sort, String filterByName, String lastQueryTime)
        {
            DraftDCListResponse statusResponse = new DraftDCListResponse();

            return statusResponse;
        }

        protected Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(IEntityContext appContext, string filterByName, LfFormsUser currentLogonUser, string lastQueryTime)
        {
            Expression<Func<cf_bp_main_instances, bool>> fromLastQueryTime = null;

            return fromLastQueryTime;
        }
    }
}
