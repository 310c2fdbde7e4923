using System;
using System.Collections.Generic;
using System.Linq;
using E_Forms.Infrastructure;
using Newtonsoft.Json.Linq;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using FormsResource.Properties;

namespace E_Forms.Handlers
{
    /// <summary>
    /// The id remapping of an imported business process. A process file names its processes, steps, forms and variables by the
    /// ids they had where it was exported; once the import has written them (<see cref="BusinessProcess.WriteDataToDb(bool, cf_business_processes, BusinessProcessContext, bool, Dictionary{string, string}, List{LFFormsException}, ProfileCredentialHandling)"/>)
    /// and they have their ids here, this maps the ids the new rows still hold (transitions, step definitions, called sub
    /// processes, report groupings) to the new ones, moves the running instances of an overwritten process to the steps that
    /// replaced theirs, and matches the dashboard viewers, participants and teams of the file with this installation's.
    /// </summary>
    public class IdMap
    {
        private static readonly string[] StepIdMembers = { "attachTo", "attachedToRef", "stepId", "targetStepId", "sourceStepId" };
        private static readonly string[] ProcessIdMembers = { "processId", "subProcessId", "subprocessId", "calledProcessId" };

        private readonly cf_business_processes dbBP;
        private readonly int upgradeStep;
        private readonly VariableList variables;
        private readonly BusinessProcessContext context;

        public IdMap(cf_business_processes dbBP, int upgradeStep, VariableList variables, BusinessProcessContext context)
        {
            this.dbBP = dbBP;
            this.upgradeStep = upgradeStep;
            this.variables = variables ?? new VariableList();
            this.context = context;
        }

        private IFormsEntities Db
        {
            get { return FormsAppContext.Current.GetPersistenceContext(); }
        }

        private int? NewStepId(int oldStepId)
        {
            cf_bp_steps step;
            return context.StepCollection.TryGetValue(oldStepId.ToString(), out step) ? step.step_id : (int?)null;
        }

        private int? NewProcessId(int oldProcessId)
        {
            cf_bp_processes process;
            return context.ProcessMap.TryGetValue(oldProcessId, out process) ? process.process_id : (int?)null;
        }

        /// <summary>
        /// Maps the file's ids the written processes still hold: the transitions' steps, the step and process ids in the steps'
        /// definitions and the called sub processes; the new variables get the paths of their new members (and their fields
        /// too), and a starting entity its process. On an overwrite, the running instances and waiting tasks at an old step the
        /// file still has (same unique id) move to the step that replaced it, and those old steps are then marked deleted (the
        /// rest were marked so by the write). Saved at once.
        /// </summary>
        public void RemapIdsForProcess(bool overwrite, cf_business_processes dbBP, Dictionary<string, cf_bp_steps> stepCollection, Dictionary<Guid, Guid> stepUniqueIdMapping, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            var newProcesses = context.ProcessMap.Values.ToList();
            foreach (var process in newProcesses)
            {
                if (process.starting_entity != null)
                {
                    process.starting_entity.top_level_process = process;
                }
                foreach (var dataset in process.cf_bp_dataset.Where(d => d.member_path == null))
                {
                    dataset.member_path = dataset.member_id.ToString();
                    foreach (var field in dataset.cf_fields)
                    {
                        field.MemberPath = dataset.member_path;
                    }
                }
                foreach (var transition in process.cf_bp_transitions)
                {
                    transition.source_step_id = NewStepId(transition.source_step_id) ?? transition.source_step_id;
                    transition.target_step_id = NewStepId(transition.target_step_id) ?? transition.target_step_id;
                    transition.process_id = process.process_id;
                }
                foreach (var step in process.cf_bp_steps)
                {
                    if (step.subprocess_id.HasValue)
                    {
                        step.subprocess_id = step.cf_bp_subprocesses_called != null ? step.cf_bp_subprocesses_called.process_id : NewProcessId(step.subprocess_id.Value) ?? step.subprocess_id;
                    }
                    step.definition_json = RemapDefinition(step.definition_json, step);
                }
            }

            if (overwrite)
            {
                var db = Db;
                foreach (var moved in context.OldSteps)
                {
                    int oldStepId = moved.Key;
                    var newStep = moved.Value;
                    if (!stepUniqueIdMapping.ContainsKey(newStep.unique_id ?? Guid.Empty))
                    {
                        continue;
                    }
                    var form = newStep.cf_bp_step_form_mapping?.cf_forms;
                    foreach (var worker in db.cf_bp_worker_instances.Where(w => w.current_step_id == oldStepId).ToList())
                    {
                        worker.current_step_id = newStep.step_id;
                        worker.current_process_id = newStep.process_id;
                    }
                    foreach (var task in db.cf_bp_worker_instnc_to_resume.Where(r => r.step_id == oldStepId).ToList())
                    {
                        task.step_id = newStep.step_id;
                        task.step_name = newStep.name;
                        if (form != null)
                        {
                            task.form_id = form.form_id;
                            task.form_name = form.name;
                        }
                    }
                    var oldStep = db.cf_bp_steps.FirstOrDefault(s => s.step_id == oldStepId);
                    if (oldStep != null)
                    {
                        oldStep.is_deleted = 1;
                    }
                }
                foreach (var process in context.ProcessMap)
                {
                    int oldProcessId = process.Key;
                    if (oldProcessId == process.Value.process_id)
                    {
                        continue;
                    }
                    foreach (var instance in db.cf_bp_main_instances.Where(m => m.process_id == oldProcessId && m.status == 1).ToList())
                    {
                        instance.process_id = process.Value.process_id;
                    }
                }
            }
            Db.SaveChanges();
        }

