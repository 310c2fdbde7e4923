using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts.Reporting;
using QuaraZo.SharedServices.QueryServices;

namespace SharedServices.QueryServices
{
    /// <summary>
    /// The insights report's charts of a business process (webapi/v1/InsightsReport/GetParsedChartData/{chartType}), made from
    /// the process's finished tasks (cf_bp_worker_instance_history: started, first assigned, finished): "scatterPlot" (each
    /// task's count and average processing hours), "heatmap" (tasks finished by weekday and hour, in the user's time zone),
    /// "stackedBar" (each task's average waiting and processing hours) and "scorecard" (the process's instances: started,
    /// running, completed, and their average cycle hours). Other chart types have no service.
    /// </summary>
    public static class InsightsReportServiceFactory
    {
        public static InsightsReportService GetReportService(string chartType, IWebApiContext webApiContext)
        {
            switch (chartType)
            {
                case "scatterPlot":
                    return new ScatterPlotReportService(webApiContext);
                case "heatmap":
                    return new HeatmapReportService(webApiContext);
                case "stackedBar":
                    return new StackedBarReportService(webApiContext);
                case "scorecard":
                    return new ScorecardReportService(webApiContext);
                default:
                    return null;
            }
        }
    }

    /// <summary>An insights chart: refused (UnAuthorizedPath) for a user who may not monitor the process's instances.</summary>
    public abstract class InsightsReportService : ApiQueryServices
    {
        protected InsightsReportService(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        public InsightReportParsedDC ExecuteReportService(InsightsReportParameters parameters)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            if (parameters == null || !db.cf_business_processes.Any(b => b.bp_id == parameters.BpId && b.is_deleted != 1))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessNotFound);
            }
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, parameters.BpId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UnAuthorizedPath);
            }
            return Execute(parameters);
        }

        protected abstract InsightReportParsedDC Execute(InsightsReportParameters parameters);

        /// <summary>The finished tasks (user tasks) of the process in the period, with their step.</summary>
        protected List<cf_bp_worker_instance_history> FinishedTasks(InsightsReportParameters parameters)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            IQueryable<cf_bp_worker_instance_history> tasks = db.cf_bp_worker_instance_history.Include("cf_bp_steps")
                .Where(h => h.finish_date != null && h.start_date != null && h.cf_bp_worker_instances.cf_bp_main_instances.cf_bp_processes.bp_id == parameters.BpId);
            if (parameters.StartDate.HasValue)
            {
                DateTime start = parameters.StartDate.Value;
                tasks = tasks.Where(h => h.finish_date >= start);
            }
            if (parameters.EndDate.HasValue)
            {
                DateTime end = parameters.EndDate.Value;
                tasks = tasks.Where(h => h.finish_date <= end);
            }
            return tasks.ToList();
        }

        protected static string StepName(cf_bp_worker_instance_history task)
        {
            return task.cf_bp_steps?.name ?? Convert.ToString(task.step_id, CultureInfo.InvariantCulture);
        }

        protected static double Hours(DateTime? from, DateTime? to)
        {
            return from.HasValue && to.HasValue ? Math.Round(Math.Max(0, (to.Value - from.Value).TotalHours), 2) : 0;
        }
    }

    /// <summary>Each task (step): how many finished (x) and their average processing hours, started to finished (y).</summary>
    public class ScatterPlotReportService : InsightsReportService
    {
        public ScatterPlotReportService(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        protected override InsightReportParsedDC Execute(InsightsReportParameters parameters)
        {
            var result = new InsightReportParsedDC { ChartType = "scatterPlot", Labels = new List<string> { "count", "averageHours" } };
            foreach (var step in FinishedTasks(parameters).GroupBy(StepName).OrderBy(g => g.Key))
            {
                result.Series.Add(new InsightReportSeriesDC { Name = step.Key, Values = { step.Count(), Math.Round(step.Average(t => Hours(t.start_date, t.finish_date)), 2) } });
            }
            return result;
        }
    }

    /// <summary>How many tasks finished at each hour (columns 0-23) of each weekday (series Sunday to Saturday), in the user's time zone.</summary>
    public class HeatmapReportService : InsightsReportService
    {
        public HeatmapReportService(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        protected override InsightReportParsedDC Execute(InsightsReportParameters parameters)
        {
            TimeZoneInfo zone = _WebApiContext.CurrentLogonUserStub.GetTimeZone();
            var result = new InsightReportParsedDC { ChartType = "heatmap", Labels = Enumerable.Range(0, 24).Select(h => h.ToString(CultureInfo.InvariantCulture)).ToList() };
            var counts = new double[7, 24];
            foreach (var task in FinishedTasks(parameters))
            {
                DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(task.finish_date.Value, DateTimeKind.Utc), zone);
                counts[(int)local.DayOfWeek, local.Hour]++;
            }
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                result.Series.Add(new InsightReportSeriesDC { Name = day.ToString(), Values = Enumerable.Range(0, 24).Select(h => counts[(int)day, h]).ToList() });
            }
            return result;
        }
    }

    /// <summary>Each task (step, the categories): the average hours its tasks waited (started to first assigned) and were worked on (assigned to finished).</summary>
    public class StackedBarReportService : InsightsReportService
    {
        public StackedBarReportService(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        protected override InsightReportParsedDC Execute(InsightsReportParameters parameters)
        {
            var steps = FinishedTasks(parameters).GroupBy(StepName).OrderBy(g => g.Key).ToList();
            var waiting = new InsightReportSeriesDC { Name = "waiting" };
            var processing = new InsightReportSeriesDC { Name = "processing" };
            foreach (var step in steps)
            {
                waiting.Values.Add(Math.Round(step.Average(t => Hours(t.start_date, Assigned(t))), 2));
                processing.Values.Add(Math.Round(step.Average(t => Hours(Assigned(t), t.finish_date)), 2));
            }
            return new InsightReportParsedDC { ChartType = "stackedBar", Labels = steps.Select(s => s.Key).ToList(), Series = { waiting, processing } };
        }

        // A task never assigned on its own was assigned when it started.
        private static DateTime? Assigned(cf_bp_worker_instance_history task)
        {
            return task.task_first_assigned_date > DateTime.MinValue ? task.task_first_assigned_date : task.start_date;
        }
    }

    /// <summary>The process's instances started in the period: how many were started, are running and were completed, and their average cycle hours.</summary>
    public class ScorecardReportService : InsightsReportService
    {
        public ScorecardReportService(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        protected override InsightReportParsedDC Execute(InsightsReportParameters parameters)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            IQueryable<cf_bp_main_instances> instances = db.cf_bp_main_instances.Where(i => i.cf_bp_processes.bp_id == parameters.BpId);
            if (parameters.StartDate.HasValue)
            {
                DateTime start = parameters.StartDate.Value;
                instances = instances.Where(i => i.start_date >= start);
            }
            if (parameters.EndDate.HasValue)
            {
                DateTime end = parameters.EndDate.Value;
                instances = instances.Where(i => i.start_date <= end);
            }
            var list = instances.ToList();
            var completed = list.Where(i => i.end_date.HasValue).ToList();
            return new InsightReportParsedDC
            {
                ChartType = "scorecard",
                Labels = new List<string> { "started", "running", "completed", "averageCycleHours" },
                Series =
                {
                    new InsightReportSeriesDC
                    {
                        Name = "instances",
                        Values = { list.Count, list.Count - completed.Count, completed.Count, completed.Any() ? Math.Round(completed.Average(i => Hours(i.start_date, i.end_date)), 2) : 0 }
                    }
                }
            };
        }
    }
}
