using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using E_Forms.Infrastructure;
using QuaraZo.EntityModels;

namespace FormsModel.Api.DataContract
{
    /// <summary>
    /// A team's definition as the team export writes it and the team import reads it (element "team"):
    /// its name, description, settings, roles and members (users and groups by their security identifiers).
    /// </summary>
    [DataContract(Name = "team", Namespace = "")]
    public class Team
    {
        /// <summary>The context the team is read from and written to.</summary>
        [IgnoreDataMember]
        public IEntityContext _AppContext;

        public Team()
        {
            _AppContext = FormsAppContext.Current;
        }

        [DataMember(Order = 0)]
        public int Id { get; set; }
        [DataMember(Order = 1)]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        public string Description { get; set; }
        [DataMember(Order = 3)]
        public int Settings { get; set; }
        /// <summary>The snapshot id of the user who created the team.</summary>
        [DataMember(Order = 4)]
        public int CreatedBy { get; set; }
        [DataMember(Order = 5)]
        public DateTime DateCreated { get; set; }
        [DataMember(Order = 6)]
        public List<TeamRole> Roles { get; set; }
        [DataMember(Order = 7)]
        public List<TeamMember> Members { get; set; }
        /// <summary>Where an uploaded process uses the team (tasks, mails), for the import's check.</summary>
        [IgnoreDataMember]
        public List<string> TaskNames { get; set; }

        /// <summary>Reads the team with the given id, its roles and its active members.</summary>
        public void GetDataFromDb(int teamId)
        {
            team db = _AppContext.GetPersistenceContext().team.FirstOrDefault(t => t.id == teamId && !t.is_deleted);
            if (db == null)
            {
                throw QuaraZo.CommonUtils.Exceptions.LFFormsExceptionFactory.Current.NewException(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.TeamIdNotFound, teamId);
            }
            Id = db.id;
            Name = db.name;
            Description = db.description;
            Settings = (int)db.settings;
            // A team without a creator snapshot exports 0 as its creator.
            CreatedBy = db.creator_snapshot == null ? 0 : db.creator_snapshot.id;
            DateCreated = db.date_created;
            Roles = db.team_role.Where(r => !r.is_deleted).Select(r => new TeamRole { Name = r.name, Description = r.description }).ToList();
            // A user member (type 0) exports its user's sid, and any other type exports its
            // group's sid. The sid is null when the user or group is not found.
            Members = db.GetActiveTeamMembers().Select(m => new TeamMember
            {
                Type = m.type,
                Sid = m.type == 0 ? m.cf_users?.sid : cf_usergroups.GetGroupById(_AppContext, m.user_group_id)?.sid,
                AdminRights = (int)m.admin_rights,
                MemberRights = (int)m.member_rights,
                Roles = m.team_role.Where(r => !r.is_deleted).Select(r => r.name).ToList()
            }).ToList();
        }