        // The step and process ids of the file in a step's definition, as the new ones.
        private string RemapDefinition(string definitionJson, cf_bp_steps step)
        {
            if (string.IsNullOrEmpty(definitionJson))
            {
                return definitionJson;
            }
            JObject definition;
            try
            {
                definition = JObject.Parse(definitionJson);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return definitionJson;
            }
            foreach (var property in definition.Descendants().OfType<JProperty>().ToList())
            {
                int oldId;
                if (property.Value.Type != JTokenType.Integer && property.Value.Type != JTokenType.String || !int.TryParse(property.Value.ToString(), out oldId))
                {
                    continue;
                }
                int? newId = null;
                if (StepIdMembers.Contains(property.Name))
                {
                    newId = property.Name == "stepId" && property.Parent == definition ? step.step_id : NewStepId(oldId);
                }
                else if (ProcessIdMembers.Contains(property.Name))
                {
                    newId = NewProcessId(oldId);
                }
                if (newId.HasValue)
                {
                    property.Value = property.Value.Type == JTokenType.String ? (JToken)newId.Value.ToString() : newId.Value;
                }
            }
            return definition.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Warns of the participants (by SID) and the teams (by id) that the user tasks of the written processes assign to and
        /// that this installation does not have: those tasks will find no one.
        /// </summary>
        public void FindInvalidParticipantsAndTeams(cf_business_processes dbBP, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            var db = Db;
            var missingParticipants = new SortedSet<string>();
            var missingTeams = new SortedSet<string>();
            foreach (var step in context.ProcessMap.Values.SelectMany(p => p.cf_bp_steps).Where(s => s.step_type == "userTask" && s.is_deleted == 0 && !string.IsNullOrEmpty(s.definition_json)))
            {
                JObject definition;
                try
                {
                    definition = JObject.Parse(step.definition_json);
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                    continue;
                }
                int teamId;
                var team = definition["teamId"];
                if (team != null && int.TryParse(team.ToString(), out teamId) && teamId > 0 && !db.team.Any(t => t.id == teamId))
                {
                    missingTeams.Add(string.Format("{0} ({1})", step.name, teamId));
                }
                var approvers = definition["approver"] as JArray;
                foreach (var approver in approvers ?? new JArray())
                {
                    string sid = (string)approver["sid"] ?? (string)approver["vl"];
                    if (string.IsNullOrEmpty(sid) || sid.StartsWith("/") || sid.StartsWith("{"))
                    {
                        continue;
                    }
                    if (!db.cf_users.Any(u => u.sid == sid) && !db.cf_usergroups.Any(g => g.sid == sid))
                    {
                        missingParticipants.Add((string)approver["dn"] ?? sid);
                    }
                }
            }
            if (missingParticipants.Count > 0)
            {
                Warnings["WRN_IMPORTED_PARTICIPANTS_NOT_FOUND"] = string.Format(Resources.WRN_IMPORTED_LIST_SOME_USERS_GROUPS_NOT_FOUND, string.Join(",", missingParticipants));
            }
            if (missingTeams.Count > 0)
            {
                Warnings["WRN_IMPORTED_TEAMS_NOT_FOUND"] = string.Format(Resources.WRN_IMPORTED_LIST_SOME_USERS_GROUPS_NOT_FOUND, string.Join(",", missingTeams));
            }
        }

        /// <summary>
        /// Makes the users and groups of the file's viewer list that this installation has (by SID) the viewers of the business
        /// process's dashboard of <paramref name="type"/>; on an overwrite without a list the dashboard keeps its viewers. Saved at once.
        /// </summary>
        public void RemapIdsForDashboardSecuritySetting(bool overwrite, cf_business_processes dbBP, ViewAcessList viewers, DashboardType type)
        {
            if (viewers == null && overwrite)
            {
                return;
            }
            var appContext = FormsAppContext.Current;
            var dashboard = appContext.DashboardRepository.GetDashboardByBpid(dbBP.bp_id, type);
            if (dashboard == null)
            {
                appContext.DashboardRepository.CreatePerformanceDashboard(dbBP);
                Db.SaveChanges();
                dashboard = appContext.DashboardRepository.GetDashboardByBpid(dbBP.bp_id, type);
            }
            var db = Db;
            var found = new List<cf_v_user_group_in_role>();
            foreach (var viewer in viewers ?? new ViewAcessList())
            {
                bool isGroup = viewer.Type == 1;
                int id = isGroup
                    ? db.cf_usergroups.Where(g => g.sid == viewer.Sid).Select(g => g.group_id).FirstOrDefault()
                    : db.cf_users.Where(u => u.sid == viewer.Sid).Select(u => u.user_id).FirstOrDefault();
                if (id != 0)
                {
                    viewer.UserGroupId = id;
                    found.Add(new cf_v_user_group_in_role { Id = id, Sid = viewer.Sid, Name = viewer.Name, IsGroup = isGroup });
                }
            }
            appContext.DashboardRepository.UpdateSecurity(dashboard.id, found);
            Db.SaveChanges();
        }

        /// <summary>
        /// Has the variable groupings a report part of the file names (its columns, sorts, summaries and grouping) group the
        /// written process's variables: each grouping gets the new attribute of each old attribute of the file it grouped (by
        /// name where the file's variables give it), and a grouping this installation does not have is made. A part that names a
        /// grouping none of whose variables the process has loses it, with a warning.
        /// </summary>
        public void RemapIdsForBpSubView(SubViewProfile subView, int bpId, Dictionary<string, string> Warnings, List<LFFormsException> warningExceptions)
        {
            var groupings = new HashSet<Guid>();
            foreach (var id in (subView.Columns ?? new List<ColumnParameter>()).Select(c => c.AttributesGroupingId)
                .Concat((subView.Sorts ?? new List<SortParameter>()).Select(s => s.AttributesGroupingId))
                .Concat((subView.Aggregations ?? new List<DataAggregationParameter>()).Select(a => a.AttributesGroupingId))
                .Concat((subView.GroupBy ?? new List<DataGroupingParameter>()).Select(g => g.AttributesGroupingId)))
            {
                if (id.HasValue)
                {
                    groupings.Add(id.Value);
                }
            }
            if (groupings.Count == 0)
            {
                return;
            }
            var db = Db;
            var newAttributes = context.ProcessMap.Values.SelectMany(p => p.cf_bp_dataset).Where(d => d.is_deleted != 1).ToList();
            var lost = new HashSet<Guid>();
            foreach (var grouping in groupings)
            {
                var oldAttributeIds = db.attributes_grouping_map.Where(m => m.attributes_grouping_key_guid == grouping).Select(m => m.attribute_id).ToList();
                var oldNames = variables.Where(v => oldAttributeIds.Contains(v.AttributeId ?? v.VariableId)).Select(v => v.Name).ToList();
                var mapped = oldAttributeIds.Select(id => { cf_bp_dataset d; return context.VariableMap.TryGetValue(id.ToString(), out d) ? d : null; })
                    .Where(d => d != null)
                    .Concat(newAttributes.Where(d => oldNames.Contains(d.attribute_name)))
                    .Distinct().ToList();
                if (mapped.Count == 0)
                {
                    lost.Add(grouping);
                    continue;
                }
                if (!db.attributes_grouping_key.Any(k => k.attributes_grouping_key_guid == grouping))
                {
                    db.attributes_grouping_key.Add(new attributes_grouping_key { attributes_grouping_key_guid = grouping, attributes_grouping_name = mapped.First().attribute_name });
                }
                foreach (var attribute in mapped.Where(d => !d.attributes_grouping_map.Any(m => m.attributes_grouping_key_guid == grouping)))
                {
                    attribute.attributes_grouping_map.Add(new attributes_grouping_map { attributes_grouping_key_guid = grouping, attribute_id = attribute.attribute_id });
                }
            }
            if (lost.Count > 0)
            {
                subView.Columns = subView.Columns?.Where(c => !c.AttributesGroupingId.HasValue || !lost.Contains(c.AttributesGroupingId.Value)).ToList();
                subView.Sorts = subView.Sorts?.Where(s => !s.AttributesGroupingId.HasValue || !lost.Contains(s.AttributesGroupingId.Value)).ToList();
                subView.Aggregations = subView.Aggregations?.Where(a => !a.AttributesGroupingId.HasValue || !lost.Contains(a.AttributesGroupingId.Value)).ToList();
                subView.GroupBy = subView.GroupBy?.Where(g => !g.AttributesGroupingId.HasValue || !lost.Contains(g.AttributesGroupingId.Value)).ToList();
                Warnings["WRN_REPORT_VARIABLES_NOT_FOUND" + bpId] = string.Format(Resources.WRN_IMPORTED_LIST_SOME_USERS_GROUPS_NOT_FOUND, string.Join(",", lost));
            }
            db.SaveChanges();
        }
    }
}
