/*
 * Base for per-user sessions. On creation it records a UTC activity time, the client IP and the
 * resolved host name, and an empty variables bag. Identity fields can be set only inside the
 * assembly. Subclasses supply group membership, user attributes and login. The anonymous subclass
 * loads its identity from the user record with id -2, uses tenant 0, bypasses licensing, and
 * answers every membership or attribute query with empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure;
using System.Web;
using System.Dynamic;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils.Exceptions;
using FormsResource.Properties;
using System.Net;

namespace E_Forms.Infrastructure.Security
{
    public abstract class LfFormsSession
    {
        /// <summary>
        /// Outside a request, ClientIPAddress and ClientMachine stay null.
        /// </summary>
        public LfFormsSession()
        {
            LastActive = DateTime.UtcNow;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                // A null IP becomes an empty string, so the lookup below always gets a string.
                ClientIPAddress = GetIp(HttpContext.Current.Request) ?? string.Empty;
                //get client machine name
                
                try 
                {
                    // Reverse DNS lookup; any failure falls back to the IP text as the machine
                    // name.
                    var entry = Dns.GetHostEntry(ClientIPAddress);
                    ClientMachine = entry.HostName.ToUpperInvariant();
                }
                catch
                {
                    ClientMachine = ClientIPAddress;
                }
            }
            Variables = new Dictionary<string, object>();
        }

        public static string GetIp(HttpRequest request)
        {
            return string.IsNullOrEmpty(request.ServerVariables["HTTP_X_FORWARDED_FOR"])
                          ? request.ServerVariables["REMOTE_ADDR"]
                          : request.ServerVariables["HTTP_X_FORWARDED_FOR"].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        /// <summary>
        /// A null or empty code gets a new GUID, so each session has a non-empty code.
        /// </summary>
        public LfFormsSession(string authCode) : this()
        {
            if (string.IsNullOrEmpty(authCode))
            {
                AuthenticationCode = Guid.NewGuid().ToString();
            }
            else
            {
                AuthenticationCode = authCode;
            }
        }

        public string AuthenticationCode { get; internal set; }

        public string Sid { get; internal set; }

        public string FullName { get; internal set; }

        public int UserId { get; internal set; }

        /// <summary>
        /// Virtual so a subclass can log in under a different id than the one it reports.
        /// </summary>
        public virtual int UserIdForLogin { get { return UserId; } }

        public int TenantId { get; internal set; }

        public DateTime LastActive { get; internal set; }

        public DateTime LastAuthDate { get; internal set; }

        public string ClientIPAddress { get; internal set; }

        public string ClientMachine { get; internal set; }

        public bool BypassLicense { get; internal set; }

        public Dictionary<string, object> Variables
        {
            get;
            internal set;
        }

        /// <summary>
        /// Running web pages to prove that the session is still active
        /// </summary>
        public void PingMe()
        {
            // Refreshes LastActive in UTC, the same clock the constructor uses.
            LastActive = DateTime.UtcNow;
        }

        public abstract List<string> GetAllGroupSids();

        public abstract IGroupMembershipContext GetGroupMembership();
        

        public abstract void SetUserAttribute(string attriName, string attriValue);

        public abstract string GetUserAttribute(string attriName);

        public abstract List<string> GetAllUsersOfGroup(string group);

        public abstract void LogIn(string userName, string password, string tenantName);

    }

    internal class LfFormsAnonymousSession : LfFormsSession
    {
        public LfFormsAnonymousSession(string authCode) : base(authCode)
        {
            // The anonymous identity always comes from the user record with id -2.
            var user = cf_users.GetSingleUserById(FormsAppContext.Current, -2);
            FullName = user.username;
            UserId = user.user_id;
            TenantId = 0;
            Sid = user.sid;
            BypassLicense = true;
            LastAuthDate = DateTime.UtcNow;
        }

        public override List<string> GetAllGroupSids()
        {
            return new List<string>();
        }

        public override IGroupMembershipContext GetGroupMembership()
        {
            // Returns null rather than an empty context, so callers of GetGroupMembership must
            // handle null.
            return null;
        }

        public override void SetUserAttribute(string attriName, string attriValue)
        {

        }

        public override string GetUserAttribute(string attriName)
        {
            return string.Empty;
        }

        public override List<string> GetAllUsersOfGroup(string group)
        {
            return new List<string>();
        }

        /// <summary>
        /// Does nothing; an anonymous session never authenticates.
        /// </summary>
        public override void LogIn(string userName, string password, string tenantName)
        {
        }
    }
}
