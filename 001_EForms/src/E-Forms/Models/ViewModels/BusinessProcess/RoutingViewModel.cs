using System.Linq;
using Newtonsoft.Json;

namespace E_Forms.Models.ViewModels.BusinessProcess
{
    /// <summary>The process modeler's page of a business process: its processes (the main one and its subprocesses) as the modeler draws them.</summary>
    public class RoutingViewModel : BaseViewModel
    {
        public RoutingViewModel(int bpId)
        {
            BusinessProcessId = bpId;
        }

        /// <summary>The processes with their steps, sequence flows, milestones and lanes, as JSON (set by <see cref="GetSerializedProcessData"/>).</summary>
        public string SerializedProcessData { get; private set; }

        /// <summary>Reads the business process's processes and their diagrams (what is not deleted) into <see cref="SerializedProcessData"/>.</summary>
        public void GetSerializedProcessData()
        {
            var processes = AppContext.BusinessProcessRepository.GetProcessesByBusinessProcessId(BusinessProcessId).Where(p => !p.IsDeleted).Select(p => new
            {
                processId = p.process_id,
                parentProcessId = p.parent_process_id,
                name = p.process_name,
                steps = p.cf_bp_steps.Where(s => !s.IsDeleted).Select(s => new
                {
                    stepId = s.step_id,
                    name = s.name,
                    stepType = s.step_type,
                    stepSubType = s.step_sub_type,
                    subProcessId = s.subprocess_id,
                    definition = s.definition_json,
                    style = s.style_json
                }),
                sequenceFlows = p.cf_bp_transitions.Select(t => new
                {
                    id = t.id,
                    name = t.name,
                    sourceId = t.source_step_id,
                    targetId = t.target_step_id,
                    isDefault = t.IsDefault,
                    definition = t.definition_json
                }),
                milestones = p.cf_bp_milestones.Where(m => m.is_deleted == 0).OrderBy(m => m.m_order).Select(m => new { id = m.milestone_id, name = m.name }),
                lanes = p.cf_bp_swimming_lanes.Where(l => l.is_deleted == 0).OrderBy(l => l.s_order).Select(l => new { id = l.swimming_lane_id, name = l.name })
            }).ToList();
            SerializedProcessData = JsonConvert.SerializeObject(processes);
        }
    }

    /// <summary>An e-mail template's subject and body as the process modeler fills a new notification with them.</summary>
    public class EmailTemp
    {
        public string Title { get; set; }
        public string Body { get; set; }
    }
}
