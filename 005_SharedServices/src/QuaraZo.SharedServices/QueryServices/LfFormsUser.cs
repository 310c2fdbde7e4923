using System;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The signed-in user a query service works for: who it is, its tenant, and its time zone for the dates of the data contracts.
    /// </summary>
    public class LfFormsUser
    {
        public string SID { get; set; }
        public int UserId { get; set; }
        public int TenantId { get; set; }
        public IEntityContext AppContext { get; set; }

        /// <summary>The user's account name (cf_users.username).</summary>
        public string FullUserName { get; set; }

        /// <summary>The name the user signed in with (the identity's name).</summary>
        public string UserName { get; set; }

        private TimeZoneInfo _TimeZone;
        private string _DisplayName;

        /// <summary>The user's display name (from the user record when not set), as the listings sort the user's own entries first by it.</summary>
        public string DisplayName
        {
            get
            {
                if (_DisplayName == null)
                {
                    var user = GetUserObject();
                    _DisplayName = user == null ? null : user.displayname;
                }
                return _DisplayName;
            }
            set { _DisplayName = value; }
        }

        public LfFormsUser()
        {
        }

        public LfFormsUser(IEntityContext appContext)
        {
            AppContext = appContext;
        }

        public LfFormsUser(IEntityContext appContext, ObnevioIdentity identity)
            : this(appContext)
        {
            SID = identity.SID;
            UserId = identity.UserId;
            TenantId = identity.TenantId;
            UserName = identity.Name;
        }

        public virtual cf_users GetUserObject()
        {
            if (string.IsNullOrEmpty(SID) || AppContext == null)
            {
                return null;
            }
            return AppContext.UserRepository.GetSingleUserBySid(SID);
        }

        public void SetTimeZone(TimeZoneInfo tz)
        {
            _TimeZone = tz;
        }

        public virtual TimeZoneInfo GetTimeZone()
        {
            if (_TimeZone == null)
            {
                if (AppContext == null)
                {
                    throw new ArgumentNullException("appContext");
                }
                // a user without a time zone of its own (e.g. the routing engine's jobs) sees the server's
                _TimeZone = TimeZoneInfo.FindSystemTimeZoneById(AppContext.UserRepository.TryGetTimeZoneBySID(SID) ?? AppContext.UserRepository.GetServerTimeZone());
            }
            return _TimeZone;
        }

        /// <summary>
        /// A date as the database keeps it (UTC) in this user's time zone, as the data contracts show it.
        /// </summary>
        public DateTime LocalizeDateForDC(DateTime utcDate)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetTimeZone());
        }
    }
}
