using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Caching;
using E_Forms.Classes;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What a web session keeps between requests for a page (or user) id: the attachments the pages listed, which the
    /// user may then download by the id the list gave them, and the values lookup rules gave the page's fields.
    /// </summary>
    public class SessionVariables
    {
        public ImportedAttachment Attachments { get; private set; }

        public LookupValueCacheManager LookupValues { get; private set; }

        private SessionVariables(string uqId)
        {
            Attachments = new ImportedAttachment(uqId);
            LookupValues = new LookupValueCacheManager(uqId);
        }

        /// <summary>The session variables of <paramref name="uqId"/> in the current web session.</summary>
        public static SessionVariables Get(string uqId, CommonIdentity identity)
        {
            return new SessionVariables(uqId ?? identity?.SID);
        }

        /// <summary>The attachments listed in the session ("ImportedAttachments"): the attachment id (text) by the id the list gave it.</summary>
        public class ImportedAttachment
        {
            private readonly string _Name;

            public ImportedAttachment(string uqId)
            {
                _Name = "ImportedAttachments" + uqId;
            }

            /// <summary>
            /// Lists the attachment <paramref name="value"/>; the id it is downloaded by (the same one when it was listed
            /// before). Kept in the web session, or for a request without one (Web API), in the application cache for 20 minutes.
            /// </summary>
            public int AddAttach(string value)
            {
                var session = HttpContext.Current.Session;
                lock (session?.SyncRoot ?? HttpRuntime.Cache)
                {
                    var attach = (session != null ? session[_Name] : HttpRuntime.Cache[_Name]) as Dictionary<long, string> ?? new Dictionary<long, string>();
                    var listed = attach.Where(a => a.Value == value).Select(a => (long?)a.Key).FirstOrDefault();
                    long id = listed ?? (attach.Count == 0 ? 1 : attach.Keys.Max() + 1);
                    attach[id] = value;
                    if (session != null)
                    {
                        session[_Name] = attach;
                    }
                    else
                    {
                        HttpRuntime.Cache.Insert(_Name, attach, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(20));
                    }
                    return (int)id;
                }
            }

            /// <summary>The attachments listed so far: the attachment id (text) by the id the list gave it; empty when none were.</summary>
            public Dictionary<long, string> GetCache()
            {
                var session = HttpContext.Current.Session;
                var attach = (session != null ? session[_Name] : HttpRuntime.Cache[_Name]) as Dictionary<long, string>;
                return attach ?? new Dictionary<long, string>();
            }
        }

        /// <summary>
        /// The values lookup rules gave the fields of the pages ("LookupValues"): by page id, the field's population by field
        /// key (the field id, with "(column)" for a column of a table). Kept like the attachments.
        /// </summary>
        public class LookupValueCacheManager
        {
            private readonly string _Name;

            public LookupValueCacheManager(string uqId)
            {
                _Name = "LookupValues" + uqId;
            }

            /// <summary>The populations kept for the page <paramref name="id"/>; empty when none are.</summary>
            public Dictionary<string, FieldPopulation> GetValue(string id)
            {
                var session = HttpContext.Current.Session;
                var cache = (session != null ? session[_Name] : HttpRuntime.Cache[_Name]) as Dictionary<string, Dictionary<string, FieldPopulation>>;
                Dictionary<string, FieldPopulation> values;
                return cache != null && id != null && cache.TryGetValue(id, out values) ? values : new Dictionary<string, FieldPopulation>();
            }
        }
    }
}
