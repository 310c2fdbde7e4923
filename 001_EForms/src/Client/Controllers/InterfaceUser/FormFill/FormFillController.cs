/*
 * View models for forms, approvals and task summaries, plus one page of form listings. The
 * DataContract classes fix the member names that serializers write and read, and leave out many
 * default values. Only AvailableForms holds logic. Its constructor first stores the paging inputs
 * on the UserViewBase members. It then queries the cf_forms set, filters by name and optionally by
 * id, orders newest first and reads one page and the total count. Finally it derives the page
 * count from those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using E_Forms.Models.ViewModels.Form;
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using System.Security.Principal;
using System.Web.Security;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using System.Transactions;
using E_Forms.Models;
using QuaraZo.EntityModels;
using E_Forms.Models.ViewModels.BusinessProcess;
using System.Security.Authentication;

namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>
    /// A flat holder of settable properties with no logic, so nothing here checks or relates its
    /// fields; whoever builds it decides which ones are filled.
    /// </summary>
    public class UserApproval
    {
        public string ProcessName
        {
            get;
            set;
        }
        public int FormId
        {
            get;
            set;
        }
        public string ResumeId
        {
            get;
            set;
        }
        public string FormName
        {
            get;
            set;
        }
        public DateTime? DateUpdated
        {
            get;
            set;
        }
        public string Status
        {
            get;
            set;
        }
        public string Initializer
        {
            get;
            set;
        }
        public int bpid
        {
            get;
            set;
        }
        public bool IsActivated
        {
            get;
            set;
        }
        public string WorkerStatus
        {
            get;
            set;
        }
        public string Action
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        public int SubmissionId
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Filled by the AvailableForms query, which projects form_id, name and description of each
    /// cf_forms row into these three properties.
    /// </summary>
    public class UserForms
    {
        public int FormId
        {
            get;
            set;
        }
        public string FormName
        {
            get;
            set;
        }
        public string FormDescription
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The contract sets its own name and an empty namespace, so the serialized member names are
    /// the lower camel names given below, not the C# property names.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "tasksBp", Namespace = "")]
    public class TasksBp
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "name")]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "bpId")]
        public int BpId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "countPending")]
        public int CountPending { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "countCompleted")]
        public int CountCompleted { get; set; }
    }

    /// <summary>
    /// EmitDefaultValue = false drops members at their default on write, so a null string, a zero
    /// id or DateTime.MinValue is left out; Priority sets true, so a priority of 0 is still
    /// written.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "bpUserTasks", Namespace = "")]
    public class BpUserTasks
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "instanceId", EmitDefaultValue = false)]
        public int InstanceId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "resumeId", EmitDefaultValue = false)]
        public string ResumeId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "submitter", EmitDefaultValue = false)]
        public string Submitter { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "time", EmitDefaultValue = false)]
        public DateTime Time { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "submissionTime", EmitDefaultValue = false)]
        public DateTime SubmissionTime { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "instTitle", EmitDefaultValue = false)]
        public string InstanceTitle { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "priority", EmitDefaultValue = true)]
        public int Priority { get; set; }
    }

    /// <summary>
    /// Same rules as BpUserTasks, but this contract carries SubmissionId and Comment where that one
    /// carries ResumeId.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "bpCompletedTasks", Namespace = "")]
    public class BpCompletedTasks
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "instanceId", EmitDefaultValue = false)]
        public int InstanceId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "submissionId", EmitDefaultValue = false)]
        public int SubmissionId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "submitter", EmitDefaultValue = false)]
        public string Submitter { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "time", EmitDefaultValue = false)]
        public DateTime Time { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "submissionTime", EmitDefaultValue = false)]
        public DateTime SubmissionTime { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "comment", EmitDefaultValue = false)]
        public string Comment { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "instTitle", EmitDefaultValue = false)]
        public string InstanceTitle { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "priority", EmitDefaultValue = true)]
        public int Priority { get; set; }
    }

    /// <summary>
    /// Because default values are not emitted, a count of 0 or a null FutureDue is absent from the
    /// output, and readers must treat a missing member as zero or empty.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "bpFocusDataTasks", Namespace = "")]
    public class BpFocusDataTasks
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "allPendingtasks", EmitDefaultValue = false)]
        public int AllPendingTasks { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "allOverdue", EmitDefaultValue = false)]
        public int AllOverdue { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "futureDue", EmitDefaultValue = false)]
        public Dictionary<string, int> FutureDue { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties also take part in the contract; when status or delay is
    /// absent on read, they keep their defaults of null and 0.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "bpInstanceFocusRequest", Namespace = "")]
    public class BpInstanceFocusRequest
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "status", EmitDefaultValue = false)]
        public int[] status;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "delay", EmitDefaultValue = false)]
        public int delay;
    }

    public class MyReportingView : UserViewBase
    {
        /// <summary>
        /// The identity argument is neither used nor stored, and the constructor sets no members.
        /// </summary>
        public MyReportingView(ObnevioIdentity identity)
        {

        }
    }

    public class AvailableForms : UserViewBase
    {
        /// <summary>
        /// Holds one page of results; the private setter means only the constructor fills it.
        /// </summary>
        public List<UserForms> ListUF { get; private set; }

        public AvailableForms(int[] formIds, int pageIndex = 1, string filter = "", int pageSize = 20)
        {
            // The paging values are stored before the query runs because the Skip and Take below
            // read PageIndex and PageSize, not the parameters.
            PageSize = pageSize;
            PageIndex = pageIndex;
            Filter = filter;

            // The context is disposed at the end of this block, so both the page and the count are
            // executed inside it by ToList and Count.
            using (var entityContext = new LFFormsEntities())
            {
                var list = entityContext.cf_forms;

                // An array holding only -1 means no id restriction; any other array limits results
                // to those ids, so an empty array returns no rows.
                if (formIds.Length == 1 && formIds[0] == -1)
                {
                    // Only builds the query; nothing runs until ToList and Count below.
                    IQueryable<UserForms> children = list
                        .Where(r => r.name.Contains(filter))
                        .OrderByDescending(r => r.date_created)
                        .Select(r => new UserForms { FormId = r.form_id, FormName = r.name, FormDescription = r.description });

                    // PageIndex is 1-based: with PageIndex 3 and PageSize 20, the query skips 40
                    // rows and takes rows 41 to 60. Count is then issued as a second query on the
                    // unpaged query, so it gives the total number of matches.
                    ListUF = children.Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    TotalItemCount = children.Count();
                }
                else
                {
                    // Adds the id restriction to the same name filter; formIds.Contains is sent to
                    // the database as a membership test on form_id.
                    IQueryable<UserForms> children = list
                        .Where(r => r.name.Contains(filter))
                        .Where(r => formIds.Contains(r.form_id))
                        .OrderByDescending(r => r.date_created)
                        .Select(r => new UserForms { FormId = r.form_id, FormName = r.name, FormDescription = r.description });
                    ListUF = children.Skip((PageIndex - 1) * PageSize).Take(PageSize).ToList();
                    TotalItemCount = children.Count();
                }


            }
            // The page count rounds up: 45 items at 20 per page gives 2.25, which becomes 3 pages,
            // and 0 items give 0 pages.
            TotalPageCount = (int)Math.Ceiling((double)TotalItemCount / PageSize);
        }
    }
}
