/*
 * Rewrites an imported business process in place so that its references to users and groups,
 * teams, sender emails, external databases, workflow servers, the storage volume, theme logos,
 * webhooks, payment gateways and repository profiles point at what exists on the target instance.
 * Most Update methods follow the same pattern. They take the items the process currently uses from
 * BusinessProcessUtil and the choices made in the import menus, and check each choice against the
 * target database, putting a placeholder where a choice is not found. They then pair the two lists
 * by position into a dictionary and give up without changes when the counts differ. Step, reminder
 * and notification settings stored as JSON strings are parsed into JObject, edited and serialized
 * back. The single shared instance holds no state of its own; everything flows through the `ref
 * BusinessProcess` and other parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.Api.DataContract;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.ProcessImport;
using PaymentGatewayDC = QuaraZo.Api.DataContract.ProcessImport.PaymentGatewayDC;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.Routing;
using QuaraZo.SharedServices.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace E_Forms.Handlers
{
    /// <summary>
    /// This class handles replace only
    /// </summary>
    public class BusinessProcessImporterContinueHelper
    {
        /// <summary>
        /// Static lock object used only while the shared instance is created for the first time.
        /// </summary>
        private static readonly object lockObj = new object();
        private static BusinessProcessImporterContinueHelper _Instance;
        /// <summary>
        /// Lazily created shared instance using double-checked locking. The outer null test lets
        /// calls skip the lock once the instance exists. The inner test stops a thread that waited
        /// on the lock from building a second instance after another thread has already done so.
        /// The class has no instance fields, so sharing one object across imports carries no state
        /// from one call to the next.
        /// </summary>
        public static BusinessProcessImporterContinueHelper Instance
        {
            get
            {
                if (_Instance is null)
                {
                    lock (lockObj)
                    {
                        if (_Instance is null)
                        {
                            _Instance = new BusinessProcessImporterContinueHelper();
                        }
                    }
                }
                return _Instance;
            }
        }
        /// <summary>
        /// Private so that Instance is the only way to obtain an object of this class.
        /// </summary>
        private BusinessProcessImporterContinueHelper()
        {

        }

        /// <summary>
        /// Given user list in TU/Email Override menu update uses user/group
        /// Might return an updated bp/webhook
        /// </summary>
        public void UpdateUserGroupsInBP(ref BusinessProcess bp, List<string> newUsers)
        {
            // A null list means the user mapping was not offered, so the process is left exactly
            // as imported, and the duplicate clean-up at the end is skipped as well.
            if (newUsers == null)
                return;
            // All returns true on an empty list, so an empty list also returns here, the same as a
            // list whose every entry is an empty string.
            var blankList = newUsers.All(user => user == "");
            if (blankList)
                return;
            // Users and groups of the target instance, used to check that each chosen Sid exists
            // there and to copy its name and account flags.
            List<UserGroupInRole> targetUserGroupList = BusinessProcessUtil.GetUserGroupsFromTargetDB(); ;
            // Item1 is the ordered list of users and groups the process refers to. Its order
            // decides which original principal each entry of newUsers replaces, because the two
            // lists are paired by index further down.
            List<UserGroupInRole> oriUserGroupList = BusinessProcessUtil.GetAllUsersToUpdate(bp).Item1;
            // Keeps one output entry per input entry, at the same index. A Sid found on the target
            // gets a full copy of its name and flags. An empty or unknown Sid becomes a
            // placeholder with Sid "", which keeps the list the same length as newUsers so the
            // positions still line up with the originals.
            List<UserGroupInRole> replaceUsers = newUsers.Select(it =>
            {
                if (!string.IsNullOrEmpty(it) && targetUserGroupList.FirstOrDefault(user => user.Sid == it) is not null)
                {
                    return new UserGroupInRole()
                    {
                        Sid = it,
                        Name = targetUserGroupList.FirstOrDefault(user => user.Sid == it).Name,
                        IsLDAP = targetUserGroupList.FirstOrDefault(user => user.Sid == it).IsLDAP,
                        IsWinAccount = targetUserGroupList.FirstOrDefault(user => user.Sid == it).IsWinAccount,
                        IsParticipant = targetUserGroupList.FirstOrDefault(user => user.Sid == it).IsParticipant
                    };
                }
                return new UserGroupInRole()
                {
                    Sid = "",
                };
            }).ToList();
            // IsGroup is not copied from the target entry above; it is worked out here from the
            // separate user and group lists. If a Sid appears in both lists, the group check runs
            // second, so IsGroup ends up true. If it appears in neither, IsGroup keeps whatever
            // value the new object started with.
            List<UserGroupInRole> normalUsers = BusinessProcessUtil.GetUserFromTargetDB();
            List<UserGroupInRole> normalGroup = BusinessProcessUtil.GetGroupsFromTargetDB();
            for (int i = 0; i < replaceUsers.Count(); i++)
            {
                if (normalUsers.Any(it => it.Sid == replaceUsers[i].Sid))
                {
                    replaceUsers[i].IsGroup = false;
                }
                if (normalGroup.Any(it => it.Sid == replaceUsers[i].Sid))
                {
                    replaceUsers[i].IsGroup = true;
                }
            }
            // Pairing is by position, so the counts must match. Example: the process uses [A, B]
            // and newUsers is ["X", ""]. A is paired with X and replaced; B is paired with a
            // placeholder and stays as it is. With three entries in newUsers, nothing is replaced
            // and RemoveDupUserGroup is not reached either.
            if (oriUserGroupList.Count == 0 || oriUserGroupList.Count != replaceUsers.Count) return;
            Dictionary<UserGroupInRole, UserGroupInRole> replaceDic = new Dictionary<UserGroupInRole, UserGroupInRole>()
            {
            };
            // Keys are fresh objects that copy only Sid, Name and usedPlace from the originals, so
            // the replacement helpers below compare by Key.Sid and never touch the original list
            // entries. Zip would stop at the shorter list, but the check above has already made
            // both lists the same length.
            replaceDic = oriUserGroupList.Select(it => new UserGroupInRole() { Sid = it.Sid, Name = it.Name, usedPlace = it.usedPlace })
                .Zip(replaceUsers, (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);
            foreach (var replacePair in replaceDic)
            {
                // A placeholder (empty Sid) means no valid choice was made, so every reference to
                // the original principal is left unchanged.
                if (!string.IsNullOrEmpty(replacePair.Value.Sid))
                {
                    // Each area below compares its stored identifier with the original Sid and
                    // writes the target Sid and display name. The areas are: email service steps,
                    // user task approvers and notifications, task reminders, the role list, report
                    // users, the terminal and suspend notifications, and the dashboard access
                    // list.
                    ReplaceEmailTasksUsers(ref bp, replacePair);
                    ReplaceUserTasksUsers(ref bp, replacePair);
                    ReplaceTaskReminderUsers(ref bp, replacePair);
                    if (bp.UserGroupsInRoleList is not null)
                    {
                        for (int i = 0; i < bp.UserGroupsInRoleList.Count(); i++)
                        {
                            // Every identity field is overwritten, so the role entry describes the
                            // target principal completely rather than mixing in the imported
                            // principal's flags.
                            if (bp.UserGroupsInRoleList[i].Sid == replacePair.Key.Sid)
                            {
                                // This is not really the SID of importing system but we are saving the SID in DB anyway and handle the key word in UserGroupMap
                                bp.UserGroupsInRoleList[i].Sid = replacePair.Value.Sid;
                                bp.UserGroupsInRoleList[i].Name = replacePair.Value.Name;
                                bp.UserGroupsInRoleList[i].IsGroup = replacePair.Value.IsGroup;
                                bp.UserGroupsInRoleList[i].IsLDAP = replacePair.Value.IsLDAP;
                                bp.UserGroupsInRoleList[i].IsWinAccount = replacePair.Value.IsWinAccount;
                                bp.UserGroupsInRoleList[i].IsParticipant = replacePair.Value.IsParticipant;
                            }
                        }
                    }
                    for (int i = 0; i < bp.Processes.Count(); i++)
                    {
                        for (int j = 0; j < bp.Processes[i].Reports.Count; j++)
                        {
                            // Report users keep the Sid in vl and the display name in dn, the same
                            // short keys used in the email JSON.
                            for (int k = 0; k < bp.Processes[i].Reports[j].Users.Count; k++)
                            {
                                if (bp.Processes[i].Reports[j].Users[k].vl == replacePair.Key.Sid)
                                {
                                    bp.Processes[i].Reports[j].Users[k].vl = replacePair.Value.Sid;
                                    bp.Processes[i].Reports[j].Users[k].dn = replacePair.Value.Name;

                                }
                            }
                        }
                    }
                    if (bp.TerminalNotification is not null)
                    {
                        ReplaceUsersInNotificationObj(bp.TerminalNotification, replacePair);
                    }
                    if (bp.SuspendNotification is not null)
                    {
                        ReplaceUsersInNotificationObj(bp.SuspendNotification, replacePair);
                    }
                    if (bp.DashboardViewAccessList is not null)
                    {
                        for (int i = 0; i < bp.DashboardViewAccessList.Count(); i++)
                        {
                            if (bp.DashboardViewAccessList[i].Sid == replacePair.Key.Sid)
                            {
                                // Dashboard entries also need the numeric id from the target Forms
                                // database: group_id from cf_usergroups for a group, user_id from
                                // cf_users otherwise. Type is then set to 1 for a group and 0 for
                                // a user. A new entity context is obtained for each matching
                                // entry.
                                IFormsEntities formsEntities = EntityModelHelper.GetEntityContext(FormsAppContext.Current);
                                var targetUserGroupId = replacePair.Value.IsGroup ? formsEntities.cf_usergroups.FirstOrDefault(u => u.sid == replacePair.Value.Sid).group_id : formsEntities.cf_users.FirstOrDefault(u => u.sid == replacePair.Value.Sid).user_id;
                                bp.DashboardViewAccessList[i].UserGroupId = targetUserGroupId;
                                bp.DashboardViewAccessList[i].Type = replacePair.Value.IsGroup ? (byte)1 : (byte)0;
                                bp.DashboardViewAccessList[i].Sid = replacePair.Value.Sid;
                                bp.DashboardViewAccessList[i].Name = replacePair.Value.Name;
                            }
                        }
                    }
                }
            }
            // After replacement, two originals mapped to the same target, or an original mapped to
            // a principal already in use, leave repeated Sids. This pass keeps the first
            // occurrence of each.
            RemoveDupUserGroup(ref bp);
        }
        /// <summary>
        /// Applies one user replacement to a terminal or suspend notification. From is optional and
        /// is tested with a null-conditional. Recipients, CC and BCC are each skipped when null.
        /// Every participant whose Value equals the original Sid gets the target Sid as its Value
        /// and the target name as its DisplayName.
        /// </summary>
        private static void ReplaceUsersInNotificationObj(BaseNotification notification, KeyValuePair<UserGroupInRole, UserGroupInRole> replacePair)
        {
            if (notification.From?.Value == replacePair.Key.Sid)
            {

                notification.From.Value = replacePair.Value.Sid;
                notification.From.DisplayName = replacePair.Value.Name;
            }
            if (notification.Recipients is not null)
            {
                for (int i = 0; i < notification.Recipients.Count(); i++)
                {
                    if (notification.Recipients[i].Value == replacePair.Key.Sid)
                    {
                        notification.Recipients[i].Value = replacePair.Value.Sid;
                        notification.Recipients[i].DisplayName = replacePair.Value.Name;
                    }
                }
            }
            if (notification.CC is not null)
            {
                for (int i = 0; i < notification.CC.Count(); i++)
                {
                    if (notification.CC[i].Value == replacePair.Key.Sid)
                    {
                        notification.CC[i].Value = replacePair.Value.Sid;
                        notification.CC[i].DisplayName = replacePair.Value.Name;
                    }
                }

            }
            if (notification.BCC is not null)
            {
                for (int i = 0; i < notification.BCC.Count(); i++)
                {
                    if (notification.BCC[i].Value == replacePair.Key.Sid)
                    {
                        notification.BCC[i].Value = replacePair.Value.Sid;
                        notification.BCC[i].DisplayName = replacePair.Value.Name;
                    }
                }
            }
        }
        /// <summary>
        /// Applies one user replacement to an email definition held as a JToken inside a larger
        /// JObject. Edits through the indexers change that parent object directly, so callers only
        /// have to serialize the outer object afterwards. Each participant entry carries the Sid in
        /// vl and the display name in dn.
        /// </summary>
        private static void ReplaceUserFromSingleEmailService(JToken email, KeyValuePair<UserGroupInRole, UserGroupInRole> replacePair)
        {
            // From is a single object and is checked only when present. Bcc, cc and recipient are
            // arrays that are walked by index, and each of them is skipped when missing.
            if (email["from"] is not null && email["from"]["vl"].ToString() == replacePair.Key.Sid)
            {
                // add if statement to discard undefined case
                email["from"]["vl"] = replacePair.Value.Sid;
                email["from"]["dn"] = replacePair.Value.Name;
            }
            if (email["bcc"] is not null)
            {
                for (int i = 0; i < email["bcc"].Count(); i++)
                {
                    if (email["bcc"][i]["vl"].ToString() == replacePair.Key.Sid)
                    {
                        email["bcc"][i]["vl"] = replacePair.Value.Sid;
                        email["bcc"][i]["dn"] = replacePair.Value.Name;
                    }
                }
            }
            if (email["cc"] is not null)
            {
                for (int i = 0; i < email["cc"].Count(); i++)
                {
                    if (email["cc"][i]["vl"].ToString() == replacePair.Key.Sid)
                    {
                        email["cc"][i]["vl"] = replacePair.Value.Sid;
                        email["cc"][i]["dn"] = replacePair.Value.Name;
                    }
                }
            }
            if (email["recipient"] is not null)
            {
                for (int i = 0; i < email["recipient"].Count(); i++)
                {
                    if (email["recipient"][i]["vl"].ToString() == replacePair.Key.Sid)
                    {
                        email["recipient"][i]["vl"] = replacePair.Value.Sid;
                        email["recipient"][i]["dn"] = replacePair.Value.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Covers only steps whose type is serviceTask and whose service is an emailService. Each
        /// step's JSON is serialized back into DefinitionJson whether or not anything in it
        /// matched.
        /// </summary>
        public static void ReplaceEmailTasksUsers(ref BusinessProcess bp, KeyValuePair<UserGroupInRole, UserGroupInRole> replacePair)
        {
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].Steps is not null)
                {
                    for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                    {
                        // Step definitions are kept as JSON strings whose shape depends on the
                        // step type. They are parsed into a JObject here so that fields can be
                        // read and written by name.
                        JObject step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                        if (step["__type"].ToString() == "serviceTask" && step["service"]["__type"].ToString() == "emailService")
                        {
                            ReplaceUserFromSingleEmailService(step["service"], replacePair);
                        }
                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                    }
                }

            }
        }
        /// <summary>
        /// For userTask steps, replaces matching entries in the approver array and then applies the
        /// same email replacement to the embedded emailNotification, which has the same
        /// from/cc/bcc/recipient shape as an email service. Like the email step pass, it writes
        /// every step back.
        /// </summary>
        public void ReplaceUserTasksUsers(ref BusinessProcess bp, KeyValuePair<UserGroupInRole, UserGroupInRole> replacePair)
        {
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].Steps is not null)
                {
                    for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                    {
                        JObject step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                        if (step["__type"].ToString() == "userTask")
                        {
                            if (step["approver"] is not null)
                            {
                                for (int k = 0; k < step["approver"].Count(); k++)
                                {
                                    if (step["approver"][k]["vl"].ToString() == replacePair.Key.Sid)
                                    {
                                        step["approver"][k]["vl"] = replacePair.Value.Sid;
                                        step["approver"][k]["dn"] = replacePair.Value.Name;
                                    }
                                }
                            }
                            if (step["emailNotification"] is not null)
                            {
                                ReplaceUserFromSingleEmailService(step["emailNotification"], replacePair);
                            }
                        }
                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                    }
                }

            }
        }

        /// <summary>
        /// A reminder's EmailDefinition has the email shape at its top level, so the parsed object
        /// is passed straight to the single-email replacer and then serialized back.
        /// </summary>
        public static void ReplaceTaskReminderUsers(ref BusinessProcess bp, KeyValuePair<UserGroupInRole, UserGroupInRole> replacePair)
        {
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].TaskReminders is not null)
                {
                    for (int j = 0; j < bp.Processes[i].TaskReminders.Count; j++)
                    {
                        JObject emailDef = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].TaskReminders[j].EmailDefinition);
                        ReplaceUserFromSingleEmailService(emailDef, replacePair);
                        bp.Processes[i].TaskReminders[j].EmailDefinition = JsonConvert.SerializeObject(emailDef);
                    }
                }

            }
        }

        /// <summary>
        /// Remove duplicated users/data
        /// </summary>
        public void RemoveDupUserGroup(ref BusinessProcess bp)
        {
            // Remove Dup participant
            if (bp.UserGroupsInRoleList is not null)
            {
                // Keeps the first role entry for each Sid. The index moves forward only when an
                // entry is kept, because RemoveAt shifts the next entry into the same index.
                // Example: [A, B, A, C] keeps A at 0 and B at 1, removes the second A (C moves to
                // index 2), then keeps C, giving [A, B, C].
                List<string> seenSidList = new List<String>();
                int i = 0;
                while (i < bp.UserGroupsInRoleList.Count())
                {
                    if (seenSidList.Contains(bp.UserGroupsInRoleList[i].Sid))
                    {
                        bp.UserGroupsInRoleList.RemoveAt(i);
                    }
                    else
                    {
                        seenSidList.Add(bp.UserGroupsInRoleList[i].Sid);
                        i++;
                    }
                }
            }
            // Remove Dup Reports User
            for (int i = 0; i < bp.Processes.Count(); i++)
            {
                if (bp.Processes[i].Reports is not null)
                {
                    for (int j = 0; j < bp.Processes[i].Reports.Count; j++)
                    {
                        // Each report gets its own seen list, so the same user may still appear in
                        // several reports. Only repeats within one report are removed, compared on
                        // vl.
                        List<string> seenSidList = new List<String>();
                        int k = 0;
                        while (k < bp.Processes[i].Reports[j].Users.Count)
                        {
                            if (seenSidList.Contains(bp.Processes[i].Reports[j].Users[k].vl))
                            {
                                bp.Processes[i].Reports[j].Users.RemoveAt(k);
                            }
                            else
                            {
                                seenSidList.Add(bp.Processes[i].Reports[j].Users[k].vl);
                                k++;
                            }
                        }
                    }
                }
            }

            // Remove Dup Terminal Notification Recipients
            if (bp.TerminalNotification is not null && bp.TerminalNotification.Recipients is not null)
            {
                // Only the Recipients of each notification are deduplicated, by Value; From, CC
                // and BCC are left as they are.
                List<string> seenSidList = new List<String>();
                int i = 0;
                while (i < bp.TerminalNotification.Recipients.Count())
                {
                    if (seenSidList.Contains(bp.TerminalNotification.Recipients[i].Value))
                    {
                        bp.TerminalNotification.Recipients.RemoveAt(i);
                    }
                    else
                    {
                        seenSidList.Add(bp.TerminalNotification.Recipients[i].Value);
                        i++;
                    }
                }
            }
            // Remove Dup Suspend Notification Recipients
            if (bp.SuspendNotification is not null && bp.SuspendNotification.Recipients is not null)
            {
                List<string> seenSidList = new List<String>();
                int i = 0;
                while (i < bp.SuspendNotification.Recipients.Count())
                {
                    if (seenSidList.Contains(bp.SuspendNotification.Recipients[i].Value))
                    {
                        bp.SuspendNotification.Recipients.RemoveAt(i);
                    }
                    else
                    {
                        seenSidList.Add(bp.SuspendNotification.Recipients[i].Value);
                        i++;
                    }
                }
            }
        }
        /// <summary>
        /// Given team list in TU/Email Override menu update team
        /// Right now we don't use user from this list
        /// </summary>
        public void UpdateTeamsInBP(ref BusinessProcess bp, List<Team> newTeams)
        {
            // The tuple gives three lists: fromBP (teams the process refers to), fromDB (teams on
            // the target instance) and fromFrontend. The first gives the keys, the second is used
            // for validation, and the third can add extra pairs below.
            var result = BusinessProcessUtil.GetAllTeamsToUpdate(bp);
            List<Team> oriFormTeamsList = result.fromBP;
            List<Team> teamInTargetDB = result.fromDB;
            List<Team> frontendTeams = result.fromFrontend;

            // Team ids from the process, in order. These become the dictionary keys, so their
            // order has to match the order of newTeams.
            List<int> tempFrontendList = oriFormTeamsList.Select(it => it.Id).ToList();
            // Null, empty, or all names "undefined" are treated as no choice. In that case pairs
            // can only come from the name matching against fromFrontend further down.
            if (newTeams is null || newTeams.All(team => team.Name == "undefined"))
            {
                newTeams = [];
            }
            // A chosen team is accepted only if its name matches a target team case-insensitively
            // and its Id is the same. Otherwise a placeholder with an empty name and no Id keeps
            // the list aligned by position with the original ids.
            List<Team> replaceTeamList = newTeams
            .Select(it =>
            {
                if (!string.IsNullOrEmpty(it.Name) && teamInTargetDB.FirstOrDefault(team => string.Equals(team.Name, it.Name, StringComparison.OrdinalIgnoreCase) && team.Id == it.Id) is not null)
                {
                    return new Team()
                    {
                        Id = it.Id,
                        Name = it.Name,
                    };
                }
                return new Team()
                {
                    Name = "",
                };
            })
            .ToList();
            // For each team in fromFrontend whose name exists on the target and whose Id is not
            // yet a key, the Id and the matching target team are appended together. This makes
            // both lists grow in step and keeps them paired.
            foreach (Team tm in frontendTeams)
            {
                Team temp = teamInTargetDB.Find(item => string.Equals(tm.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                if (temp is not null && !tempFrontendList.Exists(ot => ot == tm.Id))
                {
                    tempFrontendList.Add(tm.Id);
                    replaceTeamList.Add(temp);
                }
            }
            // Example: the process uses teams [5, 7]. The choices are {5, "Sales"} (found on the
            // target) and {7, "Ops"} (not found), giving [Sales, placeholder]. If a fromFrontend
            // team 9 "HR" also exists on the target, the keys become [5, 7, 9] and the values
            // [Sales, placeholder, HR]. The counts match, so the mapping goes ahead.
            if (replaceTeamList.Count == 0 || tempFrontendList.Count != replaceTeamList.Count) return;
            Dictionary<int, Team> replaceDic = tempFrontendList.Zip(replaceTeamList, (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);
            // The JSON areas are updated first: user task team ids, email service steps and task
            // reminders. The terminal and suspend notifications follow, and then the plain
            // TeamUsedList and BusinessRuleUsedList collections.
            ReplaceUserTasksTeam(ref bp, replaceDic);
            ReplaceEmailTasksTeam(ref bp, replaceDic);
            ReplaceTaskRemindersTeam(ref bp, replaceDic);
            // Team Participants
            if (bp.TerminalNotification is not null)
            {
                ReplaceTeamsInNotificationObj(bp.TerminalNotification, replaceDic);
            }
            if (bp.SuspendNotification is not null)
            {
                ReplaceTeamsInNotificationObj(bp.SuspendNotification, replaceDic);
            }

            // Each TeamUsedList entry whose Id is a key takes the target team's Id and Name.
            for (int j = 0; j < bp.TeamUsedList.Count(); j++)
            {

                if (replaceDic.TryGetValue(bp.TeamUsedList[j].Id, out var value))
                {
                    bp.TeamUsedList[j].Id = value.Id;
                    bp.TeamUsedList[j].Name = value.Name;
                }
            }
            // A business rule's TeamId is nullable; rules without a team are skipped, and the
            // value is cast to int for the dictionary lookup.
            for (int j = 0; j < bp.BusinessRuleUsedList.Count(); j++)
            {
                if (bp.BusinessRuleUsedList[j].TeamId is not null)
                {
                    if (replaceDic.TryGetValue((int)bp.BusinessRuleUsedList[j].TeamId, out var value))
                    {
                        bp.BusinessRuleUsedList[j].TeamId = value.Id;
                    }
                }
            }
        }
        /// <summary>
        /// Only participants whose Type is "t" are teams. Their Value must parse as an int to be
        /// looked up. A mapped team with Id 0 is not written, which is how placeholders built
        /// without an Id pass through without effect. The new Id is stored back as a string,
        /// because Value is a string here.
        /// </summary>
        private void ReplaceTeamsInNotificationObj(BaseNotification notification, Dictionary<int, Team> replaceDic)
        {
            if (replaceDic is not null && replaceDic.Count == 0) return;
            if (notification.From is not null && notification.From.Type == "t")
            {
                if (Int32.TryParse(notification.From.Value, out int id))
                {
                    if (replaceDic.TryGetValue(id, out var val))
                    {
                        if (val?.Id != 0)
                        {
                            notification.From.Value = val.Id.ToString();
                            notification.From.DisplayName = val.Name;
                        }
                    }
                }
            }
            if (notification.Recipients is not null)
            {
                for (int i = 0; i < notification.Recipients.Count(); i++)
                {
                    if (notification.Recipients[i].Type == "t")
                    {
                        if (Int32.TryParse(notification.Recipients[i].Value, out int id))
                        {
                            if (replaceDic.TryGetValue(id, out var val))
                            {
                                if (val?.Id != 0)
                                {
                                    notification.Recipients[i].Value = val.Id.ToString();
                                    notification.Recipients[i].DisplayName = val.Name;
                                }
                            }
                        }
                    }
                }
            }
            if (notification.CC is not null)
            {

                for (int i = 0; i < notification.CC.Count(); i++)
                {
                    if (notification.CC[i].Type == "t")
                    {
                        if (Int32.TryParse(notification.CC[i].Value, out int id))
                        {
                            if (replaceDic.TryGetValue(id, out var val))
                            {
                                if (val?.Id != 0)
                                {
                                    notification.CC[i].Value = val.Id.ToString();
                                    notification.CC[i].DisplayName = val.Name;
                                }
                            }
                        }
                    }
                }
            }
            if (notification.BCC is not null)
            {

                for (int i = 0; i < notification.BCC.Count(); i++)
                {
                    if (notification.BCC[i].Type == "t")
                    {
                        if (Int32.TryParse(notification.BCC[i].Value, out int id))
                        {
                            if (replaceDic.TryGetValue(id, out var val))
                            {
                                if (val?.Id != 0)
                                {
                                    notification.BCC[i].Value = val.Id.ToString();
                                    notification.BCC[i].DisplayName = val.Name;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Replace Team Tasks
        /// </summary>
        public void ReplaceUserTasksTeam(ref BusinessProcess bp, Dictionary<int, Team> replaceDic)
        {
            // teamEnabled is compared with "True" because Json.NET's ToString on a boolean token
            // gives that text. The new teamId is written as a JSON number. The team id is handled
            // for any step type that has these fields, while the emailNotification handling below
            // is limited to userTask steps.
            if (replaceDic is not null && replaceDic.Count == 0) return;
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].Steps is not null)
                {
                    for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                    {
                        JObject step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                        if (step["teamEnabled"] is not null && step["teamEnabled"].ToString() == "True" && step["teamId"] is not null)
                        {
                            if (Int32.TryParse(step["teamId"].ToString(), out int id))
                            {
                                if (replaceDic.TryGetValue(id, out var val))
                                {
                                    if (val?.Id != 0)
                                    {
                                        step["teamId"] = val.Id;
                                    }
                                }
                            }
                        }
                        if (step["__type"].ToString() == "userTask" && step["emailNotification"] is not null)
                        {
                            ReplaceTeamInSingleEmailService(step["emailNotification"], replaceDic);
                        }
                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                    }
                }

            }
        }
        /// <summary>
        /// Team participants inside an email JSON are marked with tp "t" and hold the team id in
        /// vl. Unlike notifications, the new id is stored as a JSON number, not a string. A mapped
        /// Id of 0 is skipped, the same way as in the other team helpers.
        /// </summary>
        private void ReplaceTeamInSingleEmailService(JToken email, Dictionary<int, Team> replaceDic)
        {
            // FROM
            if (email["from"] is not null && email["from"]["tp"].ToString() == "t" && Int32.TryParse(email["from"]["vl"].ToString(), out int fromId))
            {
                if (replaceDic.TryGetValue(fromId, out var val))
                {
                    if (val?.Id != 0)
                    {
                        email["from"]["vl"] = val.Id;
                        email["from"]["dn"] = val.Name;
                    }
                }
            }
            if (email["bcc"] is not null)
            {
                for (int i = 0; i < email["bcc"].Count(); i++)
                {
                    if (email["bcc"][i]["tp"].ToString() == "t" && Int32.TryParse(email["bcc"][i]["vl"].ToString(), out int id))
                    {
                        if (replaceDic.TryGetValue(id, out var val))
                        {
                            if (val?.Id != 0)
                            {
                                email["bcc"][i]["vl"] = val.Id;
                                email["bcc"][i]["dn"] = val.Name;
                            }
                        }
                    }
                }
            }
            if (email["cc"] is not null)
            {
                for (int i = 0; i < email["cc"].Count(); i++)
                {
                    if (email["cc"][i]["tp"].ToString() == "t" && Int32.TryParse(email["cc"][i]["vl"].ToString(), out int id))
                    {
                        if (replaceDic.TryGetValue(id, out var val))
                        {
                            if (val?.Id != 0)
                            {
                                email["cc"][i]["vl"] = val.Id;
                                email["cc"][i]["dn"] = val.Name;
                            }
                        }
                    }
                }
            }
            if (email["recipient"] is not null)
            {
                for (int i = 0; i < email["recipient"].Count(); i++)
                {
                    if (email["recipient"][i]["tp"].ToString() == "t" && Int32.TryParse(email["recipient"][i]["vl"].ToString(), out int id))
                    {
                        if (replaceDic.TryGetValue(id, out var val))
                        {
                            if (val?.Id != 0)
                            {
                                email["recipient"][i]["vl"] = val.Id;
                                email["recipient"][i]["dn"] = val.Name;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Team counterpart of ReplaceEmailTasksUsers: it covers serviceTask steps with an
        /// emailService, returns at once for an empty mapping, and otherwise writes every step
        /// back.
        /// </summary>
        public void ReplaceEmailTasksTeam(ref BusinessProcess bp, Dictionary<int, Team> replaceDic)
        {
            if (replaceDic is not null && replaceDic.Count == 0) return;
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].Steps is not null)
                {
                    for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                    {
                        JObject step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                        if (step["__type"].ToString() == "serviceTask" && step["service"]["__type"].ToString() == "emailService")
                        {
                            ReplaceTeamInSingleEmailService(step["service"], replaceDic);
                        }
                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                    }
                }

            }
        }
        /// <summary>
        /// Team counterpart of ReplaceTaskReminderUsers. Each reminder's EmailDefinition is parsed,
        /// passed whole to the team email replacer, and serialized back.
        /// </summary>
        public void ReplaceTaskRemindersTeam(ref BusinessProcess bp, Dictionary<int, Team> replaceDic)
        {
            if (replaceDic is not null && replaceDic.Count == 0) return;
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                if (bp.Processes[i].TaskReminders is not null)
                {
                    for (int j = 0; j < bp.Processes[i].TaskReminders.Count; j++)
                    {
                        JObject emailDef = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].TaskReminders[j].EmailDefinition);
                        ReplaceTeamInSingleEmailService(emailDef, replaceDic);
                        bp.Processes[i].TaskReminders[j].EmailDefinition = JsonConvert.SerializeObject(emailDef);

                    }
                }

            }
        }

        /// <summary>
        /// Given email list in TU/Email Override menu update uses user/group
        /// Might return an updated bp/webhook
        /// </summary>
        /// 
        public void UpdateEmailsInBP(ref BusinessProcess bp, List<string> newEmails)
        {
            // Without a list, sender addresses are left unchanged.
            if (newEmails is not null)
            {
                // Each sender entry carries a TaskId list naming every place that uses that
                // sender: step ids as strings, "reminder" followed by a ReminderId, or the words
                // TerminalNotification and SuspendNotification. Only these lists are kept, in
                // order.
                List<string>[] tempString = BusinessProcessUtil.GetSenderEmail(bp).Select(it => it.TaskId).ToArray();
                // An empty or null address becomes Email "", which further down clears the sender
                // instead of setting one.
                List<SenderEmail> replaceSenderEmailList = newEmails.Select(it =>
                {
                    if (!string.IsNullOrEmpty(it))
                    {
                        return new SenderEmail()
                        {
                            Email = it,
                        };
                    }
                    return new SenderEmail()
                    {
                        Email = "",
                    };
                })
                .ToList();
                // Attaches the task lists by position. newEmails is therefore expected to have at
                // least as many entries as GetSenderEmail returns; entries beyond that keep TaskId
                // unset.
                for (int i = 0; i < tempString.Count(); i++)
                {
                    replaceSenderEmailList[i].TaskId = tempString[i];
                }
                for (int i = 0; i < bp.Processes.Count; i++)
                {
                    for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                    {
                        foreach (var it in replaceSenderEmailList)
                        {
                            // TaskId is a List, so Contains looks for an exact match with the step
                            // id's string form, not a substring.
                            if (it.TaskId.Contains(bp.Processes[i].Steps[j].StepId.ToString()))
                            {
                                JObject definition = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                                // For an email service step, a non-empty address sets from to a
                                // type "e" participant with that address and sets sender to null.
                                // An empty address replaces from with an empty object. Steps that
                                // match neither the email service nor the userTask branch are not
                                // written back.
                                if (definition["__type"].ToString() == "serviceTask" && definition["service"]["__type"].ToString() == "emailService")
                                {
                                    if (definition["service"] is null)
                                    {
                                        definition["service"] = new JObject();
                                    }
                                    if (definition["service"]["from"] is null)
                                    {
                                        definition["service"]["from"] = new JObject();
                                    }
                                    if (!string.IsNullOrEmpty(it.Email))
                                    {
                                        definition["service"]["from"]["vl"] = it.Email;
                                        definition["service"]["from"]["tp"] = "e";
                                        definition["service"]["sender"] = null;
                                    }
                                    else
                                    {
                                        definition["service"]["from"] = new JObject();
                                    }
                                    bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(definition);
                                }
                                else if (definition["__type"].ToString() == "userTask")
                                {
                                    // User tasks keep their sender under emailNotification. A
                                    // missing object is created first, then the same rules apply
                                    // as for email services: set the address and null sender, or
                                    // empty from when the address is blank.
                                    if (definition["emailNotification"] is null)
                                    {
                                        definition["emailNotification"] = new JObject();
                                    }
                                    if (definition["emailNotification"]["from"] is null)
                                    {
                                        definition["emailNotification"]["from"] = new JObject();
                                    }
                                    if (!string.IsNullOrEmpty(it.Email))
                                    {
                                        definition["emailNotification"]["from"]["vl"] = it.Email;
                                        definition["emailNotification"]["from"]["tp"] = "e";
                                        definition["emailNotification"]["sender"] = null;
                                    }
                                    else
                                    {
                                        definition["emailNotification"]["from"] = new JObject();
                                    }
                                    bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(definition);
                                }
                            }
                        }


                    }
                    // Reminders are named in the task lists as "reminder" plus ReminderId; for
                    // example, ReminderId 12 is matched by the entry "reminder12". A null
                    // EmailDefinition parse leaves the reminder unchanged.
                    if (bp.Processes[i].TaskReminders is not null)
                    {
                        for (int j = 0; j < bp.Processes[i].TaskReminders.Count; j++)
                        {
                            foreach (var it in replaceSenderEmailList)
                            {
                                if (it.TaskId.Contains("reminder" + bp.Processes[i].TaskReminders[j].ReminderId.ToString()))
                                {
                                    JObject emailDef = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].TaskReminders[j].EmailDefinition);
                                    if (emailDef is not null)
                                    {
                                        if (emailDef["from"] is null)
                                        {
                                            emailDef["from"] = new JObject();
                                        }
                                        if (!string.IsNullOrEmpty(it.Email))
                                        {
                                            emailDef["from"]["vl"] = it.Email;
                                            emailDef["from"]["tp"] = "e";
                                            emailDef["sender"] = null;
                                        }
                                        else
                                        {
                                            emailDef["from"] = new JObject();
                                        }
                                        bp.Processes[i].TaskReminders[j].EmailDefinition = JsonConvert.SerializeObject(emailDef);
                                    }
                                }
                            }
                        }

                    }
                }
                // The first sender entry listing TerminalNotification decides that notification's
                // sender. An empty address removes From altogether; otherwise From becomes an
                // email participant of type "e", with no Sid and no display name.
                var bp3 = replaceSenderEmailList.FirstOrDefault(item => item.TaskId != null && item.TaskId.Contains("TerminalNotification"));
                if (bp3 is not null)
                {
                    if (string.IsNullOrEmpty(bp3.Email))
                    {
                        bp.TerminalNotification.From = null;
                    }
                    else
                    {
                        bp.TerminalNotification.From = new RoutingParticipant()
                        {
                            Type = "e",
                            Value = bp3.Email,
                            Sid = null,
                            DisplayName = null
                        };
                    }
                }
                // Same handling for the suspend notification, driven by the entry that lists
                // SuspendNotification.
                var bp4 = replaceSenderEmailList.FirstOrDefault(item => item.TaskId != null && item.TaskId.Contains("SuspendNotification"));
                if (bp4 is not null)
                {
                    if (string.IsNullOrEmpty(bp4.Email))
                    {
                        bp.SuspendNotification.From = null;
                    }
                    else
                    {
                        bp.SuspendNotification.From = new RoutingParticipant()
                        {
                            Type = "e",
                            Value = bp4.Email,
                            Sid = null,
                            DisplayName = null
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Given json list from import menu update DB setting
        /// This method is for replace only
        /// </summary>
        public void UpdateDBsInBP(ref BusinessProcess bp, List<DataSourceSetting> newDBs, bool overwriteBp)
        {
            // Target data sources serve two purposes: checking that a chosen server exists, and
            // rebuilding the process's ExternalDatabaseList at the end of every path through this
            // method.
            List<DataSourceSetting> targetSources = BusinessProcessUtil.GetAllTablesSPsFromTargetDB();
            // No database choices: the lookup rules stay as imported and only the database list is
            // rebuilt from the target.
            if (newDBs is null)
            {
                // set default value
                MapExternalDatabase(ref bp, targetSources);
                return;
            }
            int? bpId = null;
            // In overwrite mode, the existing process's id is passed to GetExternalDBs, and
            // sources with ProcessRights set are left out of the pairing. When not overwriting,
            // the Where clause keeps every source.
            if (overwriteBp)
            {
                cf_business_processes existBP = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId);
                bpId = existBP?.bp_id;
            }
            List<DataSourceSetting> sourceList = BusinessProcessUtil.GetExternalDBs(bp, bpId).Item1
                .Where(d => !overwriteBp || !d.ProcessRights).ToList<DataSourceSetting>(); ;
            // Both sides are flattened into one row per table and one row per stored procedure, so
            // the positional pairing works row by row rather than per database.
            List<DataSourceSetting> newDBs1 = GetDatabaseListByModel(newDBs);
            List<DataSourceSetting> sourceList1 = GetDatabaseListByModel(sourceList);
            // Pairing needs equal row counts. With none to pair, or a mismatch, the rules are left
            // alone and only the database list is rebuilt.
            if (sourceList1.Count == 0 || sourceList1.Count != newDBs1.Count)
            {
                MapExternalDatabase(ref bp, targetSources);
                return;
            }
            // Keys are new DataSourceSetting objects holding just the five fields used for
            // matching, so the originals in sourceList1 are never changed.
            Dictionary<DataSourceSetting, DataSourceSetting> replaceDic = new Dictionary<DataSourceSetting, DataSourceSetting>()
            {
            };
            // key is the DB in original project (might already exist), value is the DB in towards project
            replaceDic = sourceList1.Select(it => new DataSourceSetting()
            {
                Server = it.Server,
                Database = it.Database,
                User = it.User,
                StoredProcedure = it.StoredProcedure,
                TableName = it.TableName
            })
                .Zip(newDBs1, (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);
            // A lookup rule matches a pair when Server and Database are equal ignoring case, and
            // either TableName or StoredProcedure is equal too. Flattened keys hold "" in the
            // field they do not use. Every pair is tried against every rule.
            for (int i = 0; i < bp.Processes.Count(); i++)
            {
                for (int j = 0; j < bp.Processes[i].Forms.Count(); j++)
                {
                    for (int k = 0; k < bp.Processes[i].Forms[j].LookupRuleList.Count(); k++)
                    {
                        foreach (var pair in replaceDic)
                        {
                            if (string.Equals(bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.Server, pair.Key.Server, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.Database, pair.Key.Database, StringComparison.OrdinalIgnoreCase)
                            && (string.Equals(bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.TableName, pair.Key.TableName, StringComparison.OrdinalIgnoreCase)
                            || (string.Equals(bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.StoredProcedure, pair.Key.StoredProcedure, StringComparison.OrdinalIgnoreCase))))
                            {
                                // The chosen server must be present among the target sources. keep
                                // is the first target source on that server, and its User is used
                                // in the check that follows.
                                DataSourceSetting keep = targetSources.FirstOrDefault(it => string.Equals(it.Server, pair.Value.Server, StringComparison.OrdinalIgnoreCase));
                                if (keep is not null)
                                {
                                    // The && operators bind before ||. The rule is rewritten
                                    // either when the choice is flagged IsMsSql with server,
                                    // database and user all set, or when a server is set and the
                                    // choice and keep both have a user or both lack one.
                                    if (pair.Value.IsMsSql == 1 && !string.IsNullOrEmpty(pair.Value.Server)
                                        && !string.IsNullOrEmpty(pair.Value.Database) && !string.IsNullOrEmpty(pair.Value.User)
                                        || (!string.IsNullOrEmpty(pair.Value.Server)) && !(!string.IsNullOrEmpty(pair.Value.User) ^ !string.IsNullOrEmpty(keep.User)))
                                    {
                                        // Hybrid mode could mistakenly add value for none MSSQL
                                        bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.Server = pair.Value.Server;
                                        bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.Database = pair.Value.Database;
                                        bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.User = pair.Value.User;
                                        // Table and stored procedure names are overwritten only
                                        // when the choice provides them, so a table row never
                                        // clears a rule's stored procedure, or the reverse.
                                        if (!string.IsNullOrEmpty(pair.Value.TableName))
                                        {
                                            bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.TableName = pair.Value.TableName;
                                        }
                                        if (!string.IsNullOrEmpty(pair.Value.StoredProcedure))
                                        {
                                            bp.Processes[i].Forms[j].LookupRuleList[k].ExternalDatabase.StoredProcedure = pair.Value.StoredProcedure;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Rebuilt after the rules have been rewritten, so the list follows the servers and
            // databases the rules now point at.
            MapExternalDatabase(ref bp, targetSources);
        }

        /// <summary>
        /// Replaces bp.ExternalDatabaseList with the target sources whose server and database
        /// match, ignoring case, a source taken from the process. Connection details therefore come
        /// from the target's stored settings. When the process yields no sources, the existing list
        /// is kept.
        /// </summary>
        private void MapExternalDatabase(ref BusinessProcess bp, List<DataSourceSetting> targetSources)
        {
            List<DataSourceSetting> oriSources = BusinessProcessUtil.GetDBListFromBP(bp);
            List<DataSourceSetting> newDBs = new List<DataSourceSetting>();
            List<ExternalDatabase> newDBsForBP = new List<ExternalDatabase>();
            foreach (var db in oriSources)
            {
                // The first source is always added. Each later one is added when some already
                // collected entry differs from it in server or database.
                if (newDBs.Count == 0 || newDBs.Any(it => string.Compare(it.Server, db.Server, StringComparison.OrdinalIgnoreCase) != 0 || string.Compare(it.Database, db.Database, StringComparison.OrdinalIgnoreCase) != 0))
                {
                    newDBs.Add(db);
                }
            }
            if (newDBs.Count == 0) return;
            // A target source is kept if it matches any collected source. It is converted with
            // ConvertToExternalDatabase, and the result becomes the new list.
            foreach (var db in targetSources)
            {
                if (newDBs.Any(it => string.Compare(it.Server, db.Server, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(it.Database, db.Database, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    newDBsForBP.Add(db.ConvertToExternalDatabase());
                }
            }
            bp.ExternalDatabaseList = new ExternalDatabaseList(newDBsForBP);
        }

        /// <summary>
        /// Example: Server S, Database D, TableNames [T1, T2], StoredProcedures [P1] give (S, D,
        /// T1, "") and (S, D, T2, ""), then (S, D, "", P1). Tables come before procedures for each
        /// database, and both sides of the pairing are flattened here so their row order follows
        /// the same rule.
        /// </summary>
        private List<DataSourceSetting> GetDatabaseListByModel(List<DataSourceSetting> dbs)
        {
            List<DataSourceSetting> result = new List<DataSourceSetting>();
            foreach (var db in dbs)
            {
                foreach (var table in db.TableNames)
                {
                    result.Add(new DataSourceSetting()
                    {
                        Server = db.Server,
                        Database = db.Database,
                        TableName = table,
                        User = db.User,
                        StoredProcedure = ""
                    });
                }
                foreach (var sp in db.StoredProcedures)
                {
                    result.Add(new DataSourceSetting()
                    {
                        Server = db.Server,
                        Database = db.Database,
                        TableName = "",
                        User = db.User,
                        StoredProcedure = sp
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Given Dictionary from import menu update WF setting
        /// </summary>
        public Dictionary<string, LFWorkflowService> FlattenWorkflowSettingMap(List<WorkflowSetting> newWorkflowSettings)
        {
            // Keys combine the source server name and the workflow key. The value holds the
            // replacement workflow name and the new server. When two settings produce the same
            // key, the first one is kept.
            Dictionary<string, LFWorkflowService> newWFsDic = new Dictionary<String, LFWorkflowService>();
            foreach (WorkflowSetting ws in newWorkflowSettings)
            {
                string serverName = ws.ServerName;
                string newServerName = ws.NewServerName;
                foreach (KeyValuePair<string, WorkflowInfo> dicWF in ws.WorkflowDic)
                {
                    // Example: ServerName "hostA" with workflow key "Approve" gives the key
                    // "hostA/Approve". UpdateWFsInBP builds the same key from wfHostName and wf.
                    string wfSettingKey = serverName + "/" + dicWF.Key;
                    if (!newWFsDic.ContainsKey(wfSettingKey))
                    {
                        LFWorkflowService lFWorkflowService = new LFWorkflowService();
                        lFWorkflowService.LFWorkflowName = dicWF.Value.NewWorkflow;
                        lFWorkflowService.WorkflowHostName = newServerName;
                        newWFsDic.Add(wfSettingKey, lFWorkflowService);
                    }
                }
            }
            return newWFsDic;
        }

        /// <summary>
        /// Given Volume Id from import menu update volume setting
        /// For create new project, it will also try to override the BP
        /// </summary>
        public void UpdateVolumeInBP(ref BusinessProcess bp, Dictionary<string, string> warnings, bool overrideBP, int? newVolumeId)
        {
            // These flags choose which warnings are added at the end. The message text is used
            // only for the fallback warning.
            bool isSetToDBFallBack = false;
            bool isVolumeOverrideFail = false;

            string volumeOverrideFailedMessage = string.Empty;
            // The existing process with the same UniqueId is looked up every time, but it only
            // matters in the override branch.
            cf_business_processes existBP = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId);
            // try overriding the BPs
            if (overrideBP && existBP is not null)
            {
                // Override keeps the storage of the process already installed. A warning is raised
                // when the imported storage type or volume name (compared ignoring case) differs
                // from it. Storage type null or 0 resets the process to database storage; any
                // other value sets type 1 with the existing volume_id.
                isVolumeOverrideFail = bp.StorageType != existBP.storage_type
                    || !string.Equals(bp.VolumeName, existBP.cf_volumes?.volume_name, StringComparison.OrdinalIgnoreCase);
                if (existBP.storage_type is null || existBP.storage_type == 0)
                {
                    bp.ResetVolumeSetting();
                }
                else
                {
                    bp.StorageType = 1;
                    bp.VolumeId = existBP.volume_id;
                }
            }
            else
            {
                // import new processes
                if (newVolumeId is null)
                {
                    // database fallback
                    isSetToDBFallBack = true;
                    volumeOverrideFailedMessage = FormsResource.Properties.Resources.STR_DEFAULT_SAVE_TO_DATABASE;
                    newVolumeId = 0;
                }
                // Range of newVolumeId: null falls back to the database and records a warning,
                // then continues as 0; a negative value throws; 0 resets to database storage
                // without a warning; a positive id not found in the volume list falls back with a
                // warning; otherwise type 1 with that volume.
                if (newVolumeId < 0)
                {
                    throw new ArgumentException("newVolumeId");
                }
                else if (newVolumeId == 0)
                {
                    // set default to database
                    bp.ResetVolumeSetting();
                }
                else if (BusinessProcessUtil.GetVolumeList(FormsAppContext.Current, null).FirstOrDefault(item => item.VolumeId == newVolumeId) is null)
                {
                    // database fallback
                    bp.ResetVolumeSetting();
                    isSetToDBFallBack = true;
                    volumeOverrideFailedMessage = FormsResource.Properties.Resources.STR_DEFAULT_SAVE_TO_DATABASE;
                }
                else
                {
                    bp.StorageType = 1;
                    bp.VolumeId = newVolumeId;
                }
            }
            // Warnings are keyed by fixed codes, so the indexer replaces any earlier text under
            // the same code rather than adding a second entry.
            if (isVolumeOverrideFail)
            {
                warnings["WRN_VOLUMEOVERRIDE"] = FormsResource.Properties.Resources.STR_FILE_STORAGE_LOCATION_IS_NOT_OVERRITE;
            }
            if (isSetToDBFallBack)
            {
                warnings["WRN_VOLUMEFALLBACK"] = String.Format(FormsResource.Properties.Resources.STR_FILE_STORAGE_LOCATION_IS_SET_TO, volumeOverrideFailedMessage);
            }
        }

        /// <summary>
        /// Given WF list from import menu update wf setting
        /// </summary>
        public void UpdateWFsInBP(ref BusinessProcess bp, List<WorkflowSetting> newWFs)
        {
            if (newWFs is null)
            {
                return;
            }
            // Non-deleted workflow servers of this instance, used to turn a chosen host name into
            // its id.
            List<workflow_server> allWFServersInThisInstance = ((EntityContext)FormsAppContext.Current).GetPersistenceContext().workflow_server
                .Where(wf => wf.is_deleted == false).ToList();
            Dictionary<string, LFWorkflowService> newWFsDic = FlattenWorkflowSettingMap(newWFs);
            for (int i = 0; i < bp.Processes.Count(); i++)
            {
                for (int j = 0; j < bp.Processes[i].Steps.Count(); j++)
                {
                    JObject definition = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                    // The null-conditional operators let steps without a service, or without a
                    // service type, fall through untouched.
                    if (definition["service"]?["__type"]?.ToString() == "wfService")
                    {
                        // Missing host or workflow fields are filled with "" so a key can always
                        // be built. Such steps are written back with the empty fields even when no
                        // mapping applies.
                        if (definition["service"]["wfHostName"] is null)
                        {
                            definition["service"]["wfHostName"] = "";
                        }
                        if (definition["service"]["wf"] is null)
                        {
                            definition["service"]["wf"] = "";
                        }
                        // Key in the form "host/workflow", such as "hostA/Approve", matching the
                        // keys built by FlattenWorkflowSettingMap.
                        string key = definition["service"]["wfHostName"].ToString() + "/" + definition["service"]["wf"].ToString();
                        if (newWFsDic.ContainsKey(key))
                        {
                            string newWfServerName = newWFsDic[key].WorkflowHostName;
                            var matchedWF = allWFServersInThisInstance.FirstOrDefault(wf => string.Equals(wf.workflow_host, newWfServerName, StringComparison.OrdinalIgnoreCase));
                            // A host name not found on this instance is stored as wfHostId -1 with
                            // an empty host name.
                            if (matchedWF is not null)
                            {
                                definition["service"]["wfHostId"] = matchedWF.id;
                                definition["service"]["wfHostName"] = newWfServerName;
                            }
                            else
                            {
                                definition["service"]["wfHostId"] = -1;
                                definition["service"]["wfHostName"] = "";
                            }
                            string oriWfName = newWFsDic[key].LFWorkflowName;
                            // The workflow name is replaced only when the mapping provides one;
                            // otherwise the imported name stays.
                            if (!string.IsNullOrEmpty(oriWfName))
                            {
                                definition["service"]["wf"] = oriWfName;
                            }
                        }
                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(definition);
                    }
                }
            }
        }

        /// <summary>
        /// Given logo list in TU/Email Override menu update theme and logo
        /// </summary>
        public void UpdateLogosInBP(ref BusinessProcess bp, List<ThemeLogo> originalLogos, List<ThemeLogo> newLogos, string formsPath)
        {
            // Originals without any LogoId count as none, leaving no keys apart from those the
            // name matching below may add.
            if (originalLogos is null || originalLogos.All(logo => logo.LogoId is null))
            {
                originalLogos = [];
            }
            // New logos that are all "undefined" in both Logo and LogoName are treated as no
            // choice.
            if (newLogos is null || newLogos.All(logo => logo.Logo == "undefined" && logo.LogoName == "undefined"))
            {
                newLogos = [];
            }
            // Update logo and theme
            var tempResult = BusinessProcessUtil.GetThemeLogoToUpdate(bp);
            // Logos stored on the target, used both for matching chosen logos by name and for the
            // automatic matching of the process's own logos.
            List<ThemeLogo> logoInTargetDB = tempResult.fromDB;

            // Original logo ids, in order; they become the dictionary keys.
            List<int?> tempL = originalLogos.Select(it => it.LogoId).ToList();
            // Entries with "undefined" in either Logo or LogoName are dropped before mapping. This
            // can make the list shorter than the keys, which stops the update at the count check.
            List<ThemeLogo> replaceLogoList = newLogos.Where(it => it.Logo != "undefined" && it.LogoName != "undefined")
                .Select(it =>
                {
                    // Three outcomes for each choice. A name found on the target uses the target's
                    // LogoId and LogoUniqueId. A choice with no logo content, or one that already
                    // has a LogoId, becomes a placeholder with an empty name. Anything else is an
                    // external logo carried by its Logo value, with no id.
                    if (logoInTargetDB.FirstOrDefault(logo => string.Equals(logo.LogoName, it.LogoName, StringComparison.OrdinalIgnoreCase)) is not null)
                    {
                        return new ThemeLogo()
                        {
                            LogoId = logoInTargetDB.FirstOrDefault(logo => string.Equals(logo.LogoName, it.LogoName, StringComparison.OrdinalIgnoreCase)).LogoId,
                            LogoName = it.LogoName,
                            LogoSize = it.LogoSize,
                            LogoUniqueId = logoInTargetDB.FirstOrDefault(logo => string.Equals(logo.LogoName, it.LogoName, StringComparison.OrdinalIgnoreCase)).LogoUniqueId
                        };
                    }
                    if (string.IsNullOrEmpty(it.Logo) || it.LogoId is not null)
                    {
                        return new ThemeLogo()
                        {
                            LogoName = "",
                        };
                    }
                    return new ThemeLogo()
                    {
                        Logo = it.Logo,
                        LogoName = it.LogoName,
                        LogoSize = it.LogoSize
                    };
                })
            .ToList();

            // Update two list while eliminating same value
            foreach (var omLogo in tempResult.fromBP)
            {
                // Logos in the process that are not among the originals but have a same-named logo
                // on the target are added as extra pairs. The key and the value are appended
                // together so the two lists stay aligned.
                if (!tempL.Any(item => omLogo.LogoId == item))
                {
                    ThemeLogo temp = logoInTargetDB.Find(item => string.Equals(omLogo.LogoName, item.LogoName, StringComparison.OrdinalIgnoreCase));
                    if (temp is not null)
                    {
                        tempL.Add(omLogo.LogoId);
                        replaceLogoList.Add(temp);
                    }
                }
            }

            // As with users and teams, pairing is by position and needs equal counts.
            if (tempL.Count == 0 || tempL.Count != replaceLogoList.Count) return;
            // Update Logos in each bp
            Dictionary<int?, ThemeLogo> themeLogoDic = tempL.Zip(replaceLogoList, (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);
            // Placeholder pairs (empty LogoName) are skipped. Classic forms keep the logo in their
            // theme JSON, while other forms carry it in their component markup.
            for (int i = 0; i < bp.Processes.Count(); i++)
            {
                for (int j = 0; j < bp.Processes[i].Forms.Count(); j++)
                {
                    foreach (var pair in themeLogoDic)
                    {
                        if (!string.IsNullOrEmpty(pair.Value.LogoName))
                        {
                            if (bp.Processes[i].Forms[j].FormType == FormType.Classic)
                            {
                                UpdateLogoInClassicForm(bp.Processes[i].Forms[j], pair);
                            }
                            else
                            {
                                UpdateLogoInModernForm(bp.Processes[i].Forms[j], pair, formsPath);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the image info for a modern form. A logo stored on the target is internal and is
        /// served through the file router under formsHost using its LogoUniqueId. An external logo
        /// keeps its Logo value and has no ids. The key, the original logo id, tells the helper
        /// which image to replace. A form with no component is skipped.
        /// </summary>
        private void UpdateLogoInModernForm(QuaraZo.Api.DataContract.Form form, KeyValuePair<int?, ThemeLogo> replacePair, string formsHost)
        {
            if (string.IsNullOrEmpty(form.Component)) return;
            ModernFormImageInfo newImageInfo = null;
            if (replacePair.Value.LogoId is not null)
            {
                newImageInfo = new ModernFormImageInfo()
                {
                    Id = replacePair.Value.LogoId,
                    LogoId = replacePair.Value.LogoUniqueId.ToString(),
                    LogoName = replacePair.Value.LogoName,
                    Logo = $"{formsHost}/Handlers/FileRouter.ashx?guid={replacePair.Value.LogoUniqueId}",
                    IsInternal = true,
                };
            }
            else
            {
                newImageInfo = new ModernFormImageInfo()
                {
                    Id = null,
                    LogoId = null,
                    LogoName = replacePair.Value.LogoName,
                    Logo = replacePair.Value.Logo,
                    IsInternal = false,
                };
            }

            form.Component = ModernFormImageHelper.UpdateModernFormImages(form.Component, new KeyValuePair<int?, ModernFormImageInfo>(replacePair.Key, newImageInfo));
        }
        /// <summary>
        /// Applies only to forms whose theme refers to the original logo id. A target logo sets
        /// LogoID and LogoName. An external logo is written into the theme JSON as a Logo property,
        /// and LogoID is cleared.
        /// </summary>
        private void UpdateLogoInClassicForm(QuaraZo.Api.DataContract.Form form, KeyValuePair<int?, ThemeLogo> replacePair)
        {
            if (form.Theme.LogoID == replacePair.Key)
            {
                if (replacePair.Value.LogoId is null)
                {
                    // Doubles every backslash so the value stays valid inside a JSON string; for
                    // example, the text a\b is inserted as a\\b and reads back as a\b.
                    String escapedRepStr = Regex.Replace(replacePair.Value.Logo, @"\\", @"\\");
                    // Inserts the property just after the opening brace, with a trailing comma.
                    // This assumes the theme JSON starts with "{" followed by at least one other
                    // property.
                    form.Theme.Json = form.Theme.Json.Insert(1, "\"Logo\":\"" + escapedRepStr + "\",");
                    form.Theme.LogoID = null;
                }
                else
                {
                    form.Theme.LogoID = replacePair.Value.LogoId;
                    form.Theme.LogoName = replacePair.Value.LogoName;
                }

                // since BusinessProcessUtil.GetThemeLogoDataFromThemeJson override origin one
                dynamic themeObj = JsonConvert.DeserializeObject(form.Theme.Json);
                // LogoSize is set only for a positive size, so a missing or zero size keeps the
                // theme's own value.
                if (replacePair.Value.LogoSize > 0)
                {
                    themeObj.LogoSize = replacePair.Value.LogoSize;
                }
                form.Theme.Json = JsonConvert.SerializeObject(themeObj);
                form.Theme.LogoName = replacePair.Value.LogoName;
            }
        }

        /// <summary>
        /// Given names list in Environment Setting menu update webhook
        /// Might return an updated bp/webhook
        /// </summary>
        public void UpdateWHsInBP(ref BusinessProcess bp, List<string> newWHs)
        {
            // A null list, or one holding only empty strings, leaves every webhook URL unchanged.
            if (newWHs is not null)
            {
                if (!newWHs.All(wh => wh == ""))
                {
                    // Each webhook entry carries the list of step ids that use it. These lists are
                    // attached to newWHs by position, so newWHs is expected to have at least as
                    // many entries.
                    List<string>[] tempString = BusinessProcessUtil.GetWebHook(bp).Item1.Select(it => it.TaskId).ToArray();
                    List<WebhookSetting> replaceWebhookList = newWHs.Select(it =>
                    {
                        if (!string.IsNullOrEmpty(it))
                        {
                            return new WebhookSetting()
                            {
                                Url = it,
                            };
                        }
                        return new WebhookSetting()
                        {
                            Url = "",
                        };
                    })
                    .ToList();
                    for (int i = 0; i < tempString.Count(); i++)
                    {
                        replaceWebhookList[i].TaskId = tempString[i];
                    }
                    for (int i = 0; i < bp.Processes.Count; i++)
                    {
                        for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                        {
                            foreach (var it in replaceWebhookList)
                            {
                                // An empty URL keeps the step's existing URL. Only steps whose id
                                // is listed for a non-empty URL are parsed and written back.
                                if (it.Url != "")
                                {
                                    if (it.TaskId.Contains(bp.Processes[i].Steps[j].StepId.ToString()))
                                    {
                                        JObject definition = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                                        // Sets service.url directly; the step is expected to have
                                        // a service object.
                                        definition["service"]["url"] = it.Url;
                                        bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(definition);
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Given payment gateway list in TU/Email Override menu update steps
        /// </summary>
        public void UpdatePaymentGatewaysInBP(ref BusinessProcess bp, List<PaymentGatewayDC> newPaymentGateways)
        {
            // A null or empty list leaves payment settings unchanged.
            if (newPaymentGateways is not null && newPaymentGateways.Count > 0)
            {
                List<PaymentGatewayDC> paymentGatewayInTargetDB = BusinessProcessUtil.GetPaymentGatewaysFromTargetDB();
                // A choice is accepted only when its name (ignoring case) and its Id both match a
                // gateway on the target. Otherwise it becomes a placeholder with an empty name and
                // Id -1. Placeholders are still paired, and ReplaceStepsPaymentGateway writes
                // their Id and name into the matching steps.
                List<PaymentGatewayDC> paymentGatewayList = newPaymentGateways
                    .Select(it =>
                    {
                        if (!string.IsNullOrEmpty(it.Name) && paymentGatewayInTargetDB.FirstOrDefault(pg => string.Equals(pg.Name, it.Name, StringComparison.OrdinalIgnoreCase) && pg.Id == it.Id) is not null)
                        {
                            return new PaymentGatewayDC()
                            {
                                Id = it.Id,
                                Name = it.Name,
                                GatewayType = it.GatewayType
                            };
                        }
                        return new PaymentGatewayDC()
                        {
                            Name = "",
                            Id = -1
                        };
                    })
                    .ToList();

                List<PaymentGatewayDC> origPaymentGateways = BusinessProcessUtil.GetAllPaymentGatewaysToUpdate(bp);

                // Pairing is by position and needs as many choices as gateways used by the
                // process.
                if (paymentGatewayList.Count == 0 || origPaymentGateways.Count != paymentGatewayList.Count) return;
                // key is the payment gateway in original project (might already exist), value is the PaymentGatewayDC in towards project
                Dictionary<PaymentGatewayDC, PaymentGatewayDC> paymentGatewayDic = origPaymentGateways.Zip(paymentGatewayList, (k, v) => new { k, v })
               .ToDictionary(x => x.k, x => x.v);
                // Shared across all pairs so that each step is rewritten at most once. The first
                // pair that matches a step claims it, and later pairs skip it.
                HashSet<int> updatedStepsSet = [];
                foreach (var replacePair in paymentGatewayDic)
                {
                    ReplaceStepsPaymentGateway(ref bp, replacePair, updatedStepsSet);
                }
            }
        }

        /// <summary>
        /// Checks only steps whose isPaymentCollected parses as true. A step matches a pair when
        /// its paymentAccountId equals the original gateway's Id, when its paymentAccount equals
        /// the original GatewayType, or when it has none of the three payment fields. Steps that do
        /// not match are not serialized back.
        /// </summary>
        public void ReplaceStepsPaymentGateway(ref BusinessProcess bp, KeyValuePair<PaymentGatewayDC, PaymentGatewayDC> replacePair, HashSet<int> updatedStepsSet)
        {
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                {
                    JObject step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                    if (step["isPaymentCollected"] != null && bool.Parse(step["isPaymentCollected"].ToString()))
                    {

                        var origPaymentGateway = replacePair.Key;
                        var targetPaymentGateway = replacePair.Value;

                        // Determine about what information (paymentAccountId or paymentAccountName or paymentAccount) that this step is referencing
                        // We will update the step if at least one of these item matches the `origPaymentGateway`
                        bool matchByPaymentAccountId = step["paymentAccountId"] != null && step["paymentAccountId"].ToString().Length > 0 && int.Parse(step["paymentAccountId"].ToString()) == origPaymentGateway.Id;
                        // Empty strings are ruled out before int.Parse, so a present but blank
                        // field simply does not match.
                        bool matchByPaymentAccountType = step["paymentAccount"] != null && step["paymentAccount"].ToString().Length > 0 && int.Parse(step["paymentAccount"].ToString()) == origPaymentGateway.GatewayType;
                        // A step with no payment fields at all is claimed by the first pair
                        // processed, because every pair matches it.
                        bool neitherPaymentAccountIdOrPaymentAccount = step["paymentAccount"] is null
                            && step["paymentAccountId"] is null
                            && step["paymentAccountName"] is null;
                        var stepId = bp.Processes[i].Steps[j].StepId;
                        // The set's Add runs only after a match, because && stops early. This way
                        // a step is recorded as updated only when it is actually rewritten.
                        // Example: original gateways Id 3 and Id 4; a step with paymentAccountId 3
                        // is rewritten by the first pair and is not matched by the second.
                        if ((matchByPaymentAccountId || matchByPaymentAccountType || neitherPaymentAccountIdOrPaymentAccount) && updatedStepsSet.Add(stepId))
                        {
                            // Replace the paymentAccountId and paymentAccount information with imported `paymentGateway`
                            step["paymentAccountId"] = targetPaymentGateway.Id;
                            step["paymentAccountName"] = targetPaymentGateway.Name;
                            if (matchByPaymentAccountType)
                            {
                                // Clean out the paymentAccount number to make sure the step is referencing the new paymentGateway
                                step["paymentAccount"] = null;
                            }
                            bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Given RepoProfile list, update form and task
        /// </summary>
        /// <param name="globalProfileAdded">Recorded global profiles info which will be added to project (override will not be considered, but duplicated profiles will)</param>
        /// <param name="globalRepoBeforeOverride">Record global profiles' name info when override</param>
        /// <param name="overwriteBp">Whether the project is in override mode</param>
        /// <param name="newRepoProfiles">Profile info list provided during importing</param>
        public void UpdateRepoProfileInBP(ref BusinessProcess bp, List<RepoProfile> newRepoProfiles, bool overwriteBp, Dictionary<int, string> globalProfileAdded, Dictionary<int, string> globalRepoBeforeOverride)
        {
            // A null list is treated as no choices. Global profiles can then still be matched by
            // name in the else branch below.
            if (newRepoProfiles is null)
            {
                newRepoProfiles = [];
            }
            int? bpId = null;

            // Get available profiles and also record profile info before override
            if (overwriteBp)
            {
                // In overwrite mode, the installed process's global profiles are recorded before
                // any change, and its id is used to decide which profiles are available.
                cf_business_processes originBP = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId);
                AuditGlobalRepoBeforeOverride(originBP, globalRepoBeforeOverride);

                bpId = originBP?.bp_id;
            }
            // Profiles that can be used, given the process id when overwriting, or null when
            // importing as new.
            var existRepo = BusinessProcessUtil.GetAvailableRepoProfilesForUpload(FormsAppContext.Current, bpId);

            foreach (var process in bp.Processes)
            {
                if (process.RepoProfiles is not null)
                {
                    foreach (var profile in process.RepoProfiles)
                    {
                        // A choice applies to a profile when both its Id and its ProfileType
                        // match.
                        var newProfile = newRepoProfiles.Find(r => r.Id == profile.Id && r.ProfileType == profile.ProfileType);
                        // When overwriting, a global profile whose choice is flagged HasMatched
                        // skips the menu handling and goes through the name matching in the else
                        // branch.
                        bool keepMatchedGlobal = overwriteBp && newProfile?.HasMatched is true && profile.ProfileType == LfProfileType.Global;
                        if (newProfile is not null && !keepMatchedGlobal)
                        {
                            // HANDLE BASED ON FRONT END USER INPUT
                            // Duplicated/Skipped local profile or Reused global profile
                            profile.NewId = 0;
                            profile.NewProfileType = LfProfileType.Local;
                            // Default outcome for a choice: a new local profile (NewId 0).
                            // Connection details are copied, and the password encrypted, only when
                            // the profile was local and stays local. A global profile turned local
                            // gets the local type without any copied details.
                            if (profile.ProfileType == LfProfileType.Local && newProfile.NewProfileType == LfProfileType.Local)
                            {
                                profile.Server = newProfile.Server;
                                profile.Repository = newProfile.Repository;
                                profile.Username = newProfile.Username;
                                profile.Password = LFEncryptionProvider.Encrypt(newProfile.Password);
                                profile.Ssl = newProfile.Ssl;
                            }
                            else if (newProfile.NewProfileType == LfProfileType.Global && existRepo.Any(r => r.Id == newProfile.NewId))
                            {
                                // A global target is used only when it is among the available
                                // profiles; otherwise the local default set above stays. The
                                // chosen profile is recorded in globalProfileAdded, where the
                                // indexer replaces any earlier name for the same id.
                                profile.NewId = newProfile.NewId;
                                profile.NewProfileType = LfProfileType.Global;
                                var searchedProfile = existRepo.FirstOrDefault(r => r.Id == newProfile.NewId);
                                globalProfileAdded[searchedProfile.Id] = searchedProfile.Name;
                            }
                        }
                        else if (profile.ProfileType == LfProfileType.Global)
                        {
                            // HANDLE BASED ON PROJECT'S CURRENT USAGE OF GLOBAL REPO PROFILES
                            var matchedGlobalRepo = existRepo.FirstOrDefault(c => string.Equals(c.Name, profile.Name, StringComparison.InvariantCultureIgnoreCase));
                            // A global profile is matched to an available one by name, ignoring
                            // case with invariant culture. Without a match, NewId and
                            // NewProfileType keep their imported values.
                            if (matchedGlobalRepo != null)
                            {
                                profile.NewId = matchedGlobalRepo.Id;
                                profile.NewProfileType = LfProfileType.Global;
                                globalProfileAdded[matchedGlobalRepo.Id] = matchedGlobalRepo.Name;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add RepeatableForTimerStartEvent information for repeatable timer events without this information
        /// </summary>
        public void AddRepeatableForTimerStartEvent(ref BusinessProcess bp)
        {
            // Every step is parsed and serialized back, even when it needs no change.
            for (int i = 0; i < bp.Processes.Count; i++)
            {
                for (int j = 0; j < bp.Processes[i].Steps.Count; j++)
                {
                    var step = (JObject)JsonConvert.DeserializeObject(bp.Processes[i].Steps[j].DefinitionJson);
                    if (step["__type"].ToString() == "startEvent" && step["eventDefinitions"] is not null)
                    {
                        foreach (var eventDefinition in step["eventDefinitions"])
                        {
                            if (eventDefinition["__type"] is not null && eventDefinition["__type"].ToString() == "timerEventDefinition" && eventDefinition["repeatable"] is null)
                            {
                                // Only timer definitions that have no repeatable flag get one. It
                                // is true when repeat is present and is not "none", and false when
                                // repeat is missing or "none".
                                eventDefinition["repeatable"] = eventDefinition["repeat"] is not null && eventDefinition["repeat"].ToString() != "none";
                            }
                        }
                    }
                    bp.Processes[i].Steps[j].DefinitionJson = JsonConvert.SerializeObject(step);
                }
            }
        }

        /// <summary>
        /// Generate thumbnail for a given business process
        /// </summary>
        public void GenerateThumbnail(int bpId)
        {
            // The first trigger form of the stored process is used for the thumbnail; a process
            // without one gets none.
            cf_forms firstForm = new BusinessProcessRepository(FormsAppContext.Current).GetFirstTriggerFormInfo(bpId);
            if (firstForm is not null)
            {
                ScreenshotGenerator screenshotGenerator = new ScreenshotGenerator(firstForm.form_id, firstForm.form_type);
                screenshotGenerator.GenerateFormSnapShotAsync();
            }
        }

        /// <summary>
        /// Records the installed process's global profiles as id and name pairs into the caller's
        /// dictionary and returns that same dictionary. A null process leaves it unchanged.
        /// </summary>
        private Dictionary<int, string> AuditGlobalRepoBeforeOverride(cf_business_processes bp, Dictionary<int, string> profiles)
        {
            if (bp is null)
            {
                return profiles;
            }
            foreach (var rp in bp.global_lfrepo_profiles)
            {
                // Uses Add, so a profile id already in the dictionary makes this throw instead of
                // being replaced.
                profiles.Add(rp.profile_id, rp.name);
            }
            return profiles;
        }
    }
}
