using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>The columns of a task list (the ids a user may choose to show), with their default headings.</summary>
    public static class TaskConstants
    {
        /// <summary>
        /// Sort matches these ids case-sensitively. "initiator", "team" and "startDate" have no
        /// case there and sort by creation date.
        /// </summary>
        public static readonly Dictionary<string, string> DEFAULT_DISPLAY_NAMES = new Dictionary<string, string>
        {
            { "taskName", "Task" },
            { "processName", "Process" },
            { "instanceName", "Instance" },
            { "initiator", "Initiator" },
            { "taskOwner", "Assigned to" },
            { "team", "Team" },
            { "startDate", "Start date" },
            { "dueDate", "Due date" },
            { "priority", "Priority" }
        };
    }

    /// <summary>
    /// The task lists of the monitor and the insights report (webapi/v1/taskmetric): the open tasks of a business process, for
    /// a user who may monitor its instances, and the signed-in user's own tasks (assigned to the user or available to the user);
    /// searched, sorted, a page of them, with the task fields asked for. The filter (JSON) may name a step (stepId). Where the
    /// server turns the monitor's expensive search off, the search looks in the task (step) name only, else also in the
    /// process's and the instance's names. The task mode and retrieval mode say which page asks (the default task list).
    /// </summary>
    public class TaskMetricServices : WorkerResumeServices
    {
        private readonly string _Filter;
        private readonly bool _DisableMonitorExpensiveSearch;

        public TaskMetricServices(IWebApiContext webApiContext) : this(webApiContext, "all", "", "default", "", false)
        {
        }

        /// <summary>
        /// taskMode and retrievalMode say which page asks. The filter is parsed on each call to
        /// Get.
        /// </summary>
        public TaskMetricServices(IWebApiContext webApiContext, string taskFields, string filter, string taskMode, string retrievalMode, bool disableMonitorExpensiveSearch)
            : base(webApiContext, "all", taskFields, "", "none", "", "all", "all")
        {
            _Filter = filter;
            _DisableMonitorExpensiveSearch = disableMonitorExpensiveSearch;
        }

        /// <summary>
        /// The open tasks of the business process <paramref name="bpid"/>; refused (BPMonitorNotExist) where there is no such
        /// process and (AccessDenied) for a user who may not monitor its instances.
        /// </summary>
        public TaskMetricDCListResponse Get(int bpid, string sortBy, string thenSortBy, string searchBy, int limit, int offset)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            // The existence check comes first. A missing process, or one marked deleted
            // (is_deleted = 1), gives BPMonitorNotExist whatever the user's rights.
            if (!db.cf_business_processes.Any(b => b.bp_id == bpid && b.is_deleted != 1))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPMonitorNotExist);
            }
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, bpid))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
            }

            // Search always excludes instances whose submission data was removed, even with no
            // search text.
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = Search(searchBy)
                .And(wr => wr.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id == bpid);
            // A malformed filter, or a stepId that is not an integer, throws here.
            int? stepId = FilterStepId();
            if (stepId.HasValue)
            {
                where = where.And(wr => wr.step_id == stepId.Value);
            }

            IQueryable<cf_bp_worker_instnc_to_resume> tasks = db.cf_bp_worker_instnc_to_resume.Where(where);
            // Skip needs an ordered query in LINQ to Entities, and Sort always orders. thenSortBy
            // is added as a secondary key. A negative offset counts as 0.
            IQueryable<cf_bp_worker_instnc_to_resume> page = Sort(Sort(tasks, sortBy, false), thenSortBy, true).Skip(Math.Max(offset, 0));
            // A negative limit means no limit. A limit of 0 gives an empty page but still the full
            // count.
            if (limit >= 0)
            {
                page = page.Take(limit);
            }
            // The count covers every match, not just the page, and runs as its own query.
            var response = new TaskMetricDCListResponse { Tasks = new WorkerResumeDCList(), TotalCount = tasks.Count() };
            foreach (var task in page.ToList())
            {
                response.Tasks.Add(ConvertToDataContract(_WebApiContext, task));
            }
            return response;
        }

        /// <summary>The signed-in user's tasks: those assigned to the user and those available to the user that nobody took.</summary>
        public TaskMetricDCListResponse GetUserTasks(string sortBy, string thenSortBy, string searchBy, int limit, int offset)
        {
            // These are the user's own tasks ("self" as assignee), listed through the user's task
            // list.
            var own = new WorkerResumeServices(_WebApiContext, "all", "all", "self", "none", "", "all", "all");
            bool cheap = _DisableMonitorExpensiveSearch;
            // The search text always goes to the first search argument. The next two are blanked
            // when the expensive search is off.
            WorkerResumeDCListResponse tasks = own.Get(_WebApiContext, limit, Math.Max(offset, 0), WorkerResumeSort(sortBy), WorkerResumeSort(thenSortBy),
                searchBy ?? "", cheap ? "" : searchBy ?? "", cheap ? "" : searchBy ?? "", "", "", "", "", "", true, "");
            // A missing total counts as 0.
            var response = new TaskMetricDCListResponse { Tasks = new WorkerResumeDCList(), TotalCount = tasks.TotalCount ?? 0 };
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            // Each task is loaded again by resume id, so conversion uses this service's task
            // fields. That is one query per task. First throws if the row is gone by then.
            foreach (var task in tasks.WorkerResumeDCList)
            {
                // with the task fields asked for
                response.Tasks.Add(ConvertToDataContract(_WebApiContext, db.cf_bp_worker_instnc_to_resume.First(wr => wr.resume_id == task.ResumeId)));
            }
            return response;
        }

        /// <summary>
        /// The actions the tasks of the business process <paramref name="bpid"/> (none given: of every process the user may
        /// monitor) were submitted with, each once, in alphabetical order.
        /// </summary>
        public TaskSubmissionActionsDC GetTaskSubmissionActions(int? bpid)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            // Actions that are null or empty, and submissions with no instance, never count.
            IQueryable<cf_submissions> submissions = db.cf_submissions.Where(s => s.action != null && s.action != "" && s.cf_bp_main_instances != null);
            if (bpid.HasValue)
            {
                // The right is checked only for a given process. This method makes no existence
                // check.
                if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, bpid.Value))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }
                submissions = submissions.Where(s => s.cf_bp_main_instances.cf_bp_processes.bp_id == bpid.Value);
            }
            else
            {
                // A null list leaves every process in. An empty list yields no actions.
                List<int> monitored = LfFormsRoles.Current.BusinessProcessesThatHasRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE);
                if (monitored != null)
                {
                    submissions = submissions.Where(s => monitored.Contains((int)s.cf_bp_main_instances.cf_bp_processes.bp_id));
                }
            }
            // Distinct runs in the database under its collation. The order is then set in memory
            // by current culture, ignoring case.
            return new TaskSubmissionActionsDC { Actions = submissions.Select(s => s.action).Distinct().ToList().OrderBy(a => a, StringComparer.CurrentCultureIgnoreCase).ToList() };
        }

        // The tasks whose step's name (and, unless the expensive search is off, whose process's or instance's name) contains the text.
        private Expression<Func<cf_bp_worker_instnc_to_resume, bool>> Search(string searchBy)
        {
            Expression<Func<cf_bp_worker_instnc_to_resume, bool>> where = wr => wr.cf_bp_worker_instances.cf_bp_main_instances.submission_data_removed == false;
            if (string.IsNullOrEmpty(searchBy))
            {
                return where;
            }
            if (_DisableMonitorExpensiveSearch)
            {
                // Contains becomes a LIKE match, so case sensitivity follows the database
                // collation.
                return where.And(wr => wr.step_name.Contains(searchBy));
            }
            return where.And(wr => wr.step_name.Contains(searchBy)
                || wr.cf_bp_worker_instances.cf_bp_main_instances.title.Contains(searchBy)
                || wr.cf_bp_worker_instances.cf_bp_main_instances.bp_name.Contains(searchBy));
        }

        private int? FilterStepId()
        {
            if (string.IsNullOrWhiteSpace(_Filter))
            {
                return null;
            }
            JToken stepId = JObject.Parse(_Filter)["stepId"];
            // A missing or null stepId gives no step filter. Example: {"stepId": 12} gives 12. A
            // numeric string such as "12" also converts.
            return stepId == null || stepId.Type == JTokenType.Null ? (int?)null : stepId.Value<int>();
        }

        // Sorts by a column of TaskConstants ("_asc" or "_des"), the start date where the column is none of them.
        private static IQueryable<cf_bp_worker_instnc_to_resume> Sort(IQueryable<cf_bp_worker_instnc_to_resume> tasks, string sort, bool then)
        {
            // Any "_des" ending, in any case, sorts descending, and anything else ascending. The
            // column is the text before the first '_'. Example: "dueDate_des" gives due date,
            // descending.
            bool descending = sort != null && sort.EndsWith("_des", StringComparison.OrdinalIgnoreCase);
            string column = (sort ?? "").Split('_')[0];
            switch (column)
            {
                case "taskName":
                    return Order(tasks, wr => wr.step_name, descending, then);
                case "processName":
                    return Order(tasks, wr => wr.cf_bp_worker_instances.cf_bp_main_instances.bp_name, descending, then);
                case "instanceName":
                    return Order(tasks, wr => wr.cf_bp_worker_instances.cf_bp_main_instances.title, descending, then);
                case "taskOwner":
                    return Order(tasks, wr => wr.task_owner_snapshot.username, descending, then);
                case "dueDate":
                    return Order(tasks, wr => wr.due_date, descending, then);
                case "priority":
                    return Order(tasks, wr => wr.current_priority, descending, then);
                default:
                    return Order(tasks, wr => wr.date_created, descending, then);
            }
        }

        private static IQueryable<cf_bp_worker_instnc_to_resume> Order<TKey>(IQueryable<cf_bp_worker_instnc_to_resume> tasks, Expression<Func<cf_bp_worker_instnc_to_resume, TKey>> key, bool descending, bool then)
        {
            var ordered = tasks as IOrderedQueryable<cf_bp_worker_instnc_to_resume>;
            // An Entity Framework query may already pass the IOrderedQueryable cast before any
            // OrderBy. The expression type shows whether an order was really applied, and ThenBy
            // only extends a real one.
            if (then && ordered != null && tasks.Expression.Type == typeof(IOrderedQueryable<cf_bp_worker_instnc_to_resume>))
            {
                return descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
            }
            // A fresh OrderBy replaces any earlier order.
            return descending ? tasks.OrderByDescending(key) : tasks.OrderBy(key);
        }

        // The user's task list names the same columns in its own words.
        private static string WorkerResumeSort(string sort)
        {
            // This uses the same suffix rule. Example: "taskName_des" gives "stepname_des".
            // taskOwner, instanceName and unknown columns fall back to "date".
            string direction = sort != null && sort.EndsWith("_des", StringComparison.OrdinalIgnoreCase) ? "_des" : "_asc";
            switch ((sort ?? "").Split('_')[0])
            {
                case "taskName":
                    return "stepname" + direction;
                case "processName":
                    return "process" + direction;
                case "dueDate":
                    return "duedate" + direction;
                case "priority":
                    return "priority" + direction;
                case "initiator":
                    return "initiator" + direction;
                default:
                    return "date" + direction;
            }
        }
    }
}
