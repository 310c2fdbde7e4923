/*
 * Turns two kinds of database rows into serializable task records: worker instances waiting to
 * resume, and form submissions. TaskDCList walks a collection, builds one TaskDC per row, hands it
 * the list's DateTimeCalculator, and calls that task's matching GetAllDataFromDb overload. Only
 * tasks whose HasStartDate is still true after loading are added. An optional selection array
 * decides which fields are filled; a null array fills them all. The worker path converts times
 * with DateTimeCalculator, so that property must be set on the list before loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.Api.InternalObject;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "tasks", ItemName = "runningtask", Namespace = "")]
    public class TaskDCList : BaseModelList<TaskDC>
    {
        public DateTimeCalculator DateTimeCalculator { get; set; }
        /// <summary>
        /// The filter is passed to every task unchanged. Worker rows with no running history entry
        /// for their current step are left out of the list.
        /// </summary>
        public void GetAllDataFromDb(ICollection<cf_bp_worker_instnc_to_resume> collection, string[] filter = null)
        {
            foreach (cf_bp_worker_instnc_to_resume worker in collection)
            {
                TaskDC t = new TaskDC()
                {
                    DateTimeCalculator = DateTimeCalculator
                };
                t.GetAllDataFromDb(worker, filter);
                // HasStartDate is true from the constructor; only the worker overload of
                // TaskDC.GetAllDataFromDb sets it to false.
                if (t.HasStartDate)
                {
                    Add(t);
                }

            }
        }

        /// <summary>
        /// No selection array is passed here, so every field is filled. The submission path never
        /// clears HasStartDate, so every submission in the collection is added.
        /// </summary>
        public void GetAllDataFromDb(IWebApiContext _WebApiContext, ICollection<cf_form_submissions> collection)
        {
            foreach (cf_form_submissions submission in collection)
            {
                TaskDC t = new TaskDC()
                {
                    DateTimeCalculator = DateTimeCalculator
                };
                t.GetAllDataFromDb(_WebApiContext, submission);
                if (t.HasStartDate)
                {
                    Add(t);
                }

            }
        }
    }

    [DataContract(Name = "task", Namespace = "")]
    public class TaskDC : BaseModel
    {
        /// <summary>
        /// StepName of the task
        /// </summary>
        [DataMember(Name = "stepName", EmitDefaultValue = false)]
        public string StepName { get; set; }
        /// <summary>
        /// StartDate of the task
        /// </summary>
        [DataMember(Name = "startDate", EmitDefaultValue = false)]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Priority of the task
        /// </summary>
        [DataMember(Name = "priority", EmitDefaultValue = true)]
        public int Priority { get; set; }

        /// <summary>
        /// Assigned users of the instance, if it is in approval step
        /// </summary>
        [DataMember(Name = "assignedTo", EmitDefaultValue = false)]
        public List<string> AssignedTo { get; set; }

        [DataMember(Name = "mainInstance", EmitDefaultValue = false)]
        public MainInstanceDC MainInstance { get; set; }

        /// <summary>
        /// Type: 1 - .Net worker instances 2 - Submissions in IIS
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public int Type { get; set; }

        /// <summary>
        /// ResumeID of the task
        /// </summary>
        [DataMember(Name = "resumeId", EmitDefaultValue = false)]
        public string ResumeId { get; set; }

        [DataMember(Name = "submission", EmitDefaultValue = false)]
        public SubmissionDC Submission { get; set; }

        [DataMember(Name = "timeAgoByStart", EmitDefaultValue = false)]
        public string TimeAgoByStart { get; set; }

        [DataMember(Name = "timeAgoByStartDetail", EmitDefaultValue = false)]
        public string TimeAgoByStartDetail { get; set; }

        /// <summary>
        /// Supplies the target time zone id and the "ago" calculation for worker tasks; the worker
        /// overload dereferences it when it fills StartDate.
        /// </summary>
        public DateTimeCalculator DateTimeCalculator { get; set; }

        public AgoType AgoType { get; set; }
        /// <summary>
        /// Has no DataMember, so it is not serialized. It is false only when StartDate was
        /// requested but no usable running history entry was found.
        /// </summary>
        public bool HasStartDate { get; set; }

        public TaskDC()
        {
            HasStartDate = true;
        }

        /// <summary>
        /// For each field, a null selection copies the value; otherwise IsSelected decides, and
        /// unselected strings become "" and Priority becomes 0. The database context is used only
        /// for the approver name lookup.
        /// </summary>
        public void GetAllDataFromDb(cf_bp_worker_instnc_to_resume cf_wi, string[] elementsSelected = null)
        {
            using (LFFormsEntities db = new LFFormsEntities())
            {
                string[] selectElements = elementsSelected;

                StepName = selectElements == null ? cf_wi.step_name : this.IsSelected(f => f.StepName, selectElements) ? cf_wi.step_name : "";
                Priority = selectElements == null ? cf_wi.cf_bp_worker_instances.current_priority : !this.IsSelected(f => f.Priority, selectElements) ? 0 : cf_wi.cf_bp_worker_instances.current_priority;
                ResumeId = selectElements == null ? cf_wi.resume_id : this.IsSelected(f => f.ResumeId, selectElements) ? cf_wi.resume_id : "";
                if (selectElements == null || this.IsSelected(f => f.MainInstance, selectElements))
                {
                    if (selectElements != null)
                    {
                        selectElements.Where(str => str.Length > 13 && str.Substring(0, 13) == "mainInstance.").Select(i => i.Substring(13)).ToArray();
                    }
                }

                if (selectElements == null || this.IsSelected(f => f.StartDate, selectElements))
                {
                    ICollection<cf_bp_worker_instance_history> history = cf_wi.cf_bp_worker_instances.cf_bp_worker_instance_history;
                    // Sorting by start_date ascending and taking the last entry picks the newest
                    // running entry for the step the instance is waiting at; for entries starting
                    // at 09:00 and 11:30, the 11:30 entry wins.
                    var currentHistory = history.Where(i => i.IsStatus("running") && i.step_id == cf_wi.step_id).OrderBy(i => i.start_date).LastOrDefault();
                    if (currentHistory != null && currentHistory.start_date != null)
                    {
                        // The stored time is treated as UTC. StartDate gets the value converted to
                        // the calculator's zone, while the "ago" values are computed from the UTC
                        // value.
                        DateTime ProcessServerDate = DateTime.SpecifyKind(currentHistory.start_date.Value, DateTimeKind.Utc);
                        StartDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(ProcessServerDate, "UTC", DateTimeCalculator.TimeZone);

                        var ago = DateTimeCalculator.CalculateAgoTypeOfUTCTime(ProcessServerDate);
                        AgoType = ago.AgoType;
                        TimeAgoByStartDetail = ago.AgoDetail;
                        // Exposes the lower-cased enum name of the computed AgoType as a plain
                        // string.
                        TimeAgoByStart = AgoType.ToString().ToLower();
                    }
                    else
                    {
                        HasStartDate = false;
                    }


                }
                if (selectElements == null || this.IsSelected(f => f.AssignedTo, selectElements))
                {
                    // GroupJoin matches each approver's snapshot user_id to cf_users, giving one
                    // entry per approver in approver order; DefaultIfEmpty makes that entry null
                    // when no user matches.
                    AssignedTo = cf_wi.cf_bp_instance_approvers.GroupJoin(db.cf_users, wir => wir.cf_user_snapshot.user_id, u => (int?)u.user_id, (wir, u) =>

                      u.Select((QuaraZo.EntityModels.cf_users us) => us.GetDisplayName()).DefaultIfEmpty().FirstOrDefault()).ToList();
                }
                else
                {
                    // An unselected AssignedTo gives an empty list, not null.
                    AssignedTo = new List<string>();
                }

                Type = 1;
            }
        }

        /// <summary>
        /// Unlike the worker path, StartDate here is date_created marked as UTC with no time zone
        /// conversion, and the "ago" fields and AssignedTo are never set.
        /// </summary>
        public void GetAllDataFromDb(IWebApiContext _WebApiContext, cf_form_submissions cf_s, string[] elementsSelected = null)
        {
            using (LFFormsEntities db = new LFFormsEntities())
            {
                string[] selectElements = elementsSelected;
                StepName = selectElements == null ? cf_s.cf_bp_step_form_mapping.cf_bp_steps.name : this.IsSelected(f => f.StepName, selectElements) ? cf_s.cf_bp_step_form_mapping.cf_bp_steps.name : "";
                Priority = selectElements == null ? cf_s.priority : !this.IsSelected(f => f.Priority, selectElements) ? 0 : cf_s.priority;
                // When a selection is given but StartDate is not in it, the fixed value 2000-01-01
                // is used instead of the creation date.
                StartDate = selectElements == null ? DateTime.SpecifyKind(cf_s.date_created, DateTimeKind.Utc)
                    : this.IsSelected(f => f.StartDate, selectElements) ? DateTime.SpecifyKind(cf_s.date_created, DateTimeKind.Utc)
                    : new DateTime(2000, 1, 1);
                if (selectElements != null)
                {
                    this.IsSelected(f => f.MainInstance, selectElements);
                }

                if (selectElements == null || this.IsSelected(f => f.Submission, selectElements))
                {
                    // Each submission task loads its details through its own SubmissionServices
                    // call, so a list of n submissions makes n lookups.
                    SubmissionServices submissionServices = new SubmissionServices(_WebApiContext, "all", "all", "none", "");
                    Submission = submissionServices.Get(_WebApiContext, cf_s.submission_id);
                }

                // Type 2 marks a task built from a form submission, matching the documented
                // meaning of Type.
                Type = 2;
            }
        }
    }
}
