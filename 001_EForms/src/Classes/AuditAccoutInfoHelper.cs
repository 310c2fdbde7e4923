/*
 * Builds audit records for the accounts a bulk license change or a deletion touches, reading users
 * and groups through FormsAppContext.Current, so a current context must exist. The license method
 * turns users into records with old and new license state. It expands groups of type "A" through
 * every LDAP profile into nested members, keeping only participants whose activation differs from
 * the requested state. The delete method records users and groups as they are, and may filter
 * groups on activation.
 */
using System.Collections.Generic;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using Forms.Auditing.Model;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    public class AuditAccoutInfoHelper
    {
        public static List<AuditAccountInfoModel> GetAuditAccoutInfosInEnableParticipants(List<AccountIdentity> accounts, bool enabled)
        {
            List<AuditAccountInfoModel> auditAccounts = new List<AuditAccountInfoModel>();
            foreach (var account in accounts)
            {
                // A directly selected user is recorded even when its license already equals the
                // requested state; only group members are filtered on that. Unknown ids add
                // nothing.
                if (!account.IsGroup)
                {
                    cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, account.Id);
                    if (user != null)
                    {
                        auditAccounts.Add(new AuditAccountInfoModel { Name = user.username, Sid = user.sid, ParticipantLicenseChanges = new AuditParticipantLicenseChanges { OldLicense = user.is_activated == 1 ? ParticipantLicense.ENABLED: ParticipantLicense.DISABLED, NewLicense = enabled ? ParticipantLicense.ENABLED: ParticipantLicense.DISABLED} });
                    }
                }
                else
                {
                    cf_usergroups parentGroup = cf_usergroups.GetGroupById(FormsAppContext.Current, account.Id);
                    // Groups of any other type, or ids with no group, contribute no records.
                    if (parentGroup != null && parentGroup.group_type == "A")
                    {
                        List<string> sids = new List<string>();
                        foreach (var item in GetLdapProfileHelper.GetAll(FormsAppContext.Current))
                        {
                            // Each profile is disposed once its members have been read.
                            using (item)
                            {
                                // Nested membership means one SID can be reached through several
                                // paths or several profiles.
                                List<string> allMemberSids = item.GetMemeberSidsWithNesting(parentGroup.full_group_name);
                                foreach (string sid in allMemberSids)
                                {
                                    // Only SIDs already added are tracked, so a member skipped by
                                    // the filter below is looked up again each time it reappears.
                                    if (!sids.Contains(sid))
                                    {
                                        var userProperties = FormsAppContext.Current.UserRepository.GetUserBySID(sid);
                                        // Example: with enabled true, a member with is_activated 1
                                        // gives true != true and is skipped, while one with 0
                                        // passes and is recorded as DISABLED to ENABLED.
                                        if (userProperties != null && userProperties.UserType == UserType.Participant && (userProperties.is_activated == 1) != enabled)
                                        {
                                            sids.Add(userProperties.sid);
                                            auditAccounts.Add(new AuditAccountInfoModel { Name = userProperties.username, Sid = userProperties.sid, ParticipantLicenseChanges = new AuditParticipantLicenseChanges { OldLicense = userProperties.is_activated == 1 ? ParticipantLicense.ENABLED: ParticipantLicense.DISABLED, NewLicense = enabled ? ParticipantLicense.ENABLED: ParticipantLicense.DISABLED } });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return auditAccounts;
        }

        public static List<AuditAccountInfoModel> GetAuditAccountInfosForDeleteAccounts(List<AccountIdentity> accounts, bool isNameUser)
        {
            List<AuditAccountInfoModel> auditAccounts = new List<AuditAccountInfoModel>();

            foreach (var account in accounts)
            {
                if (!account.IsGroup)
                {
                    cf_users user = cf_users.GetSingleUserById(FormsAppContext.Current, account.Id);
                    if (user != null)
                    {
                        // Deletion records carry a Type, not license changes.
                        auditAccounts.Add(new AuditAccountInfoModel { Name = user.username, Type = AuditAccountType.User, Sid=user.sid });
                    }
                }
                else
                {
                    cf_usergroups parentGroup = cf_usergroups.GetGroupById(FormsAppContext.Current, account.Id);
                    if (parentGroup != null)
                    {
                        // With isNameUser true, groups whose is_activated equals 1 are left out.
                        // With it false, every group found is recorded.
                        if (isNameUser && parentGroup.is_activated != 1)
                        {
                            auditAccounts.Add(new AuditAccountInfoModel { Name = parentGroup.full_group_name, Type = AuditAccountType.Group, Sid = parentGroup.sid });
                        }
                        else if (isNameUser == false)
                        {
                            auditAccounts.Add(new AuditAccountInfoModel { Name = parentGroup.full_group_name, Type = AuditAccountType.Group, Sid = parentGroup.sid });
                        }
                    }
                }
            }
            return auditAccounts;
        }
    }
}
