/*
 * Holds the signed-in user of the forms sign-in as an identity: user name, session code, SID,
 * tenant and user ids, claims and group SIDs. The constructors chain, each longer overload adding
 * fields to the shorter one. Against the database, the identity can check whether its session
 * still exists and its account is still active. Cross-app-domain serialization stands in a
 * GenericIdentity that keeps only the name. The rest supports sign-in: a comparer matching
 * sessions by auth code, and exceptions for a missing tenant, wrong credentials and an exceeded
 * session limit.
 */
namespace QuaraZo.CommonUtils
{
    using FormsResource;
    using Newtonsoft.Json;
    using QuaraZo.EntityModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Security.Claims;
    using System.Security.Principal;

    [Serializable]
    public partial class ObnevioIdentity : IIdentity, ISerializable
    {
        /// <summary>
        /// The other constructors all chain into this one. TenantId and UserId stay 0 and Claims
        /// and GroupSidList stay null unless a longer overload sets them.
        /// </summary>
        public ObnevioIdentity(string userName, string authenticationCode, string sid)
        {
            // only name cannot be empty
            this.Name = userName;
            this.AuthenticationCode = authenticationCode;
            this.SID = sid;
        }

        public ObnevioIdentity(string userName, string authenticationCode, string sid, int tenantId)
            : this(userName, authenticationCode, sid)
        {
            this.TenantId = tenantId;
        }

        public ObnevioIdentity(string userName, string authenticationCode, string sid, int tenantId, int userId, IEnumerable<Claim> claims = null)
            : this(userName, authenticationCode, sid, tenantId)
        {
            this.UserId = userId;
            this.Claims = claims;
        }

        /// <summary>
        /// This overload chains without claims, so Claims stays null here.
        /// </summary>
        public ObnevioIdentity(string userName, string authenticationCode, string sid, 
            int tenantId, int userId, string groupSidListStr)
            : this(userName, authenticationCode, sid, tenantId, userId) {
            this.GroupSidList = null;
            if (groupSidListStr != null)
            {
                // The string must be a JSON array of strings: ["a","b"] gives a list of two. A
                // null string leaves the list null, and malformed JSON throws from JsonConvert.
                this.GroupSidList = JsonConvert.DeserializeObject<List<string>>(groupSidListStr);
            }
        }

        public string AuthenticationType
        {
            get
            {
                return "QuaraZo";
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                // This depends on Name alone and ignores whether the session is still alive.
                // cookiesbgonplz makes that check against the database.
                return !string.IsNullOrEmpty(this.Name);
            }
        }

        public string Name { get; private set; }

        public string AuthenticationCode { get; private set; }

        public string SID { get; private set; }

        public int TenantId { get; private set; }

        public int UserId { get; private set; }

        public IEnumerable<Claim> Claims { get; private set; }

        public IEnumerable<string> GroupSidList { get; private set; }

        /// <summary>The ids of the user's groups, once a caller has read them for the request (LfFormsRoles.GetAllGroupIds).</summary>
        public List<int> GroupCachedIdList { get; set; }

        /// <summary>
        /// Whether the sign-in that this identity (its cookie) carries has ended, so the cookie must go and the
        /// user sign in again: its session (<see cref="AuthenticationCode"/>) is no longer in the database (signed
        /// out, or ended by the session limit or an administrator), or the account has been deactivated.
        /// </summary>
        public bool cookiesbgonplz(IEntityContext appContext)
        {
            FormsEntities db = appContext.GetPersistenceContext();
            // A null or empty code skips the session lookup, so such an identity is judged only by
            // its account.
            if (!string.IsNullOrEmpty(this.AuthenticationCode) && cf_sessions.GetByAuthCode(appContext, this.AuthenticationCode) == null)
            {
                return true;
            }
            // If no user matches UserId, the method returns false. Only a found, deactivated
            // account ends the sign-in here.
            cf_users user = db.cf_users.FirstOrDefault(u => u.user_id == this.UserId);
            return user != null && !user.IsActivated;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Any context other than cross-app-domain throws, so this identity cannot be persisted
            // or sent elsewhere through a formatter.
            if (context.State != StreamingContextStates.CrossAppDomain)
            {
                throw new InvalidOperationException("Serialization not supported");
            }

            // serialize to Generic Identity
            var id = new GenericIdentity(this.Name, this.AuthenticationType);
            // SetType makes the receiving side build a GenericIdentity rather than this type.
            // Tenant, session code, claims and groups are dropped.
            info.SetType(id.GetType());

            var members = FormatterServices.GetSerializableMembers(id.GetType());
            var data = FormatterServices.GetObjectData(id, members);

            // Each serializable field of the GenericIdentity is copied under its own member name,
            // so the formatter can rebuild that object.
            for (int i = 0; i < members.Length; ++i)
            {
                info.AddValue(members[i].Name, data[i]);
            }
        }
    }

    public class LFFormSessionInfoComparer : IEqualityComparer<LFFormSessionInfo>
    {
        /// <summary>
        /// Two nulls are equal and a single null is not. Otherwise only AuthCode counts, compared
        /// ignoring case, so "AB" equals "ab"; LastActive and Machine are ignored.
        /// </summary>
        public bool Equals(LFFormSessionInfo x, LFFormSessionInfo y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            if ((x == null) ^ (y == null))
            {
                return false;
            }

            return string.Equals(x.AuthCode, y.AuthCode, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(LFFormSessionInfo obj)
        {
            if (obj == null)
            {
                // A null entry hashes like a session whose AuthCode is null.
                return string.Empty.GetHashCode();
            }

            return (obj.AuthCode ?? string.Empty).GetHashCode();
        }
    }

    public class TenantRequiredException : Exception
    {
        /// <summary>
        /// The exception carries the tenants the user may pick from and keeps the default exception
        /// message.
        /// </summary>
        public TenantRequiredException(IEnumerable<String> tenants)
        {
            AvailableTenants = tenants;
        }

        public IEnumerable<String> AvailableTenants { get; set; }
    }

    public class AuthenticationException : Exception
    {
        /// <summary>
        /// Both this constructor and the inner-exception one use the wrong-credentials resource
        /// text as the message.
        /// </summary>
        public AuthenticationException()
            : this(FormsResource.Properties.Resources.STR_USERNAME_OR_PASSWORD_IS_WRONG)
        {
        }

        public AuthenticationException(string msg)
            : base(msg)
        {
        }

        public AuthenticationException(Exception innerException)
            : base(FormsResource.Properties.Resources.STR_USERNAME_OR_PASSWORD_IS_WRONG, innerException)
        {
        }
    }

    public class ExceedSessionLimitException : AuthenticationException
    {
        /// <summary>
        /// The exception carries the sessions counted against the limit, so a caller can list them.
        /// </summary>
        public ExceedSessionLimitException(IEnumerable<LFFormSessionInfo> sessions)
            : base(FormsResource.Properties.Resources.ERR_EXCEED_SESSION_LIMIT)
        {
            SessionList = sessions;
        }

        public IEnumerable<LFFormSessionInfo> SessionList { get; set; }
    }

    /// <summary>
    /// This describes one signed-in session: its auth code, last activity time and machine.
    /// </summary>
    public class LFFormSessionInfo
    {
        public string AuthCode { get; set; }
        public DateTime LastActive { get; set; }

        public string Machine { get; set; }
    }
}
