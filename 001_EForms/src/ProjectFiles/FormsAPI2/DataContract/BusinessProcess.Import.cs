using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The write side of the process export model, as the process import (BPXmlHelper) writes an uploaded file back: the
    /// mirror of <see cref="GetAllDataFromDb"/> and <see cref="GetImportDataFromDb"/>.
    /// </summary>
    public partial class BusinessProcess
    {
        [DataMember(Order = 29, Name = "friendlyName", EmitDefaultValue = false)]
        public string FriendlyName { get; set; }

        /// <summary>The tenant the imported business process belongs to (the importing user's).</summary>
        [IgnoreDataMember]
        public int TenantId { get; set; }

        /// <summary>The SID of who last changed the process's status (its publishing), kept while it is overwritten.</summary>
        [IgnoreDataMember]
        public string StatusUpdatedBySID { get; set; }

        /// <summary>
        /// Writes the business process of the file into <paramref name="BpContext"/> (a new row, or the one it overwrites, whose
        /// processes the caller has marked deleted): its columns, and its processes with their variables, transitions, steps,
        /// forms and task reminders as new rows. The ids of the file stay in the new rows until <see cref="E_Forms.Handlers.IdMap"/>
        /// maps them once the rows have theirs; <paramref name="context"/> keeps what it needs: the new step of each step id of
        /// the file, and, on an overwrite, the step each old step of the same unique id became (old steps the file no longer has
        /// are marked deleted). The caller saves.
        /// </summary>
        public void WriteDataToDb(bool overwrite, cf_business_processes BpContext, BusinessProcessContext context, bool forceIgnoreLimits = false,
            Dictionary<string, string> Warnings = null, List<LFFormsException> warningExceptions = null,
            ProfileCredentialHandling credentialFormat = ProfileCredentialHandling.OnlyEncryptedCredentialsInJsonFormat)
        {
            var cf_bp = BpContext;
            cf_bp.name = Name;
            cf_bp.description = Description;
            cf_bp.created_by = overwrite ? cf_bp.created_by : CreatedBy;
            cf_bp.date_created = overwrite ? cf_bp.date_created : (DateCreated ?? DateTime.UtcNow);
            cf_bp.updated_by = UpdatedBy;
            cf_bp.date_updated = DateTime.UtcNow;
            cf_bp.pm_date_updated = DateTime.UtcNow;
            cf_bp.update_option = UpdateOption;
            cf_bp.status_date_updated = StatusDateUpdated;
            var statusUpdater = StatusUpdatedBySID == null || _AppContext == null ? null : _AppContext.UserRepository.GetUserBySID(StatusUpdatedBySID);
            cf_bp.status_updated_by = statusUpdater != null ? statusUpdater.username : StatusUpdatedBy;
            cf_bp.is_archived = (short)(IsArchived ? 1 : 0);
            cf_bp.is_activated = (short)(IsActivated ? 1 : 0);
            cf_bp.is_deleted = 0;
            cf_bp.is_savetolf = (short)(IsSaveToLF ? 1 : 0);
            cf_bp.is_triggerpublic = (short)(IsTriggerPublic ? 1 : 0);
            cf_bp.savetolf_format = SaveToLFFormat;
            cf_bp.is_savetolf_xml_included = (short)(IsSaveToLFFormatIncluded ? 1 : 0);
            cf_bp.style_json = StyleJson;
            cf_bp.friendly_name = FriendlyName;
            cf_bp.tenant_id = TenantId;
            cf_bp.unique_id = (overwrite || context.bpNotInCurServer) && UniqueId != Guid.Empty ? UniqueId : Guid.NewGuid();
            cf_bp.storage_type = StorageType ?? 0;
            cf_bp.volume_id = StorageType == 1 ? VolumeId : null;
            cf_bp.terminal_email_template = TerminalNotification == null ? null : ProcessImport.BaseNotification.Serialize(TerminalNotification);
            cf_bp.suspend_email_template = SuspendNotification == null ? null : ProcessImport.BaseNotification.Serialize(SuspendNotification);

            var oldSteps = overwrite
                ? cf_bp.cf_bp_processes.SelectMany(p => p.cf_bp_steps).Where(s => s.unique_id.HasValue && s.is_deleted == 0).ToList()
                : new List<cf_bp_steps>();
            if (overwrite)
            {
                foreach (var replaced in cf_bp.cf_bp_processes.Where(p => p.is_deleted == 1))
                {
                    replaced.is_global = 0; // the written top-level process is the business process's global one (its form by the friendly name)
                }
            }

            var processes = new Dictionary<int?, cf_bp_processes>();
            var steps = new Dictionary<int, cf_bp_steps>();
            var forms = new Dictionary<int, cf_forms>();
            var datasets = new Dictionary<string, cf_bp_dataset>();
            var root = Processes.Find(p => !p.RootProcessId.HasValue) ?? Processes.First();
            foreach (var p in new[] { root }.Concat(Processes.Where(p => p != root)))
            {
                p.PrepareForWrite();
                var cf_p = new cf_bp_processes { unique_id = Guid.NewGuid() };
                p.WriteDataToDb(cf_p, p == root ? null : processes[root.ProcessId], p == root ? null : root, steps, forms, datasets, true, Warnings);
                cf_p.is_activated = 0;
                cf_p.is_deleted = 0;
                foreach (var reminder in p.TaskReminders ?? new TaskReminderList())
                {
                    if (!reminder.IsDeleted)
                    {
                        cf_p.cf_bp_task_reminders.Add(new cf_bp_task_reminders());
                    }
                }
                // its variables: members of the top-level process's starting entity, named and typed as the file's variables
                var start = p == root ? cf_p.starting_entity = EntityFactory.Current.CreateRootProcessEntity(_AppContext.GetPersistenceContext().cf_tenants.Find(TenantId)) : processes[root.ProcessId].starting_entity;
                foreach (var d in datasets.Where(d => d.Value.member == null))
                {
                    var v = (p.Variables ?? new VariableList()).Find(x => x.AttributeId.ToString() == d.Key);
                    d.Value.member = MemberFactory.Current.CreatePrimitiveMember(v?.Name ?? d.Value.attribute_name, v?.DisplayName ?? d.Value.attribute_name,
                        v?.Type ?? VariableHelper.Current.getPrimitiveDataType(d.Value.attribute_type), start, v?.Multiplicity);
                }
                processes.Add(p.ProcessId, cf_p);
                cf_bp.cf_bp_processes.Add(cf_p);
            }

            // the forms of the root process that no step shows
            foreach (var f in root.Forms.Where(f => !forms.ContainsKey(f.FormId)))
            {
                var cf_f = new cf_forms();
                f.WriteDataToDb(cf_f, true, datasets, Warnings, true);
                processes[root.ProcessId].cf_forms.Add(cf_f);
                forms.Add(f.FormId, cf_f);
            }
            foreach (var cf_f in forms.Values.Where(f => f.unique_id == Guid.Empty))
            {
                cf_f.unique_id = Guid.NewGuid();
            }

            // the columns the steps' own write leaves out, the called sub processes, and the step map
            foreach (var s in Processes.SelectMany(p => p.Steps))
            {
                var cf_s = steps[s.StepId];
                cf_s.step_sub_type = s.StepSubtype;
                cf_s.unique_id = s.UniqueId ?? Guid.NewGuid();
                if (cf_s.cf_bp_step_form_mapping != null)
                {
                    // its form mapping takes the new step's id when saved, not the file's (an overwritten step may still hold it)
                    cf_s.cf_bp_step_form_mapping.step_id = 0;
                }
                if (s.SubProcessId.HasValue && processes.ContainsKey(s.SubProcessId))
                {
                    cf_s.cf_bp_subprocesses_called = processes[s.SubProcessId];
                }
                context.StepCollection[s.StepId.ToString()] = cf_s;
                var old = oldSteps.FirstOrDefault(o => o.unique_id == cf_s.unique_id);
                if (old != null)
                {
                    context.StepUniqueIdMapping[cf_s.unique_id.Value] = cf_s.unique_id.Value;
                    context.OldSteps[old.step_id] = cf_s;
                }
            }
            foreach (var old in oldSteps.Where(o => !context.OldSteps.ContainsKey(o.step_id)))
            {
                old.is_deleted = 1;
            }

            foreach (var p in processes.Where(p => p.Key.HasValue))
            {
                context.ProcessMap[p.Key.Value] = p.Value;
                if (p.Value.root_process_id.HasValue && processes.ContainsKey(p.Value.root_process_id))
                {
                    p.Value.cf_bp_processes_root = processes[p.Value.root_process_id];
                }
                if (p.Value.parent_process_id.HasValue && processes.ContainsKey(p.Value.parent_process_id))
                {
                    p.Value.cf_bp_processes_parent = processes[p.Value.parent_process_id];
                }
            }
            foreach (var f in forms)
            {
                context.FormMap[f.Key] = f.Value;
            }
            foreach (var d in datasets)
            {
                context.VariableMap[d.Key] = d.Value;
            }
        }
    }

    /// <summary>What the import of one business process keeps while it writes and then maps the ids of the file.</summary>
    public class BusinessProcessContext
    {
        /// <summary>No business process of this installation has the file's unique id (the file comes from elsewhere).</summary>
        public bool bpNotInCurServer { get; set; }

        /// <summary>The importing user is a system administrator.</summary>
        public bool IsSystemAdmin { get; set; }

        /// <summary>The new step of each step id of the file (as text).</summary>
        public Dictionary<string, cf_bp_steps> StepCollection { get; } = new Dictionary<string, cf_bp_steps>();

        /// <summary>On an overwrite: the unique ids of the old steps that the file still has, to the new step's unique id.</summary>
        public Dictionary<Guid, Guid> StepUniqueIdMapping { get; } = new Dictionary<Guid, Guid>();

        /// <summary>On an overwrite: the new step that each old step of the same unique id became, by the old step's id.</summary>
        public Dictionary<int, cf_bp_steps> OldSteps { get; } = new Dictionary<int, cf_bp_steps>();

        /// <summary>The new process, form and variable (dataset attribute, by its id as text) of each id of the file.</summary>
        public Dictionary<int, cf_bp_processes> ProcessMap { get; } = new Dictionary<int, cf_bp_processes>();
        public Dictionary<int, cf_forms> FormMap { get; } = new Dictionary<int, cf_forms>();
        public Dictionary<string, cf_bp_dataset> VariableMap { get; } = new Dictionary<string, cf_bp_dataset>();
    }

    /// <summary>How the credentials of the repository profiles of a process file are read: only as encrypted JSON.</summary>
    public enum ProfileCredentialHandling
    {
        OnlyEncryptedCredentialsInJsonFormat
    }

    /// <summary>What an import does with a report of the file that one of the overwritten process has too.</summary>
    public enum ReportAction
    {
        Keep,
        Replace
    }

    /// <summary>The choice for one report on an overwrite: replace the process's report (target) by the file's (upload), or keep it.</summary>
    public class ReportUpdateConfig
    {
        public Guid? TargetReportId { get; set; }
        public Guid? UploadReportId { get; set; }
        public ReportAction Action { get; set; }
    }

    public partial class Process
    {
        /// <summary>Gives the lists a file may leave out their empty value, as the write of the process and its forms reads them.</summary>
        internal void PrepareForWrite()
        {
            Steps = Steps ?? new StepList();
            Forms = Forms ?? new FormList();
            Transitions = Transitions ?? new TransitionList();
            DatasetAttributes = DatasetAttributes ?? new DatasetAttributeList();
            DatasetCollections = DatasetCollections ?? new DatasetCollectionList();
            foreach (var f in Forms)
            {
                f.Fields = f.Fields ?? new FieldList();
                f.RuleList = f.RuleList ?? new RuleList();
                f.LookupRuleList = f.LookupRuleList ?? new LookupRuleList();
                f.Theme = f.Theme ?? new Theme();
            }
        }
    }
}