        /// <summary>
        /// Writes this definition into the team entity: name, settings, roles (matched by name) and members
        /// (matched by their user or group). With <paramref name="merge"/> the roles and members the entity has
        /// beyond the definition stay; without it they are removed. Members whose user or group this database
        /// does not have are skipped.
        /// </summary>
        public void WriteDataToDb(team db, bool merge, cf_users currentUser)
        {
            // One timestamp is used for every row this call touches, so all its updates carry the
            // same time.
            DateTime now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            cf_user_snapshot snapshot = currentUser.GetLatestSnapshot();
            // Only a new entity (id 0) gets the creation fields and the description. An existing
            // team keeps its description.
            if (db.id == 0)
            {
                db.date_created = now;
                db.creator_snapshot = snapshot;
                // The tenant is the current user's first tenant mapping, or the default when there
                // is none.
                db.tenant_id = currentUser.cf_tenant_user_mapping.Select(t => t.tenant_id).FirstOrDefault();
                db.description = Description ?? string.Empty;
            }
            db.name = Name;
            db.settings = (TeamSettings)Settings;
            db.date_updated = now;
            db.cf_updated_by_usersnapshot = snapshot;

            var roles = new List<team_role>();
            foreach (TeamRole role in Roles ?? new List<TeamRole>())
            {
                // Roles are matched by name, ignoring case, among the non-deleted ones. A name
                // given twice maps to the same row, because the first pass adds it to
                // db.team_role.
                team_role r = db.team_role.FirstOrDefault(x => !x.is_deleted && string.Equals(x.name, role.Name, StringComparison.OrdinalIgnoreCase));
                if (r == null)
                {
                    r = new team_role { name = role.Name, date_updated = now, cf_updated_by_usersnapshot = snapshot };
                    db.team_role.Add(r);
                }
                r.description = role.Description;
                roles.Add(r);
            }

            var members = new List<team_member>();
            foreach (TeamMember member in Members ?? new List<TeamMember>())
            {
                // userGroupId holds a user id or a group id, depending on the member's type.
                int userGroupId;
                cf_users user = null;
                if (member.Type == 0)
                {
                    user = _AppContext.GetPersistenceContext().cf_users.FirstOrDefault(u => u.sid == member.Sid);
                    if (user == null)
                    {
                        continue;
                    }
                    userGroupId = user.user_id;
                }
                else
                {
                    cf_usergroups group = cf_usergroups.GetGroupBySid(_AppContext, member.Sid);
                    if (group == null)
                    {
                        continue;
                    }
                    userGroupId = group.group_id;
                }
                // Only an active membership of the same type and id is reused. Otherwise a new
                // membership is joined now.
                team_member m = db.GetActiveTeamMembers().FirstOrDefault(x => x.type == member.Type && x.user_group_id == userGroupId);
                if (m == null)
                {
                    // the data model requires a user on every membership; a group membership records the importing user there
                    m = new team_member { type = member.Type, user_group_id = userGroupId, cf_users = user ?? currentUser, join_date = now };
                    db.team_member.Add(m);
                }
                m.admin_rights = (TeamAdminRights)member.AdminRights;
                m.member_rights = (TeamMemberRights)member.MemberRights;
                m.date_updated = now;
                m.cf_updated_by_usersnapshot = snapshot;
                // A member's role names are matched, ignoring case, only against the definition's
                // roles. Names that the definition does not list are ignored.
                foreach (team_role r in roles.Where(r => member.Roles != null && member.Roles.Contains(r.name, StringComparer.OrdinalIgnoreCase)))
                {
                    if (!m.team_role.Contains(r))
                    {
                        m.team_role.Add(r);
                    }
                }
                // Without merge, the member loses each of the definition's roles it is not given.
                // Roles outside the definition are deleted for the whole team below.
                if (!merge)
                {
                    foreach (team_role r in roles.Where(r => member.Roles == null || !member.Roles.Contains(r.name, StringComparer.OrdinalIgnoreCase)))
                    {
                        m.team_role.Remove(r);
                    }
                }
                members.Add(m);
            }

            // Nothing is removed from the collections. Roles are flagged is_deleted and members
            // get a leave_date. Each list is copied with ToList before the loop changes the flags
            // its filter reads.
            if (!merge)
            {
                foreach (team_role r in db.team_role.Where(x => !x.is_deleted && !roles.Contains(x)).ToList())
                {
                    r.is_deleted = true;
                    r.date_updated = now;
                    r.cf_updated_by_usersnapshot = snapshot;
                }
                foreach (team_member m in db.GetActiveTeamMembers().Where(x => !members.Contains(x)).ToList())
                {
                    m.leave_date = now;
                    m.date_updated = now;
                    m.cf_updated_by_usersnapshot = snapshot;
                }
            }
        }
    }

    /// <summary>A role of an exported team.</summary>
    [DataContract(Name = "role", Namespace = "")]
    public class TeamRole
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }
        [DataMember(Order = 1)]
        public string Description { get; set; }
    }

    /// <summary>A member of an exported team: a user (type 0) or a group (type 1), its rights and role names.</summary>
    [DataContract(Name = "member", Namespace = "")]
    public class TeamMember
    {
        [DataMember(Order = 0)]
        public int Type { get; set; }
        [DataMember(Order = 1)]
        public string Sid { get; set; }
        [DataMember(Order = 2)]
        public int AdminRights { get; set; }
        [DataMember(Order = 3)]
        public int MemberRights { get; set; }
        [DataMember(Order = 4)]
        public List<string> Roles { get; set; }
    }
}
