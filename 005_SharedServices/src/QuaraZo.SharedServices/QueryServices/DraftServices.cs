using System.Collections.Generic;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Converts the drafts of a user (form submissions saved without submitting) into data contracts, with the
    /// fields the draft parameters select.
    /// </summary>
    public class DraftServices : ApiQueryServices
    {
        private readonly IDraftQueryParameters _DraftQueryParameters;
        private UserServices _UserServices;

        protected IFieldsSelector _FieldSelector
        {
            get
            {
                return _DraftQueryParameters;
            }
        }

        public DraftServices(IWebApiContext webApiContext, IDraftQueryParameters param)
            : base(webApiContext)
        {
            _DraftQueryParameters = param;
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _DraftQueryParameters.DraftPopulationMode == DraftListingMode.NONE;
            }
        }

        public DraftDCList Get(IEnumerable<cf_submissions> submissions)
        {
            var drafts = new DraftDCList();
            if (submissions != null)
            {
                foreach (cf_submissions submission in submissions)
                {
                    drafts.Add(ConvertToDataContract(submission));
                }
            }
            return drafts;
        }

        protected virtual DraftDC ConvertToDataContract(cf_submissions cf_s)
        {
            DraftDC draft = new DraftDC();
            cf_form_submissions formsub = cf_s as cf_form_submissions;
            if (formsub == null)
            {
                return draft;
            }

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
            draft.DraftEmail = _FieldSelector.IsSelected(() => draft.DraftEmail) ? formsub.draft_email : "__NA";
            if (_FieldSelector.IsSelected(() => draft.CreatedBy))
            {
                if (_UserServices == null)
                {
                    _UserServices = new UserServices(_WebApiContext, UserListingMode.ALL.ToString(), "all", DraftListingMode.NONE.ToString(), "", "none", "");
                }
                draft.CreatedBy = _UserServices.ConvertToDataContract(cf_s.cf_user_snapshot, null);
            }
            if (_FieldSelector.IsSelected(() => draft.DateCreated))
            {
                draft.DateCreated = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.date_created);
            }
            draft.IpAddress = _FieldSelector.IsSelected(() => draft.IpAddress) ? cf_s.ip_address : "__NA";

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
    }
}
