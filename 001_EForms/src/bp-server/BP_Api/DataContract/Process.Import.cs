/*
 * Adds to the process data contract the parts that the export writes after its earlier members:
 * variables, task reminders, and the reports of a root process. GetImportDataFromDb fills these
 * from a process entity, reading each report's viewers through the database context when one is
 * available. Variable, VariableList and TaskReminderList give these parts their serialized element
 * names, and members holding their default value are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The rest of a process as the process export writes it and the import checks it: its variables, its task reminders
    /// and (the root process) the reports of its business process.
    /// </summary>
    public partial class Process
    {
        /// <summary>
        /// Orders 19 to 21 place these members after those numbered before them; with
        /// EmitDefaultValue off, a null list is not written.
        /// </summary>
        [DataMember(Order = 19, Name = "variables", EmitDefaultValue = false)]
        public VariableList Variables { get; set; }

        [DataMember(Order = 20, Name = "taskReminders", EmitDefaultValue = false)]
        public TaskReminderList TaskReminders { get; set; }

        /// <summary>
        /// GetImportDataFromDb sets this only for a root process that has a business process;
        /// otherwise it is left unset and, while null, not written.
        /// </summary>
        [DataMember(Order = 21, Name = "reports", EmitDefaultValue = false)]
        public List<ViewProfile> Reports { get; set; }

        /// <summary>Reads the process's variables and task reminders, and for a root process its business process's reports.</summary>
        private void GetImportDataFromDb(cf_bp_processes cf_p)
        {
            Variables = new VariableList();
            // Keeps dataset rows whose is_deleted is anything but 1; the member type id is cast to
            // primitive_type as it stands.
            Variables.AddRange(cf_p.cf_bp_dataset.Where(d => d.is_deleted != 1).Select(d => new Variable
            {
                VariableId = d.member_id,
                AttributeId = d.attribute_id,
                Name = d.member.name,
                DisplayName = d.member.display_name,
                Type = (primitive_type)d.member.member_type_id,
                Multiplicity = d.member.multiplicity,
                DefaultAttributeType = d.attribute_type,
                ProcessId = d.process_id
            }));
            TaskReminders = new TaskReminderList();
            // Every reminder is kept, deleted ones included, with the deleted flag carried along.
            TaskReminders.AddRange(cf_p.cf_bp_task_reminders.Select(r => new QuaraZo.Routing.TaskReminder { ReminderId = r.reminder_id, IsDeleted = r.is_deleted }));
            // A sub-process (one with a root process id) or a process without a business process
            // gets no reports.
            if (cf_p.root_process_id.HasValue || cf_p.cf_business_processes == null)
            {
                return;
            }
            // Uses the context the object holds, otherwise one from its application context; with
            // neither, reports are still written but without viewers.
            var db = _DB ?? (_AppContext != null ? _AppContext.GetPersistenceContext() : null);
            Reports = new List<ViewProfile>();
            foreach (var view in cf_p.cf_business_processes.cf_view_profile_by_bp.Where(v => !v.is_deleted))
            {
                var report = new ViewProfile { ViewId = view.view_id, Name = view.view_name, UniqueId = view.unique_id, IncludeArchivedInst = view.include_archived_inst, SubViews = null };
                // Lists every business process the report spans, not only this one.
                report.BpList = view.cf_business_processes.Select(b => new ViewBusinessProcess { Id = b.bp_id }).ToList();
                foreach (var viewer in view.cf_view_security)
                {
                    // Checked for each viewer; with no database the loop stops at once.
                    if (db == null)
                    {
                        break;
                    }
                    // Type 1 is a group, looked up by id; every other type is read as a user. One
                    // query runs per viewer, and a viewer whose group or user is not found is
                    // skipped.
                    if (viewer.type == 1)
                    {
                        var group = db.cf_usergroups.FirstOrDefault(g => g.group_id == viewer.user_group_id);
                        if (group != null)
                        {
                            // A group viewer is written with its SID, its full group name and tp
                            // "g".
                            report.Users.Add(new ViewUser { vl = group.sid, dn = group.full_group_name, tp = "g" });
                        }
                    }
                    else
                    {
                        var user = db.cf_users.FirstOrDefault(u => u.user_id == viewer.user_group_id);
                        if (user != null)
                        {
                            // A user viewer is written with its SID, its user name and tp "u".
                            report.Users.Add(new ViewUser { vl = user.sid, dn = user.username, tp = "u" });
                        }
                    }
                }
                Reports.Add(report);
            }
        }
    }

    /// <summary>A variable of a process (its dataset attribute), as the process export writes it.</summary>
    [DataContract(Name = "variable", Namespace = "")]
    public class Variable
    {
        /// <summary>
        /// With EmitDefaultValue off, a zero id, a null attribute id or a null name is left out of
        /// the output.
        /// </summary>
        [DataMember(Order = 0, Name = "variableId", EmitDefaultValue = false)]
        public int VariableId { get; set; }

        [DataMember(Order = 1, Name = "attributeId", EmitDefaultValue = false)]
        public int? AttributeId { get; set; }

        [DataMember(Order = 2, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 3, Name = "defaultAttributeType", EmitDefaultValue = false)]
        public string DefaultAttributeType { get; set; }

        [DataMember(Order = 4, Name = "processId", EmitDefaultValue = false)]
        public int ProcessId { get; set; }

        /// <summary>
        /// What an older process file's dataset attribute becomes as a variable (the import's upgrade): its display name, its type,
        /// the entity it is a member of (a collection's lookup entity, or the special Address entity), whether it shows in the
        /// instance summary, and, for a collection, its members.
        /// </summary>
        [DataMember(Order = 5, Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        /// <summary>
        /// The enum's default value (zero) is not written.
        /// </summary>
        [DataMember(Order = 6, Name = "type", EmitDefaultValue = false)]
        public primitive_type Type { get; set; }

        /// <summary>
        /// GetImportDataFromDb sets none of the entity members, IsUserInSummary or Members, so the
        /// export leaves them out.
        /// </summary>
        [DataMember(Order = 7, Name = "entityName", EmitDefaultValue = false)]
        public string EntityName { get; set; }

        [DataMember(Order = 8, Name = "entityNameSpace", EmitDefaultValue = false)]
        public string EntityNameSpace { get; set; }

        [DataMember(Order = 9, Name = "entityId", EmitDefaultValue = false)]
        public int? EntityId { get; set; }

        [DataMember(Order = 10, Name = "entityType", EmitDefaultValue = false)]
        public entity_type? EntityType { get; set; }

        [DataMember(Order = 11, Name = "multiplicity", EmitDefaultValue = false)]
        public int? Multiplicity { get; set; }

        [DataMember(Order = 12, Name = "isUserInSummary", EmitDefaultValue = false)]
        public short IsUserInSummary { get; set; }

        [DataMember(Order = 13, Name = "members", EmitDefaultValue = false)]
        public VariableList Members { get; set; }
    }

    /// <summary>
    /// Serializes as a variables element holding one variable element per item.
    /// </summary>
    [CollectionDataContract(Name = "variables", ItemName = "variable", Namespace = "")]
    public class VariableList : List<Variable>
    {
    }

    /// <summary>
    /// Likewise for reminders: a taskReminders element holding taskReminder items.
    /// </summary>
    [CollectionDataContract(Name = "taskReminders", ItemName = "taskReminder", Namespace = "")]
    public class TaskReminderList : List<QuaraZo.Routing.TaskReminder>
    {
    }
}
