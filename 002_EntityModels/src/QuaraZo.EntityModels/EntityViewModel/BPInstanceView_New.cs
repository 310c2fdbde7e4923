using System;
using System.Collections.Generic;
using QuaraZo.CommonUtils.DataFilter;

namespace QuaraZo.EntityModels.EntityViewModel
{
    /// <summary>A page of a report (custom report or instance monitor): the instances' rows with the columns shown.</summary>
    public class BPInstanceMetric
    {
        public int? bp_id { get; set; }
        public int view_id { get; set; }
        public int sub_view_id { get; set; }
        public int? milestone_id { get; set; }
        public List<ColumnParameter> shown_columns { get; set; }
        public Dictionary<Guid, List<BPInstanceAttrItem>> attribute_dict { get; set; }
        public int total_count { get; set; }
        public List<BPInstanceView_New> row_list { get; set; }
    }

    /// <summary>A business process instance as a report row shows it; dates are text in the viewer's time zone.</summary>
    public class BPInstanceView_New
    {
        public int bp_instance_id { get; set; }
        public int bp_id { get; set; }
        public int process_id { get; set; }
        public string process_name { get; set; }
        public string title { get; set; }
        public int main_status { get; set; }
        public bool hasError { get; set; }
        public bool is_archived { get; set; }
        public UserStubDC initiator { get; set; }
        public string initiator_ip_address { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public string last_updated { get; set; }
        public double? cycle_time { get; set; }
        public IEnumerable<WorkerInstanceViewForInstanceTable> work_instances { get; set; }
        public IEnumerable<WorkerInstanceViewForInstanceTable> finished_work_instances { get; set; }
        public IEnumerable<int> suspended_service_tasks { get; set; }
        public IEnumerable<int> suspended_signal_events { get; set; }
        public IEnumerable<int> suspended_error_events { get; set; }
        public IEnumerable<int> suspended_gateways { get; set; }
        public IEnumerable<int> suspended_sub_processes { get; set; }
        public int suspended_tasks_count { get; set; }
        public IEnumerable<cf_bp_data> variable_data { get; set; }
        public List<VariableData> variable_list { get; set; }
        public HashSet<AttachmentVariables> attachments { get; set; }
    }

    /// <summary>Where a running instance is: a worker instance with its step, task and approvers, as a report row shows it.</summary>
    public class WorkerInstanceViewForInstanceTable
    {
        public int worker_id { get; set; }
        public string resume_id { get; set; }
        public string step_name { get; set; }
        public string step_type { get; set; }
        public string step_sub_type { get; set; }
        public string milestone_name { get; set; }
        public string form_name { get; set; }
        public int status { get; set; }
        public string step_start_date { get; set; }
        public List<string> approver_list { get; set; }
    }

    /// <summary>The value(s) of one variable of an instance (one repeat of it in a collection).</summary>
    public class VariableData
    {
        public int attribute_id { get; set; }
        public string member_path { get; set; }
        public string member_type { get; set; }
        public int repeat_id { get; set; }
        public IEnumerable<string> values { get; set; }
    }

    /// <summary>The files of an attachment variable.</summary>
    public class AttachmentVariableData : VariableData
    {
        public new IEnumerable<AttachmentVariables> values { get; set; }
    }

    /// <summary>A file of an attachment variable (id -1 when the file is deleted).</summary>
    public class AttachmentVariables
    {
        public int? attachment_id { get; set; }
        public string file_name { get; set; }
    }
}
