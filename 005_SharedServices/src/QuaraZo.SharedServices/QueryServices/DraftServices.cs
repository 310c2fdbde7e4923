/*
 * Reads the signed-in user's drafts from the user repository, then filters, sorts and pages them
 * in memory before converting each to a DraftDC. The draft parameters act as the field selector,
 * so each field is filled only when the request selects it. String fields that are not selected
 * get "__NA" instead of null. The creator of each draft is converted by a UserServices instance,
 * which is built the first time it is needed and reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Supplies both the field selection and the population mode that IsPopulationNone reads.
        /// </summary>
        private readonly IDraftQueryParameters _DraftQueryParameters;
        /// <summary>
        /// Stays null until the first draft that selects CreatedBy, then serves every later draft
        /// in the same service.
        /// </summary>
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

        /// <summary>
        /// The drafts of the signed-in user (webapi/v1/user/{id}/drafts) with the draft fields <paramref name="draft_fields"/>;
        /// a draft holds no worker resume and no team, so their modes and fields select nothing in it.
        /// </summary>
        public DraftServices(IWebApiContext webApiContext, string draftMode, string draft_fields, string workerResumeMode, string workerResume_fields, string team_fields)
            : this(webApiContext, new DraftQueryParameters(draftMode, draft_fields))
        {
        }

        /// <summary>
        /// The signed-in user's drafts that the filters keep (the step's, the business process's and the instance's name
        /// contain the filter given; with <paramref name="filterOr"/> one of the filters given is enough, else all), sorted by
        /// <paramref name="sortColumn"/> (date, step, bp or instance, the date where none of them), the page of
        /// <paramref name="limit"/> (negative: all) from <paramref name="offset"/>, with how many the filters keep.
        /// </summary>
        public DraftDCListResponse Get(int limit, int offset, string sortColumn, bool sortDescending, string filterByStepName, string filterByBPName,
            string filterByInstanceName, bool filterOr)
        {
            // Only the name filters that were given are added, so an empty list means every draft
            // is kept.
            var filters = new List<Func<cf_form_submissions, bool>>();
            if (!string.IsNullOrEmpty(filterByStepName))
            {
                filters.Add(d => Contains(StepName(d), filterByStepName));
            }
            if (!string.IsNullOrEmpty(filterByBPName))
            {
                filters.Add(d => Contains(BusinessProcessName(d), filterByBPName));
            }
            if (!string.IsNullOrEmpty(filterByInstanceName))
            {
                filters.Add(d => Contains(d.cf_bp_main_instances?.title, filterByInstanceName));
            }

            IEnumerable<cf_form_submissions> drafts = _WebApiContext.UserRepository.GetDrafts(_WebApiContext.CurrentLogonUserStub.SID);
            if (filters.Count > 0)
            {
                // With filterOr each draft needs just one matching predicate; without it, every
                // predicate must match. Example: step filter "app" and BP filter "hr" with
                // filterOr false keep a draft only if its step name contains "app" and its process
                // name contains "hr".
                drafts = drafts.Where(d => filterOr ? filters.Any(f => f(d)) : filters.All(f => f(d)));
            }

            // Matching is by lowercase prefix, so "StepName" picks the step sort. A null or
            // unknown column falls through to date_created.
            string column = (sortColumn ?? "").ToLowerInvariant();
            Func<cf_form_submissions, object> sortKey;
            if (column.StartsWith("step"))
            {
                sortKey = d => StepName(d);
            }
            else if (column.StartsWith("bp"))
            {
                sortKey = d => BusinessProcessName(d);
            }
            else if (column.StartsWith("instance"))
            {
                sortKey = d => d.cf_bp_main_instances?.title;
            }
            else
            {
                sortKey = d => d.date_created;
            }
            // The sorted drafts are materialized before paging, so TotalCount counts every draft
            // the filters keep, not just one page.
            List<cf_form_submissions> sorted = (sortDescending ? drafts.OrderByDescending(sortKey) : drafts.OrderBy(sortKey)).ToList();
            // A negative offset is treated as 0. Example: 25 drafts, offset 20 and limit 10 return
            // 5 drafts with TotalCount 25.
            IEnumerable<cf_form_submissions> page = sorted.Skip(Math.Max(offset, 0));
            return new DraftDCListResponse
            {
                TotalCount = sorted.Count,
                DraftsDCList = Get((limit >= 0 ? page.Take(limit) : page).Cast<cf_submissions>())
            };
        }

        private static bool Contains(string value, string filter)
        {
            // A null name, which happens when a navigation link is missing, never matches. Case is
            // ignored under the current culture.
            return value != null && value.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static string StepName(cf_form_submissions draft)
        {
            // The null-conditional chain gives null when the mapping or step is absent. Such
            // drafts fail the step filter and sort on a null key.
            return draft.cf_bp_step_form_mapping?.cf_bp_steps?.name;
        }

        private static string BusinessProcessName(cf_form_submissions draft)
        {
            return draft.cf_bp_step_form_mapping?.cf_bp_steps?.cf_bp_processes?.cf_business_processes?.name;
        }

        public override bool IsPopulationNone
        {
            get
            {
                // Lets the caller skip this service when the draft mode is NONE.
                return _DraftQueryParameters.DraftPopulationMode == DraftListingMode.NONE;
            }
        }

        public DraftDCList Get(IEnumerable<cf_submissions> submissions)
        {
            var drafts = new DraftDCList();
            // A null sequence yields an empty list rather than an error.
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
            // A submission that is not a form submission comes back with default values only,
            // without the "__NA" markers.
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
            if (_FieldSelector.IsSelected(() => draft.FormId) && formsub.cf_bp_step_form_mapping != null)
            {
                draft.FormId = formsub.cf_bp_step_form_mapping.form_id;
            }
            draft.DraftEmail = _FieldSelector.IsSelected(() => draft.DraftEmail) ? formsub.draft_email : "__NA";
            if (_FieldSelector.IsSelected(() => draft.CreatedBy))
            {
                if (_UserServices == null)
                {
                    // Built with every user field and draft mode NONE, and reused for the rest of
                    // the drafts.
                    _UserServices = new UserServices(_WebApiContext, UserListingMode.ALL.ToString(), "all", DraftListingMode.NONE.ToString(), "", "none", "");
                }
                draft.CreatedBy = _UserServices.ConvertToDataContract(cf_s.cf_user_snapshot, null);
            }
            if (_FieldSelector.IsSelected(() => draft.DateCreated))
            {
                draft.DateCreated = _WebApiContext.CurrentLogonUserStub.LocalizeDateForDC(cf_s.date_created);
            }
            draft.IpAddress = _FieldSelector.IsSelected(() => draft.IpAddress) ? cf_s.ip_address : "__NA";

            // Preset so the name stays "__NA" when it is unselected or the process chain is
            // broken. BusinessProcessId keeps its default in those cases.
            draft.BusinessProcessName = "__NA";
            bool bpIdIsSelected = _FieldSelector.IsSelected(() => draft.BusinessProcessId);
            bool bpNameIsSelected = _FieldSelector.IsSelected(() => draft.BusinessProcessName);
            if (bpIdIsSelected || bpNameIsSelected)
            {
                // Resolved once and shared by the id and name, and it is null if any link in the
                // chain is missing.
                cf_business_processes bp = formsub.cf_bp_step_form_mapping?.cf_bp_steps?.cf_bp_processes?.cf_business_processes;
                if (bpIdIsSelected && bp != null)
                {
                    draft.BusinessProcessId = bp.bp_id;
                }
                if (bpNameIsSelected && bp != null)
                {
                    draft.BusinessProcessName = bp.name;
                }
            }
            return draft;
        }
    }
}
