/*
 * Converts worker instance entity records into WorkerInstanceDC data contracts. It copies only the
 * fields the query parameters select, and fills nested histories, steps and resumes through
 * sub-services when their listing modes ask for them. Constructors build or accept an
 * IWorkerInstanceQueryParameters object, and two of them then create the step, history and resume
 * sub-services from its nested parameter sets. Get walks a main instance's worker instances and
 * converts each one. The field selector is that same parameters object, cast on first use.
 * TraceStepAccess gathers every step from which a given step can be reached by following
 * transitions backward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.QueryServices.QueryParameters;


namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// WorkerInstanceServices
    /// This service takes care of recursive calls going on while populating a workerinstance. So even if DCToModel() is not there for sub-services like stepservices etc; but
    /// they can still be included in WorkerInstanceDC and get populated during DCToModel operation. 
    /// </summary>
    public partial class WorkerInstanceServices : IApiQueryServices
    {
        InstanceQueryObject _InstanceQueryObject;
        InstancePreLoadingComponents _InstancePreLoadingMode;
        /// <summary>
        /// Holds the listing modes and field lists for this service and its nested ones; the field
        /// selector and ConvertToDataContract both read it.
        /// </summary>
        IWorkerInstanceQueryParameters _InstanceQueryParameters = null;
        WorkerInstanceHistoryServices _WorkerHistoryInstanceServices;
        WorkerResumeServices _WorkerResumeServices;
        StepServices _StepServices;
        IFieldsSelector _fieldSelector;
        /// <summary>
        /// Casts the query parameters to IFieldsSelector on first read and caches the result;
        /// returns null while no parameters are set.
        /// </summary>
        protected IFieldsSelector _FieldSelector
        {
            get
            {
                if (_fieldSelector == null && _InstanceQueryParameters != null)
                {
                    // The explicit cast throws InvalidCastException if the parameters object does
                    // not also implement IFieldsSelector.
                    _fieldSelector = (IFieldsSelector)_InstanceQueryParameters;
                }
                return _fieldSelector;
            }
        }      
        /// <summary>
        /// Priv default constructor 
        /// </summary>
        private WorkerInstanceServices()
        {
        }

        /// <summary>
        /// Selects "all" workers with the given field list and empty strings for every nested mode
        /// and field list; no sub-services are created here, unlike the other public constructors.
        /// </summary>
        public WorkerInstanceServices(string worker_fields)
        {
            _InstanceQueryParameters = new WorkerInstanceQueryParameters("all", worker_fields, "", "", "", "", "", "", "", "", "");
        }

        /// <summary>
        /// Takes a ready parameter set and builds the sub-services from it at once.
        /// </summary>
        public WorkerInstanceServices(IWorkerInstanceQueryParameters param)
        {
            _InstanceQueryParameters = param;
            IntializeSubServices();
        }

        public WorkerInstanceServices(
            string workerMode,
            string worker_fields,
            string workerHistoryMode,
            string worker_history_fields,
            string stepMode,
            string step_fields,
            string submissionMode,
            string submission_fields,
            string submissionfilterBy,
            string submissionfilterValue,
            string workerResumeMode,
            string workerResume_fields,
            string filterByAssignedUsers)
        {
            _InstanceQueryObject = new InstanceQueryObject();
            // The mode and field strings are passed to the parameter object positionally, grouped
            // by section: worker, history, step, submission, resume, then the assigned-users
            // filter.
            _InstanceQueryParameters = new WorkerInstanceQueryParameters
                (
                    workerMode,
                    worker_fields,
                    workerHistoryMode,
                    worker_history_fields,
                    stepMode,
                    step_fields,
                    submissionMode,
                    submission_fields,
                    workerResumeMode,
                    workerResume_fields,
                    filterByAssignedUsers
                );

            // intialize defaults values for sub services
            IntializeSubServices();
        }


        protected void InitializePreLoadingMode()
        {
        }

        /// <summary>
        /// Creates each sub-service from the matching nested parameter set, so it must run after
        /// _InstanceQueryParameters is assigned or the property reads dereference null.
        /// </summary>
        protected void IntializeSubServices()
        {
            _StepServices = new StepServices(_InstanceQueryParameters.StepQueryParameters);
            _WorkerHistoryInstanceServices = new WorkerInstanceHistoryServices(_InstanceQueryParameters.WorkerInstanceHistoryQueryParameters);
            _WorkerResumeServices = new WorkerResumeServices(_InstanceQueryParameters.WorkerResumeQueryParameters);
        }

        /// <summary>
        /// TraceStepAccess
        /// </summary>
        /// <param name="transitions"></param>
        /// <param name="viewableSteps"></param>
        /// <param name="destinationId"></param>
        private void TraceStepAccess(ICollection<cf_bp_transitions> transitions, HashSet<int> viewableSteps, int destinationId)
        {
            // Depth-first walk backward over transitions that adds destinationId and then recurses
            // into each source step with a transition into it. The Contains check stops the walk
            // on cycles and visits each step once. Example: with transitions 1→2, 2→3 and 3→2,
            // tracing from 3 adds 3, then 2, then 1, and reaching 3 again returns because it is
            // already present.
            if (viewableSteps.Contains(destinationId))
            {
                return;
            }

            viewableSteps.Add(destinationId);
            // Each level rescans the whole transition collection, so the cost grows with the
            // number of steps times the number of transitions.
            foreach (int sourceId in transitions.Where(f => f.target_step_id == destinationId).Select(t => t.source_step_id))
            {
                TraceStepAccess(transitions, viewableSteps, sourceId);
            }
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="maininstance"></param>
        /// <param name="limitBySubmission">this optional parameter; by default it's false</param>
        /// <returns></returns>
        public WorkerInstanceDCList Get(IWebApiContext webApiContext, cf_bp_main_instances maininstance, bool limitBySubmission = false)
        {
            var currentLogonUserStub = webApiContext.CurrentLogonUserStub;

            WorkerInstanceDCList list = new WorkerInstanceDCList();
            // Returns one data contract per worker instance, in the order of the main instance's
            // collection; an empty collection gives an empty list.
            foreach (var wi in maininstance.cf_bp_worker_instances)
            {
                list.Add(ConvertToDataContract(webApiContext, wi));
            }
            return list;
        }

        public virtual WorkerInstanceDC ConvertToDataContract(IWebApiContext webApiContext, cf_bp_worker_instances cf_w)
        {
            // Each property below is set only when the selector reports it as selected; otherwise
            // it keeps its default in the returned contract.
            WorkerInstanceDC workerInstance = new WorkerInstanceDC();
            // The baseline is the server's local time and the time zone id comes from the
            // logged-on user; both feed the date conversions below.
            DateTimeCalculator dtCalculator = new DateTimeCalculator() { Baseline = DateTime.Now, TimeZone = webApiContext.CurrentLogonUserStub.GetTimeZone().Id };
       
            // instance_id
            if (_FieldSelector.IsSelected(() => workerInstance.InstanceId))
            {
                workerInstance.InstanceId = cf_w.instance_id;
            }

            // instance_type
            if (_FieldSelector.IsSelected(() => workerInstance.InstanceType))
            {
                workerInstance.InstanceType = cf_w.instance_type;
            }
            if (_FieldSelector.IsSelected(() => workerInstance.InstanceId))
            {
                workerInstance.InstanceId = cf_w.instance_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.RefInstanceId))
            {
                workerInstance.RefInstanceId = cf_w.ref_instance_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.BpInstanceId))
            {
                workerInstance.BpInstanceId = cf_w.bp_instance_id;
            }         

            if (_FieldSelector.IsSelected(() => workerInstance.CurrentProcessId))
            {
                workerInstance.CurrentProcessId = cf_w.current_process_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.CurrentStepId))
            {
                workerInstance.CurrentStepId = cf_w.current_step_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.Status))
            {
                // The status is stored on the contract as its integer value.
                workerInstance.Status = (int)cf_w.status;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.UpdateDate))
            {
                // A null update date leaves UpdateDate unset instead of failing on the cast.
                if (cf_w.update_date != null)
                {
                    // Stored update dates are treated as UTC and shifted into the user's zone,
                    // looked up by its system time zone id.
                    workerInstance.UpdateDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId((DateTime)cf_w.update_date, "UTC", dtCalculator.TimeZone);
                }
            }

            if (_FieldSelector.IsSelected(() => workerInstance.UpdateTimeagoDate))
            {
                if (cf_w.update_date != null)
                {
                    // The ago category is computed from the UTC update date against the
                    // calculator's baseline, and the contract stores its enum member name in
                    // lowercase.
                    Ago timeAgo = dtCalculator.CalculateAgoTypeOfUTCTime((DateTime)cf_w.update_date);
                    workerInstance.UpdateTimeagoDate = timeAgo.AgoType.ToString().ToLower();
                }
            }

            if (_FieldSelector.IsSelected(() => workerInstance.ParentInstanceId))
            {
                workerInstance.ParentInstanceId = cf_w.parent_instance_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.GroupId))
            {
                workerInstance.GroupId = cf_w.group_id;
            }

            if (_FieldSelector.IsSelected(() => workerInstance.CurrentPriority))
            {
                workerInstance.CurrentPriority = cf_w.current_priority;
            }

            // Nested collections are controlled by their own listing modes, not by the field
            // selector, and each is filled by the sub-service built from the matching parameters.
            if (_InstanceQueryParameters.WorkerInstanceHistoryQueryParameters.WorkerInstanceHistoryListingMode != WorkerInstanceHistoryListingMode.NONE)
            {
                workerInstance.WorkerInstanceHistories = _WorkerHistoryInstanceServices.Get(webApiContext, cf_w);
            }

            // Steps are included only for mode ALL, while histories and resumes are included for
            // any mode other than NONE.
            if (_InstanceQueryParameters.StepQueryParameters.StepPopulationMode == StepListingMode.ALL)
            {
                workerInstance.Step  = _StepServices.Get(webApiContext, cf_w);
            }
            
            if (_InstanceQueryParameters.WorkerResumeQueryParameters.WorkerResumeListingMode != WorkerResumeListingMode.NONE)
            {
                workerInstance.WorkerResumes = _WorkerResumeServices.Get(webApiContext, cf_w);
            }

            return workerInstance;
        }

        public WorkerInstanceDCListResponse Get(IWebApiContext webApiContext, int recordQueriedCount, int recordSkippedCount,string sort, string filterByName, string lastQueryTime)
        {
            WorkerInstanceDCListResponse workerInstanceList = new WorkerInstanceDCListResponse();            

            return workerInstanceList;
        }
      
        protected Expression<Func<cf_bp_main_instances, bool>> GetFilterCriteria(IEntityContext appContext, string filterByName, LfFormsUser currentLogonUser, string lastQueryTime)
        {
            Expression<Func<cf_bp_main_instances, bool>> filterCriteria = null;
            return filterCriteria;
        }
    }
}
