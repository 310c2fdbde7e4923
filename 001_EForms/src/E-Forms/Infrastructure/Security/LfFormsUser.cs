/*
 * Holds a user's account details for view models and moves them between this object and the user
 * table through the application context. CreateOrUpdateDataInDb writes the object out: it either
 * updates the row with a matching SID or creates a new user mapped to the default tenant. It then
 * stores the resulting UserId and TenantId on the object. The GetDataFromDb methods go the other
 * way, finding a row by SID, id or full name and copying its fields in. Time zone and display name
 * are loaded on first use and kept for later calls. LfFormsAccountComparer compares accounts by
 * name, type and Windows flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using E_Forms.Models.ViewModels;

namespace E_Forms.Infrastructure.Security
{
    public partial class LfFormsUser : BaseViewModel
    {
        // Users table
        public String SID { get; set; }
        public int UserId { get; set; }

        public String DomainName { get; set; }
        public String UserName { get; set; }
        public String FullUserName { get; set; }
        public String Password { get; set; }
        public Boolean IsWinAccount { get; set; }
        /// <summary>
        /// When true, Type decides the stored account kind and the role. When false, IsWinAccount
        /// is stored instead.
        /// </summary>
        public Boolean IsSSOAccount { get; set; }
        public UserType Type { get; set; }

        //Roles
        public int TenantId { get; set; }

        public String Email { get; set; }
        public String DisplayName { get; set; }

        private TimeZoneInfo _TimeZone { get; set; }
        /// <summary>
        /// Row cached by GetDisplayName. Once loaded it is not reloaded, even if SID changes later.
        /// </summary>
        private cf_users _User { get; set; }

        public LfFormsUser() : base()
        { }


        public LfFormsUser(IEntityContext appContext)
            : this()
        {
            this.AppContext = appContext;
        }

        public void CreateOrUpdateDataInDb()
        {
            cf_users user = cf_users.GetSingleUserBySid(this.AppContext, this.SID, UserPreLoading.TenantMapping);
            if (user != null)
            {
                this.UserId = user.user_id;
                // Only the first mapping is read, so a user in several tenants reports whichever
                // mapping comes first.
                cf_tenant_user_mapping TenantMapping = user.cf_tenant_user_mapping.FirstOrDefault();
                if (TenantMapping != null)
                {
                    this.TenantId = TenantMapping.tenant_id;
                }
                if (this.IsSSOAccount)
                {

                    // For SSO accounts, the numeric value of Type goes into is_domainaccount and
                    // the stored password is cleared.
                    user.is_domainaccount = (int)this.Type;
                    user.password = null;
                    user.email = this.Email;
                    user.displayname = this.DisplayName;
                    // A participant gets the participant role on its first mapping. A
                    // non-participant for which IsParticipantUser is true has the role cleared on
                    // that mapping, so changing Type in either direction updates the role.
                    if (this.Type == UserType.Participant)
                    {
                        cf_roles newRole = cf_roles.GetParticipantRole(this.AppContext);
                        cf_tenant_user_mapping tenantUserMapping = user.cf_tenant_user_mapping.FirstOrDefault();
                        if (tenantUserMapping != null)
                        {
                            tenantUserMapping.cf_roles = newRole;
                        }
                    }
                    else if (cf_users.IsParticipantUser(this.AppContext, this.SID))
                    {
                        cf_tenant_user_mapping tenantUserMapping = user.cf_tenant_user_mapping.FirstOrDefault();
                        if (tenantUserMapping != null)
                        {
                            if (tenantUserMapping.cf_roles != null)
                            {
                                tenantUserMapping.cf_roles = null;
                            }
                        }
                    }
                }

                else
                {
                    // Non-SSO accounts store the boolean domain flag instead of the numeric Type.
                    user.IsDomainAccount = this.IsWinAccount;
                    user.password = "******";
                }

                if (user.username != this.FullUserName)
                    user.username = this.FullUserName;
                user.is_activated = 1;
                // The snapshot update and the field changes above are saved by the same commit.
                user.UpdateSnapshot();
                this.AppContext.Commit();
                return;
            }

            // Only non-SSO users get the literal below as their password; SSO users are stored
            // with null.
            string encryptedPassword = null;
            if (!IsSSOAccount)
            {
                encryptedPassword = "******";
            }
            
            cf_users newUser = new cf_users
            {
                username = this.FullUserName,
                IsDomainAccount = this.IsWinAccount,
                sid = this.SID,
                is_activated = 1,
                password = encryptedPassword
                
            };
            if (this.IsSSOAccount)
            {
                newUser.is_domainaccount = (int)this.Type;
                newUser.email = this.Email;
                newUser.displayname = this.DisplayName;
            }

            newUser.Add(this.AppContext);

            // Every new user is mapped to the default tenant. Only participants get a role on that
            // mapping; other users are left without one.
            cf_tenants defaultTenant = cf_tenants.GetDefaultTenant(this.AppContext);
            cf_tenant_user_mapping tenantMapping = new cf_tenant_user_mapping() { tenant_id = defaultTenant.tenant_id };
            cf_roles role;
            if (this.Type == UserType.Participant)
            {
                role = cf_roles.GetParticipantRole(this.AppContext);
                tenantMapping.cf_roles = role;
            }
            newUser.cf_tenant_user_mapping.Add(tenantMapping);
            // The first commit stores the user and its mapping before the snapshot is created. A
            // second commit then saves the snapshot.
            this.AppContext.Commit();

            newUser.CreateNewSnapshot();
            this.AppContext.Commit();

            //setting return values 
            TenantId = defaultTenant.tenant_id;
            // UserId is read only after the commits, once the stored row exists.
            UserId = newUser.user_id;

        }

        public virtual cf_users GetUserObject()
        {
            // Returns null without querying when there is no SID or no context.
            if (String.IsNullOrEmpty(this.SID))
            {
                return null;
            }
            else if (AppContext == null)
            {
                return null;
            }
            return cf_users.GetUserBySID(this.AppContext, this.SID);
        }

        public void GetDataFromDbBySid(String sid, bool minimum = false)
        {
            cf_users cf_user = this._UserRepo.GetSingleUserBySid(sid);
            // A missing user returns without error and leaves every property as it was, so the
            // caller gets no signal that nothing was found.
            if (cf_user == null)
            {
                return;
            }
            GetDataFromDb(cf_user, minimum);
        }

        public void GetDataFromDbById(int userId, bool minimum = false)
        {

            cf_users cf_user = _UserRepo.GetSingleUserById(userId);
            if (cf_user == null)
            {
                return;
            }
            GetDataFromDb(cf_user, minimum);
        }

        public void GetDataFromDbViaFullName(String fullUserName, bool minimum = false)
        {
            cf_users cf_user = _UserRepo.GetSingleUser(u => u.username == fullUserName);
            if (cf_user == null)
            {
                return;
            }
            GetDataFromDb(cf_user, minimum);
        }

        public void GetDataFromDb(cf_users cf_user, bool minimum = false)
        {
            // With minimum set, only the identity fields are loaded; otherwise the full record is
            // loaded.
            if (minimum)
            {
                GetMinimumUserRecord(cf_user);
            }
            else
            {
                GetFullUserRecord(cf_user);
            }
        }

        private void GetMinimumUserRecord(cf_users cf_user)
        {
            UserId = cf_user.user_id;
            FullUserName = cf_user.username;
            SID = cf_user.sid;
            IsWinAccount = cf_user.IsDomainAccount;
            if (cf_user.IsDomainAccount)
            {
                String[] parts = FullUserName.Split('\\');
                DomainName = parts[0];
                UserName = parts[1];
            }
            else
            {
                UserName = FullUserName;
            }
        }

        public void SetTimeZone(TimeZoneInfo tz)
        {
            this._TimeZone = tz;
        }

        // Just-In-Time getter 
        public virtual TimeZoneInfo GetTimeZone()
        {
            // The time zone is looked up once for this SID and then reused. A value passed to
            // SetTimeZone is returned without any lookup.
            if (this._TimeZone == null)
            {
                if (this.AppContext == null)
                {
                    throw new ArgumentNullException("appContext");
                }
                // FindSystemTimeZoneById throws when the id from the repository is not a time zone
                // known to the system.
                this._TimeZone = TimeZoneInfo.FindSystemTimeZoneById(this._UserRepo.TryGetTimeZoneBySID(this.SID));
            }
            return this._TimeZone;
        }

        public String GetDisplayName()
        {
            // The user row is fetched only on the first call and cached in _User for later calls.
            if (this._User == null)
            {
                if (this.AppContext == null)
                {
                    throw new ArgumentNullException("appContext");
                }
                this._User = _UserRepo.GetSingleUserBySid(this.SID);
                
            }
            return this._User.GetDisplayName();
        }
    }

    class LfFormsAccountComparer : IEqualityComparer<LfFormsAccount>
    {
        /// <summary>
        /// Two accounts are equal when Name, Type and IsWindowsAccount all match. String == is
        /// ordinal and case-sensitive, so "Admins" and "admins" differ.
        /// </summary>
        public Boolean Equals(LfFormsAccount x, LfFormsAccount y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the profiles' properties are equal.
            return x.Name == y.Name
                && x.Type == y.Type &&
                x.IsWindowsAccount == y.IsWindowsAccount;
        }

        /// <summary>
        /// The hash combines the same three fields with XOR, so accounts that Equals treats as
        /// equal always hash alike. A null account hashes to 0.
        /// </summary>
        public int GetHashCode(LfFormsAccount ele)
        {
            //Check whether the object is null
            if (Object.ReferenceEquals(ele, null)) return 0;

            //Get hash code for the property fields if it is not null.
            int hashName = ele.Name == null ? 0 : ele.Name.GetHashCode();
            int hashStatus = ele.Type.GetHashCode();
            int hashWinAcct = ele.IsWindowsAccount.GetHashCode();

            //Calculate the hash code for the account.
            return hashName ^ hashStatus ^ hashWinAcct;
        }
    }

    public partial class LfFormsAccount
    {
        // Name of user
        public String Name { get; set; }
        // Type of account - user, group
        public String Type { get; set; }

        // Domain or local account
        public Boolean IsWindowsAccount { get; set; }
    }
}
