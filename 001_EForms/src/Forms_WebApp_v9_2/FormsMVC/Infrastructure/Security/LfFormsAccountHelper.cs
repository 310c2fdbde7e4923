/*
 * Resolves directory and database information for forms accounts: it turns a group id into the
 * SIDs of matching local users and turns user names into e-mail addresses. Group members are found
 * by group type. "W" groups go through an Active Directory helper, "A" groups go through every
 * configured LDAP profile with nesting, and any other type goes through the current user's forms
 * session. Each member is then matched against the user repository before its SID is kept. E-mail
 * lookup tries the directory or session first and falls back to the database, and several of these
 * paths read HttpContext.Current and the current ObnevioIdentity.
 */
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace E_Forms.Infrastructure.Security
{
    public class LfFormsAccountHelper
    {
        #region singleton
        private static LfFormsAccountHelper _LfFormsAccountHelper;

        /// <summary>
        /// Creates the shared instance on first read and returns that same object afterwards;
        /// assigning null through the setter makes the next read build a new one.
        /// </summary>
        public static LfFormsAccountHelper Current
        {
            get
            {
                if (_LfFormsAccountHelper == null)
                {
                    _LfFormsAccountHelper = new LfFormsAccountHelper();
                }
                return _LfFormsAccountHelper;
            }
            set { _LfFormsAccountHelper = value; }
        }
        #endregion

        #region local
        private IUserRepository _userRepo;
        /// <summary>
        /// Built on first use against FormsAppContext.Current and kept for the helper's lifetime,
        /// so the shared instance reuses one repository across calls.
        /// </summary>
        protected IUserRepository _UserRepo
        {
            get
            {
                if (_userRepo == null)
                    _userRepo = new UserRepository(FormsAppContext.Current);
                return _userRepo;
            }
        }

        /// <summary>
        /// Only builds a descriptor and looks nothing up; for example, isUser false with isWindow
        /// true gives Type "Group" with IsWindowsAccount set.
        /// </summary>
        public LfFormsAccount CreateLfFormsAccount(string account, bool isWindow, bool isUser)
        {
            return new LfFormsAccount
            {
                Name = account,
                Type = isUser ? "User" : "Group",
                IsWindowsAccount = isWindow
            };
        }

        #endregion

        #region Nested Group related
        /// <summary>
        /// Any exception, including one from loading the group, is logged and swallowed, so callers
        /// get the SIDs gathered so far or an empty list rather than an error.
        /// </summary>
        public IEnumerable<string> GetUserSidsOfGroup(int groupId)
        {
            var userSids = new List<string>();

            try
            {
                cf_usergroups group = cf_usergroups.GetGroupById(FormsAppContext.Current, groupId);

                // Directory names come back as DOMAIN\sam and are matched by username among
                // enabled AD or AIP users; names with no such local user are skipped.
                if (group.group_type == "W")
                {
                    // Domain group
                    List<string> userList = GetUsersOfDomainGroup(group.full_group_name);

                    foreach (var user in userList)
                    {
                        var localUser = _UserRepo.GetSingleUser(com => com.username == user
                            && (com.is_domainaccount == (int)EnumUserType.AD || com.is_domainaccount == (int)EnumUserType.AIP )
                            && com.is_activated == (int)EnumUserStatus.Enabled);
                        if (localUser != null)
                            userSids.Add(localUser.sid);
                    }
                }
                else if (group.group_type == "A")
                {
                    // Every profile is queried, so a member reported by more than one profile has
                    // its SID added once per profile.
                    var ldaps = Classes.GetLdapProfileHelper.GetAll();

                    foreach (var ldap in ldaps)
                    {
                        // Each profile is disposed as soon as its member SIDs have been read.
                        using (ldap)
                        {
                            // AD group
                            var memberSids = ldap.GetMemeberSidsWithNesting(group.full_group_name);

                            foreach (var sid in memberSids)
                            {
                                var localUser = _UserRepo.GetUserBySID(sid);
                                if (localUser != null)
                                    userSids.Add(localUser.sid);
                            }
                        }
                    }
                }
                else
                {
                    // Forms group
                    var authCode = (HttpContext.Current.User.Identity as ObnevioIdentity).AuthenticationCode;
                    // Reads the session by the caller's authentication code; if the identity is
                    // not an ObnevioIdentity or no session exists, the exception lands in the
                    // catch below.
                    var users = FormsSessionManager.Sessions[authCode].GetAllUsersOfGroup(group.full_group_name);
                    foreach (var user in users)
                    {
                        var localUser = _UserRepo.GetSingleUser(com => com.username == user
                            && com.is_domainaccount == (int)EnumUserType.Forms
                            && com.is_activated == (int)EnumUserStatus.Enabled);
                        if (localUser != null)
                            userSids.Add(localUser.sid);
                    }
                }
            }
            catch (Exception ex)
            {
                WebCommonCtrlOverrides.FormsLogger.LogException(ex);
            }
            return userSids;
        }

        /// <summary>
        /// With no helper passed in, one is built from the LDAP string of the current login domain,
        /// and an empty string throws.
        /// </summary>
        private List<String> GetUsersOfDomainGroup(String fullGroupName, WebCommonCtrls.IActiveDirHelper adHelper = null)
        {
            if (adHelper == null)
            {
                var ldapstr = FormsCustomConfigManager.GetActiveDirString();
                /* GetActiveDirString Gets the ldap string of domain that the user is currently logging into,
                 * ie. 1) current session 2) saved in session service.
                 * 
                 * If it's empty string, then there's no session and no saved in session service
                 */
                if (string.IsNullOrEmpty(ldapstr))
                {
                    throw new Exception(FormsResource.Properties.Resources.ERR_DIRECTORY_SERVICE_IS_NOT_WORKING);
                }
                else
                {
                    adHelper = new WebCommonCtrls.ActiveDirHelper(ldapstr);
                }
            }


            // Takes the text before the first backslash, e.g. "CORP\Sales" gives "CORP"; a name
            // without a backslash is used whole as the domain.
            var domainname = fullGroupName.Split('\\')[0];
            var result = adHelper.GetMembersOfGroup(fullGroupName);
            var userList = new List<String>();
            if (result != null)
            {
                userList = GetUserSAMAccountList(result, adHelper, domainname);
            }
            return userList;
        }

        /// <summary>
        /// Maps each distinguished name to domain plus SAM name, e.g. domain "CORP" and SAM "jdoe"
        /// give "CORP\jdoe", keeping the order of the input.
        /// </summary>
        private List<string> GetUserSAMAccountList(string[] result, WebCommonCtrls.IActiveDirHelper adHelper, string domainName)
        {
            var retVal = new List<String>();
            if (result != null)
            {
                for (int iCount = 0; iCount < result.Length; iCount++)
                {
                    string userDN = result[iCount];
                    var userSAMAct = adHelper.GetSAMAccountNameByUserDN(userDN);
                    retVal.Add(domainName + "\\" + userSAMAct);
                }
            }

            return retVal;
        }

        #endregion

        #region acl helpers
        /// <summary>
        /// Discards the list of unresolved names, so the result can be shorter than the input and
        /// no longer lines up with it by index.
        /// </summary>
        public string[] GetEmailByName(string[] nameList)
        {
            return GetEmailDetailsByName(nameList).EmailAddressList.ToArray();
        }
        /// <summary>
        /// Names are tried in order, and any exception in the first two steps counts as not found.
        /// A name with a backslash goes to the directory, with one helper created lazily and shared
        /// by the whole loop. A name equal to the logged-in user's name goes to the session's
        /// "[FORMS]Email" attribute. Anything still unresolved is looked up in the database by
        /// username.
        /// </summary>
        public UserEmailDetails GetEmailDetailsByName(string[] nameList)
        {
            WebCommonCtrls.IActiveDirHelper _adHelper = null;
            var emailList = new List<string>();
            var noEmails = new List<string>();
            foreach (var name in nameList)
            {
                var found = false;
                try
                {
                    if (name.Contains("\\"))
                    {
                        if (_adHelper == null)
                        {
                            var ldapstr = FormsCustomConfigManager.GetActiveDirString();
                            _adHelper = new WebCommonCtrls.ActiveDirHelper(ldapstr);
                        }
                        emailList.Add(_adHelper.GetEmailByUser(name));
                        found = true;
                    }
                    else if (string.Equals(name, HttpContext.Current.User.Identity.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        var authId = ((ObnevioIdentity)HttpContext.Current.User.Identity).AuthenticationCode;
                        var email = FormsSessionManager.Sessions[authId].GetUserAttribute("[FORMS]Email");
                        if (!string.IsNullOrEmpty(email))
                        {
                            emailList.Add(email);
                            found = true;
                        }
                    }
                }
                catch (Exception)
                {
                    found = false;
                }
                // Database fallback, reached when the earlier step did not apply, found nothing or
                // threw.
                if (!found)
                {
                    var email = cf_users.GetEmailByUserName(FormsAppContext.Current, name);
                    if (!string.IsNullOrEmpty(email))
                    {
                        emailList.Add(email);
                        found = true;
                    }
                }

                // Names that no source resolved are reported back separately instead of being
                // dropped.
                if (!found)
                {
                    noEmails.Add(name);
                }
            }

            var details = new UserEmailDetails();
            details.EmailAddressList = emailList;
            details.UserWithNoEmailAddressFoundList = noEmails;

            return details;
        }

        /// <summary>
        /// Wraps the single name in a one-element array and reuses the list lookup, so it follows
        /// the same fallback order.
        /// </summary>
        public string[] GetEmailByName(string name)
        {
            var nameArr = new String[1];
            nameArr[0] = name;

            return GetEmailByName(nameArr);
        }

        /// <summary>
        /// Delegates to the repository.
        /// </summary>
        public bool IsUserExistingInDb(string userSID)
        {
            return _UserRepo.IsUserExistingInDb(userSID);
        }
        #endregion
    }
}
