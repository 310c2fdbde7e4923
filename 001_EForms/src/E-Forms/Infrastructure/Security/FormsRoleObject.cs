/*
 * Turns role assignment rows into per-user role objects that answer authorization questions.
 * FormsRoleEntry reads one row's role type and name into a system role, a business-process role or
 * a participant flag. FormsRoleObject gathers a user's system role flags and a
 * business-process-id-to-role map, and its checks combine roles bitwise. A system administrator
 * passes every business-process check. A participant fails every system-role check and may hold
 * only the submitter business-process role. FormsRoleRecursiveFlags holds stop markers whose Copy
 * detaches the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// Describes one role assignment; the roleType code picks which of SystemRole, BPRole or
    /// IsParticipant carries meaning, and the other two are set to None or false.
    /// </summary>
    public class FormsRoleEntry
    {
        /// <summary>
        /// Type "b" maps roleName to a business-process role, "s" to a system role, "p" marks a
        /// participant and "u" gives BasicUser. Role names are compared exactly, so "Admin" falls
        /// to None. Any other roleType sets nothing, and the properties keep their type defaults.
        /// </summary>
        public FormsRoleEntry(string name, int bpId, string roleName, string roleType)
        {
            this.Name = name;
            this.BusinessProcessId = bpId;
            if (roleType == "b")
            {
                this.SystemRole = FormsSystemRole.None;
                this.IsParticipant = false;
                if (roleName == "admin")
                {
                    this.BPRole = FormsBusinessProcessRole.Admin;
                    return;
                }
                else if (roleName == "data admin")
                {
                    this.BPRole = FormsBusinessProcessRole.DataAdmin;
                    return;
                }
                else if (roleName == "submitter")
                {
                    this.BPRole = FormsBusinessProcessRole.Submitter;
                    return;
                }
                this.BPRole = FormsBusinessProcessRole.None;
                return;
            }
            else if (roleType == "s")
            {
                this.BPRole = FormsBusinessProcessRole.None;
                this.IsParticipant = false;
                if (roleName == "system administrator")
                {
                    this.SystemRole = FormsSystemRole.SystemAdmin;
                    return;
                }
                else if (roleName == "creator")
                {
                    this.SystemRole = FormsSystemRole.Creator;
                    return;
                }
                this.SystemRole = FormsSystemRole.None;
                return;
            }
            else if (roleType == "p")
            {
                this.IsParticipant = true;
                this.SystemRole = FormsSystemRole.None;
                this.BPRole = FormsBusinessProcessRole.None;
                return;
            }
            else if (roleType == "u")
            {
                this.IsParticipant = false;
                this.SystemRole = FormsSystemRole.BasicUser;
                this.BPRole = FormsBusinessProcessRole.None;
                return;
            }
        }

        /// <summary>
        /// Passes -1 as the business process id, the value used for assignments that are not tied
        /// to a business process.
        /// </summary>
        public FormsRoleEntry(string name, string roleName, string roleType) : this(name, -1, roleName, roleType) { 
        }

        public int BusinessProcessId { get; private set; }
        public string Name { get; private set; }
        public FormsSystemRole SystemRole { get; private set; }
        public bool IsParticipant { get; private set; }
        public FormsBusinessProcessRole BPRole { get; private set; }

    }

    internal class FormsRoleRecursiveFlags
    {
        public FormsRoleRecursiveFlags()
        {
            this.BusinessProcessRoleStop = new Dictionary<int,bool>();
        }
        public bool StopAll { get; set; }
        public bool SystemRoleStop { get; set; }
        public Dictionary<int, bool> BusinessProcessRoleStop { get; private set; }
       
        /// <summary>
        /// Builds a new dictionary and copies each entry, so adding or changing stop markers on the
        /// copy leaves the original untouched.
        /// </summary>
        public FormsRoleRecursiveFlags Copy()
        {
            FormsRoleRecursiveFlags flags = new FormsRoleRecursiveFlags();
            flags.StopAll = this.StopAll;
            flags.SystemRoleStop = this.SystemRoleStop;
            foreach (var entry in this.BusinessProcessRoleStop)
            { 
                flags.BusinessProcessRoleStop.Add(entry.Key, entry.Value);
            }

            return flags;
        }
    }

    /// <summary>
    /// The cached result of one user's role lookup, which LfFormsRoles.GetRoles stores and reuses.
    /// </summary>
    public class FormsRoleObject
    {
        public FormsRoleObject()
        {
            this.BusinessProcessRoles = new Dictionary<int, FormsBusinessProcessRole>();
        }

        public bool IsParticipant { get; set; }
        public FormsSystemRole SystemRole { get; set; }
        public Dictionary<int, FormsBusinessProcessRole> BusinessProcessRoles { get; private set; }

        /// <summary>
        /// True only when every flag bit of role is also set in SystemRole; a role value of 0
        /// passes for any non-participant. Participants always get false, whatever SystemRole
        /// holds.
        /// </summary>
        public bool DoesHasRole(FormsSystemRole role)
        {
            if (IsParticipant)
            {
                return false;
            }

            return (SystemRole & role) == role;
        }
        /// <summary>
        /// Checks to see if the user has a special role for 
        /// the specified business process id.
        /// </summary>
        /// <param name="bpId">business process id</param>
        /// <param name="role">special role to check on the BP</param>
        /// <returns></returns>
        public bool DoesBusinessProcessHasRole(int bpId, FormsBusinessProcessRole role)
        {
                // SystemAdmin has all the access
                if (DoesHasRole(FormsSystemRole.SystemAdmin))
                {
                    return true;
                }
                
                // An unknown bpId fails here before the participant rule is checked.
                if (!BusinessProcessRoles.ContainsKey(bpId))
                {
                    return false;
                }

                //participant can only use submitter role
                if (IsParticipant && role != FormsBusinessProcessRole.Submitter)
                 {
                    return false;
                }
                // Uses the same bitwise subset test as DoesHasRole, so an entry holding combined
                // flags matches each flag on its own.
                return BPRoleContains(BusinessProcessRoles[bpId], role);

        }

        private static bool BPRoleContains(FormsBusinessProcessRole role1, FormsBusinessProcessRole role2)
        {
            return (role1 & role2) == role2;
        }

        /// <summary>
        /// Returns null for a system administrator, meaning all business processes; callers must
        /// treat null as "everything" rather than as empty.
        /// </summary>
        public List<int> BusinessProcessesHasRole(FormsBusinessProcessRole role)
        {
            if (DoesHasRole(FormsSystemRole.SystemAdmin))
            {
                return null;
            }

            return (from r in BusinessProcessRoles where BPRoleContains(r.Value, role) select r.Key).ToList();
        }
    }

    public class cf_v_user
    {
        public int user_id { get; set; }
        public string full_name { get; set; }
    }

    public class cf_v_role
    {
        public int role_id { get; set; }
        public string lowered_role_name { get; set; }

    }
}
