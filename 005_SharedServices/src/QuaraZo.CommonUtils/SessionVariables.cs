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

        /// <summary>What the server keeps of each form it handed out (a FormDataSet, by the form's unique id).</summary>
        public FormDataCacheManager FormDataValues { get; private set; }

        /// <summary>How many attachments each file field of a form holds, so an upload beyond the field's limit is refused.</summary>
        public FieldAttachmentCountManager FieldAttCount { get; private set; }

        private SessionVariables(string uqId)
        {
            Attachments = new ImportedAttachment(uqId);
            LookupValues = new LookupValueCacheManager(uqId);
            FormDataValues = new FormDataCacheManager(uqId);
            FieldAttCount = new FieldAttachmentCountManager(uqId);
        }

        /// <summary>The value kept under <paramref name="name"/> in the web session, or for a request without one, in the application cache.</summary>
        private static T Load<T>(string name) where T : class
        {
            var session = HttpContext.Current.Session;
            return (session != null ? session[name] : HttpRuntime.Cache[name]) as T;
        }

        /// <summary>Keeps <paramref name="value"/> as <see cref="Load{T}"/> reads it (20 minutes in the application cache).</summary>
        private static void Store(string name, object value)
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

        /// <summary>
        /// The form data kept by form unique id ("FormDataValues"). The web application's FormDataSet is kept as it is given;
        /// its typed AddFormDataValues/GetValue are extensions beside it.
        /// </summary>
        public class FormDataCacheManager
        {
            private readonly string _Name;

            public FormDataCacheManager(string uqId)
            {
                _Name = "FormDataValues" + uqId;
            }

            /// <summary>Keeps <paramref name="value"/> for the form <paramref name="id"/>.</summary>
            public void Set(string id, object value)
            {
                lock (HttpRuntime.Cache)
                {
                    var cache = Load<Dictionary<string, object>>(_Name) ?? new Dictionary<string, object>();
                    cache[id] = value;
                    Store(_Name, cache);
                }
            }

            /// <summary>What is kept for the form <paramref name="id"/>; null when nothing is.</summary>
            public object Get(string id)
            {
                var cache = Load<Dictionary<string, object>>(_Name);
                object value;
                return cache != null && id != null && cache.TryGetValue(id, out value) ? value : null;
            }
        }

        /// <summary>The number of attachments of each file field ("FieldAttCount"), by form unique id and field id ("12" or "12(3)" in a repeated row).</summary>
        public class FieldAttachmentCountManager
        {
            private readonly string _Name;

            public FieldAttachmentCountManager(string uqId)
            {
                _Name = "FieldAttCount" + uqId;
            }

            private Dictionary<string, int> Counts(string uqid, bool create)
            {
                var cache = Load<Dictionary<string, Dictionary<string, int>>>(_Name);
                if (cache == null && create)
                {
                    cache = new Dictionary<string, Dictionary<string, int>>();
                    Store(_Name, cache);
                }
                Dictionary<string, int> counts = null;
                if (cache != null && !cache.TryGetValue(uqid ?? "", out counts) && create)
                {
                    counts = cache[uqid ?? ""] = new Dictionary<string, int>();
                }
                return counts;
            }

            public int GetValue(string uqid, string fieldId)
            {
                var counts = Counts(uqid, false);
                int count;
                return counts != null && counts.TryGetValue(fieldId, out count) ? count : 0;
            }

            public void AddAttachmentCount(string uqid, string fieldId)
            {
                lock (HttpRuntime.Cache)
                {
                    var counts = Counts(uqid, true);
                    counts[fieldId] = GetValue(uqid, fieldId) + 1;
                }
            }

            public void RemoveAttachmentCount(string uqid, string fieldId)
            {
                lock (HttpRuntime.Cache)
                {
                    var counts = Counts(uqid, false);
                    if (counts != null && counts.ContainsKey(fieldId) && --counts[fieldId] <= 0)
                    {
                        counts.Remove(fieldId);
                    }
                }
            }

            /// <summary>A row <paramref name="repeatId"/> of the field was deleted: its count goes, and the rows after it move up one.</summary>
            public void RemoveFieldWithRepeatId(string uqid, string fieldId, int repeatId)
            {
                lock (HttpRuntime.Cache)
                {
                    var counts = Counts(uqid, false);
                    if (counts == null)
                    {
                        return;
                    }
                    counts.Remove(fieldId + "(" + repeatId + ")");
                    foreach (int row in counts.Keys.Select(k => RowOf(k, fieldId)).Where(r => r > repeatId).OrderBy(r => r).ToList())
                    {
                        counts[fieldId + "(" + (row - 1) + ")"] = counts[fieldId + "(" + row + ")"];
                        counts.Remove(fieldId + "(" + row + ")");
                    }
                }
            }

            private static int RowOf(string key, string fieldId)
            {
                int row;
                return key.StartsWith(fieldId + "(") && key.EndsWith(")") && int.TryParse(key.Substring(fieldId.Length + 1, key.Length - fieldId.Length - 2), out row) ? row : -1;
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

            /// <summary>
            /// Keeps what the lookups gave the page <paramref name="id"/>'s fields, by field key (the field id, with
            /// "(column)" for a column of a table), in place of what they gave before: the trigger values they ran on
            /// (<paramref name="postedData"/>), whether they ran for the start event and on a responsive (lightning) or an
            /// edited form. <paramref name="storeNum"/> is the page's store the populations fill; <paramref name="addselected"/>
            /// adds the values to those kept for the field.
            /// </summary>
            public void AddLookupValues(string id, List<FieldPopulation> populations, int storeNum, bool startEvent = false, bool addselected = false,
                bool isResponsive = false, Dictionary<string, string> postedData = null, bool isEditing = false)
            {
                var session = HttpContext.Current.Session;
                lock (session?.SyncRoot ?? HttpRuntime.Cache)
                {
                    var cache = Load<Dictionary<string, Dictionary<string, FieldPopulation>>>(_Name) ?? new Dictionary<string, Dictionary<string, FieldPopulation>>();
                    Dictionary<string, FieldPopulation> values;
                    if (!cache.TryGetValue(id ?? "", out values))
                    {
                        values = cache[id ?? ""] = new Dictionary<string, FieldPopulation>();
                    }
                    foreach (FieldPopulation population in populations ?? new List<FieldPopulation>())
                    {
                        string key = population.FieldId + (population.Column.HasValue ? "(" + population.Column.Value + ")" : "");
                        population.IsStartEvent = startEvent;
                        if (postedData != null)
                        {
                            population.TriggerValues = new Dictionary<string, string>(postedData);
                        }
                        FieldPopulation kept;
                        if (addselected && values.TryGetValue(key, out kept))
                        {
                            kept.FieldValues.AddRange(population.FieldValues.Where(v => !kept.FieldValues.Contains(v)));
                        }
                        else
                        {
                            values[key] = population;
                        }
                    }
                    Store(_Name, cache);
                }
            }

            /// <summary>Forgets what the lookups gave the page <paramref name="id"/>.</summary>
            public void Remove(string id)
            {
                var cache = Load<Dictionary<string, Dictionary<string, FieldPopulation>>>(_Name);
                if (cache != null && id != null)
                {
                    cache.Remove(id);
                }
            }
        }
    }
}
