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

        public AttachmentCounter FieldAttCount { get; private set; }

        private SessionVariables(string uqId)
        {
            Attachments = new ImportedAttachment(uqId);
            LookupValues = new LookupValueCacheManager(uqId);
            FieldAttCount = new AttachmentCounter(uqId);
        }

        /// <summary>The value kept in the web session under <paramref name="name"/>, or for a request without one, in the application cache.</summary>
        private static T Read<T>(string name) where T : class
        {
            var session = HttpContext.Current.Session;
            return (session != null ? session[name] : HttpRuntime.Cache[name]) as T;
        }

        /// <summary>Keeps <paramref name="value"/> as <see cref="Read"/> finds it (in the cache for 20 minutes).</summary>
        private static void Keep(string name, object value)
        {
            var session = HttpContext.Current.Session;
            if (session != null)
            {
                session[name] = value;
            }
            else
            {
                HttpRuntime.Cache.Insert(name, value, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(20));
            }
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

            /// <summary>The attachment id (text) listed as <paramref name="id"/>; empty when none was.</summary>
            public string GetValue(long id)
            {
                string value;
                return GetCache().TryGetValue(id, out value) ? value : string.Empty;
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
    
        /// <summary>
        /// How many files each upload field of the page holds ("FieldAttCount"), by field key (the field's DOM id), so that
        /// an upload past the field's limit is refused. Kept like the attachments.
        /// </summary>
        public class AttachmentCounter
        {
            private readonly string _Name;

            public AttachmentCounter(string uqId)
            {
                _Name = "FieldAttCount" + uqId;
            }

            /// <summary>The number of files the field <paramref name="fieldId"/> of the page <paramref name="uqId"/> holds.</summary>
            public int GetValue(string uqId, string fieldId)
            {
                int count;
                var counts = Read<Dictionary<string, int>>(_Name);
                return counts != null && counts.TryGetValue(fieldId, out count) ? count : 0;
            }

            /// <summary>Counts one more file in the field.</summary>
            public void AddAttachmentCount(string uqId, string fieldId)
            {
                Change(fieldId, 1);
            }

            /// <summary>Counts one file less in the field (never below none).</summary>
            public void RemoveAttachmentCount(string uqId, string fieldId)
            {
                Change(fieldId, -1);
            }

            private void Change(string fieldId, int by)
            {
                lock (HttpContext.Current.Session?.SyncRoot ?? HttpRuntime.Cache)
                {
                    var counts = Read<Dictionary<string, int>>(_Name) ?? new Dictionary<string, int>();
                    int count;
                    counts.TryGetValue(fieldId, out count);
                    counts[fieldId] = Math.Max(0, count + by);
                    Keep(_Name, counts);
                }
            }
        }
    }
}
