using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The rest of the business process as the process export (BusinessProcessExport) writes it to the file: who holds which
    /// role on it and who may view its performance dashboard.
    /// </summary>
    public partial class BusinessProcess
    {
        [DataMember(Order = 20, Name = "userGroupsInRole", EmitDefaultValue = false)]
        public UserGroupInRoleList UserGroupsInRoleList { get; set; }

        [DataMember(Order = 21, Name = "dashboardViewAccess", EmitDefaultValue = false)]
        public ViewAcessList DashboardViewAccessList { get; set; }

        /// <summary>The business process's id across installations (cf_business_processes.unique_id).</summary>
        [DataMember(Order = 22, Name = "uniqueId", EmitDefaultValue = false)]
        public Guid UniqueId { get; set; }

        /// <summary>Where the process keeps its files: 0 or none the database, 1 the volume <see cref="VolumeName"/>.</summary>
        [DataMember(Order = 23, Name = "storageType", EmitDefaultValue = false)]
        public int? StorageType { get; set; }

        [DataMember(Order = 24, Name = "volumeName", EmitDefaultValue = false)]
        public string VolumeName { get; set; }

        /// <summary>The volume here that the imported process is to keep its files in.</summary>
        [IgnoreDataMember]
        public int? VolumeId { get; set; }

        /// <summary>The business rules the process uses (by id, with the team a team rule reads).</summary>
        [DataMember(Order = 28, Name = "businessRuleUsedList", EmitDefaultValue = false)]
        public List<BusinessRuleUsed> BusinessRuleUsedList { get; set; }

        /// <summary>Makes the process keep its files in the database (no volume).</summary>
        public void ResetVolumeSetting()
        {
            StorageType = 0;
            VolumeId = null;
            VolumeName = null;
        }

        /// <summary>The teams the process's user tasks assign to (by id and name).</summary>
        [DataMember(Order = 25, Name = "teamUsedList", EmitDefaultValue = false)]
        public List<global::FormsModel.Api.DataContract.Team> TeamUsedList { get; set; }

        /// <summary>The mails sent when an instance is terminated or suspended.</summary>
        [DataMember(Order = 26, Name = "terminalNotification", EmitDefaultValue = false)]
        public ProcessImport.TerminalNotification TerminalNotification { get; set; }

        [DataMember(Order = 27, Name = "suspendNotification", EmitDefaultValue = false)]
        public ProcessImport.SuspendNotification SuspendNotification { get; set; }

        /// <summary>Reads the unique id, the storage and the teams the user tasks of the processes read before assign to.</summary>
        private void GetImportDataFromDb(cf_business_processes cf_bp)
        {
            UniqueId = cf_bp.unique_id ?? Guid.Empty;
            FriendlyName = cf_bp.friendly_name;
            StorageType = cf_bp.storage_type;
            VolumeName = cf_bp.cf_volumes?.volume_name;
            TerminalNotification = string.IsNullOrEmpty(cf_bp.terminal_email_template) ? null : ProcessImport.BaseNotification.Marshal<ProcessImport.TerminalNotification>(cf_bp.terminal_email_template);
            SuspendNotification = string.IsNullOrEmpty(cf_bp.suspend_email_template) ? null : ProcessImport.BaseNotification.Marshal<ProcessImport.SuspendNotification>(cf_bp.suspend_email_template);
            TeamUsedList = new List<global::FormsModel.Api.DataContract.Team>();
            var db = _DB ?? _AppContext?.GetPersistenceContext();
            if (Processes == null || db == null)
            {
                return;
            }
            var teamIds = new HashSet<int>();
            foreach (var step in Processes.Where(p => p.Steps != null).SelectMany(p => p.Steps).Where(s => s.StepType == "userTask" && !string.IsNullOrEmpty(s.DefinitionJson)))
            {
                var teamId = Newtonsoft.Json.Linq.JObject.Parse(step.DefinitionJson)["teamId"];
                if (teamId != null && int.TryParse(teamId.ToString(), out int id))
                {
                    teamIds.Add(id);
                }
            }
            foreach (var team in db.team.Where(t => teamIds.Contains(t.id)).ToList())
            {
                TeamUsedList.Add(new global::FormsModel.Api.DataContract.Team { Id = team.id, Name = team.name });
            }
        }

        /// <summary>
        /// Reads the business process <paramref name="bp_id"/> with its processes. <paramref name="selectedElementsOnly"/>: only the
        /// elements the parameter options select (else all of them); <paramref name="useAppContext"/>: through the database context
        /// of <see cref="BaseModel._AppContext"/> (which stays open, so the processes' related rows can still be read), else through
        /// a context of its own.
        /// </summary>
        public void GetDataFromDb(int bp_id, bool IncludeProcesses, Dictionary<Int32, List<Int32>> CollectionofProcesses, bool selectedElementsOnly, bool useAppContext)
        {
            if (!useAppContext || _AppContext == null)
            {
                if (!selectedElementsOnly)
                {
                    HasParameterOptions = false;
                }
                GetDataFromDb(bp_id, IncludeProcesses, CollectionofProcesses);
                return;
            }

            var cf_bp = _AppContext.GetPersistenceContext().cf_business_processes.FirstOrDefault(bp => bp.bp_id == bp_id);
            if (cf_bp == null)
            {
                return;
            }
            if (selectedElementsOnly)
            {
                GetDataFromDb(cf_bp, IncludeProcesses, CollectionofProcesses);
            }
            else
            {
                GetAllDataFromDb(cf_bp, null, IncludeProcesses, CollectionofProcesses);
            }
        }
    }

    /// <summary>A business rule a process uses, and the team a team rule reads.</summary>
    [DataContract(Name = "businessRuleUsed", Namespace = "")]
    public class BusinessRuleUsed
    {
        [DataMember(Order = 0, Name = "id")]
        public int Id { get; set; }

        [DataMember(Order = 1, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 2, Name = "teamId", EmitDefaultValue = false)]
        public int? TeamId { get; set; }
    }

    /// <summary>A user or group that holds a role on a business process, as the process export writes it.</summary>
    [DataContract(Name = "userGroupInRole", Namespace = "")]
    public class UserGroupInRole : BaseModel
    {
        [DataMember(Order = 0, Name = "sid", EmitDefaultValue = false)]
        public string Sid { get; set; }

        [DataMember(Order = 1, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 2, Name = "roleId", EmitDefaultValue = false)]
        public int RoleId { get; set; }

        [DataMember(Order = 3, Name = "isGroup", EmitDefaultValue = false)]
        public bool IsGroup { get; set; }

        [DataMember(Order = 4, Name = "isWinAccount", EmitDefaultValue = false)]
        public bool IsWinAccount { get; set; }

        [DataMember(Order = 5, Name = "isParticipant", EmitDefaultValue = false)]
        public bool IsParticipant { get; set; }

        [DataMember(Order = 6, Name = "isLDAP", EmitDefaultValue = false)]
        public bool IsLDAP { get; set; }

        [DataMember(Order = 7, Name = "email", EmitDefaultValue = false)]
        public string Email { get; set; }

        /// <summary>The account's type (cf_users.user_type), as the installation's user list reads it.</summary>
        [IgnoreDataMember]
        public int UserType { get; set; }

        /// <summary>Where an uploaded process uses the account (access rights, tasks, mails, reports), for the import's check.</summary>
        [IgnoreDataMember]
        public List<string> usedPlace { get; set; }

        /// <summary>Takes the account and its role from the access-rights row; returns this contract.</summary>
        public UserGroupInRole WriteDataToDb(cf_v_user_group_in_role account)
        {
            Sid = account.Sid;
            Name = account.Name;
            RoleId = account.RoleId;
            IsGroup = account.IsGroup;
            IsWinAccount = account.IsWinAccount;
            IsParticipant = account.IsParticipant;
            IsLDAP = account.IsLDAP;
            Email = account.Email;
            return this;
        }

        /// <summary>Fills the access-rights row <paramref name="account"/> from this contract; returns the row.</summary>
        public cf_v_user_group_in_role GetDataFromDb(cf_v_user_group_in_role account)
        {
            account.Sid = Sid;
            account.Name = Name;
            account.RoleId = RoleId;
            account.IsGroup = IsGroup;
            account.IsWinAccount = IsWinAccount;
            account.IsParticipant = IsParticipant;
            account.IsLDAP = IsLDAP;
            account.Email = Email;
            return account;
        }
    }

    [CollectionDataContract(Name = "userGroupsInRole", ItemName = "userGroupInRole", Namespace = "")]
    public class UserGroupInRoleList : List<UserGroupInRole>
    {
    }

    /// <summary>A user (Type 0) or group (Type 1) that may view a business process's dashboard, by SID.</summary>
    [DataContract(Name = "viewAccess", Namespace = "")]
    public class ViewAccess
    {
        [DataMember(Order = 0, Name = "sid", EmitDefaultValue = false)]
        public string Sid { get; set; }

        [DataMember(Order = 1, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 2, Name = "type")]
        public int Type { get; set; }

        /// <summary>The user's or group's id here, once the import has matched the SID.</summary>
        [IgnoreDataMember]
        public int UserGroupId { get; set; }
    }

    [CollectionDataContract(Name = "viewAccessList", ItemName = "viewAccess", Namespace = "")]
    public class ViewAcessList : List<ViewAccess>
    {
        /// <summary>The dashboard's viewers (users and groups by their ids) by SID and name; those no longer found are left out.</summary>
        public static ViewAcessList GetViewerAccessList(IEnumerable<dashboard_security> viewers, IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            var list = new ViewAcessList();
            foreach (var viewer in viewers)
            {
                if (viewer.type == 1)
                {
                    var group = db.cf_usergroups.FirstOrDefault(g => g.group_id == viewer.user_group_id);
                    if (group != null)
                    {
                        list.Add(new ViewAccess { Sid = group.sid, Name = group.full_group_name, Type = 1 });
                    }
                }
                else
                {
                    var user = db.cf_users.FirstOrDefault(u => u.user_id == viewer.user_group_id);
                    if (user != null)
                    {
                        list.Add(new ViewAccess { Sid = user.sid, Name = user.username, Type = 0 });
                    }
                }
            }
            return list;
        }
    }
}
