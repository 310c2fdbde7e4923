/*
 * Builds a CSV export of one business process's main instances, or of their worker instances, and
 * returns the path of the written file. Export checks the file and data types and narrows the
 * process's non-archived instances by the filter's statuses. It turns each row into cells, with
 * dates converted from UTC into the requested zone, and writes the rows, header first, to a
 * uniquely named file in TempFolder. Quote escapes each cell.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using FormsModel.SharedContracts;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing engine service's export of process instances (ExportProcessInstance_Sync/_Async): the instances, or the
    /// tasks, of a business process that the list's filter keeps, written as a CSV file to the temporary folder (the setting
    /// TempFileFolderPath, else Forms in the system's temporary folder, as the web application reads it).
    /// </summary>
    public class ProcessInstanceExport
    {
        private readonly IEntityContext context;

        public ProcessInstanceExport(IEntityContext context)
        {
            this.context = context;
        }

        public static string TempFolder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["TempFileFolderPath"];
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "Forms") : folder;
            }
        }

        /// <summary>Writes the export and returns the path of its file.</summary>
        public string Export(ReportingExportParameters para)
        {
            if (para.FileType != ExportFileType.Csv)
            {
                throw new NotSupportedException("The routing engine service exports process instances to CSV only, not " + para.FileType + ".");
            }
            var filter = new BPInstancesFilter();
            filter.AppendFilter(para.Filter);
            // An empty zone id means UTC; an id the system does not know makes
            // FindSystemTimeZoneById throw before any query runs.
            TimeZoneInfo zone = string.IsNullOrEmpty(para.TimeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(para.TimeZone);
            string format = string.IsNullOrEmpty(para.DateTimeFormat) ? "yyyy-MM-dd HH:mm:ss" : para.DateTimeFormat;
            // Stored dates are read as UTC, and null gives an empty cell; a stored 13:00 becomes
            // 15:00 in a zone two hours ahead of UTC.
            Func<DateTime?, string> date = d => d.HasValue ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(d.Value, DateTimeKind.Utc), zone).ToString(format) : "";

            var db = context.GetPersistenceContext();
            var instances = db.cf_bp_main_instances.Where(i => i.cf_bp_processes.bp_id == para.BpId && i.status != 99); // 99: archived, left out as the listings do
            if (filter.Status != null)
            {
                // The statuses are cast to int and put in a list so the query can compare them
                // with the int status column.
                var states = filter.Status.Select(s => (int)s).ToList();
                instances = instances.Where(i => states.Contains(i.status));
            }

            var rows = new List<string[]>();
            if (para.DataType == ExportDataType.TaskInstance)
            {
                rows.Add(new[] { "Instance ID", "Task ID", "Step", "Status", "Updated" });
                // Instance ids are loaded first; the task query then keeps the worker instances of
                // those instances, ordered by task id.
                var ids = instances.Select(i => i.bp_instance_id).ToList();
                foreach (var task in db.cf_bp_worker_instances.Where(w => ids.Contains(w.bp_instance_id)).OrderBy(w => w.instance_id).ToList())
                {
                    // A task without a step gives an empty Step cell, and its status is written as
                    // its number.
                    rows.Add(new[] { task.bp_instance_id.ToString(), task.instance_id.ToString(), task.cf_bp_steps?.name, task.status.ToString(), date(task.update_date) });
                }
            }
            else if (para.DataType == ExportDataType.BPInstance)
            {
                rows.Add(new[] { "Instance ID", "Title", "Status", "Initiator", "Start date", "End date" });
                foreach (var instance in instances.OrderBy(i => i.bp_instance_id).ToList())
                {
                    // Unlike a task's status, an instance's status is written by its
                    // RoutingMainInstanceStatus name.
                    rows.Add(new[] { instance.bp_instance_id.ToString(), instance.title, ((RoutingMainInstanceStatus)instance.status).ToString(),
                        new QuaraZo.EntityModels.EntityViewModel.UserStubDC(instance.cf_user_snapshot).DisplayName, date(instance.start_date), date(instance.end_date) });
                }
            }
            else
            {
                throw new NotSupportedException("The routing engine service exports process instances and tasks, not " + para.DataType + ".");
            }

            Directory.CreateDirectory(TempFolder);
            // A new GUID in the name keeps concurrent exports from writing to the same file.
            string path = Path.Combine(TempFolder, "Export_" + Guid.NewGuid().ToString("N") + ".csv");
            // Each row becomes one line of comma-joined, quoted cells; the encoding writes a UTF-8
            // byte order mark first.
            File.WriteAllLines(path, rows.Select(r => string.Join(",", r.Select(Quote))), new UTF8Encoding(true));
            return path;
        }

        private static string Quote(string value)
        {
            value = value ?? "";
            // A cell is quoted only when it holds a comma, quote or line break, and its quotes are
            // doubled: a"b,c becomes "a""b,c".
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
