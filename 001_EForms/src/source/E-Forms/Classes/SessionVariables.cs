/*
 * Keeps per-user form state (imported attachments, lookup values and form data) as named variables
 * held both in the ASP.NET session and in FormsSessionManager session records.
 * SessionVariables.Get builds a new wrapper on each call, and its three managers share one uqId.
 * Each manager extends SessionVariable, which reads through GetValue and writes through Save. The
 * managers follow a read-modify-save cycle: GetCache fetches the dictionary, a method changes it,
 * and Save stores the whole dictionary again.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using FormsModel.DomainServices;
using System.Globalization;
using E_Forms.Infrastructure.Security;

namespace E_Forms.Classes
{
    internal class SessionVariables
    {
        ImportedAttachment attachments;
        LookupValueCacheManager lookups;
        FormDataCacheManager formdata;

        public ImportedAttachment Attachments
        {
            get { return this.attachments; }
        }

        public LookupValueCacheManager LookupValues
        {
            get { return this.lookups; }
        }

        public FormDataCacheManager FormDataValues
        {
            get { return this.formdata; }
        }

        /// <summary>
        /// The constructor is private, so instances come only from Get, and each one creates fresh
        /// manager objects over the same stored variables.
        /// </summary>
        SessionVariables(string uqId)
        {
            this.attachments = new ImportedAttachment(uqId);
            this.lookups = new LookupValueCacheManager(uqId);
            this.formdata = new FormDataCacheManager(uqId);
        }

        public static SessionVariables Get(string uqid)
        {
            return new SessionVariables(uqid);
        }

        #region SessionVariable class
        /// <summary>
        /// Binds one variable name to two stores. When uqId is null, the ASP.NET session acts as a
        /// local cache. When uqId is set, the ASP.NET session is bypassed and every read goes to
        /// FormsSessionManager.
        /// </summary>
        public abstract class SessionVariable
        {
            private String name;
            private string uqId;

            public abstract Object GetDefaultValue();

            public SessionVariable(string uqId, String name)
            {
                this.name = name;
                this.uqId = uqId;
            }

            /// <summary>
            /// Return the object with same type as GetDefaultValue
            /// </summary>
            public Object GetValue()
            {
                // Read order: the ASP.NET session (only when uqId is null), then the session
                // manager's Variables, then GetDefaultValue.
                HttpSessionState session = GetSession();
                Object value = null;
                if (uqId == null)
                {
                    value = session[name];
                }
                if (value == null)
                {
                    // A signed-in identity of this type supplies the authentication code, user id
                    // and tenant id for the session lookup. Without one, uqId is used with a user
                    // id and tenant id of 0.
                    ObnevioIdentity ident = (HttpContext.Current.User.Identity as ObnevioIdentity);
                    try
                    {
                        LfFormsSession actions = null;
                        if (ident != null)
                        {
                            actions = FormsSessionManager.Sessions.PingConnection(
                                ident.AuthenticationCode,
                                ident.UserId,
                                ident.TenantId,
                                false);
                        }
                        else
                        {
                            actions = FormsSessionManager.Sessions.PingConnection(uqId, 0, 0, false);
                        }
                        if (actions != null && actions.Variables.ContainsKey(name))
                        {
                            value = actions.Variables[name];
                        }
                    }
                    catch { /* not important, just ignore it*/ }
                    // A missing value, or any exception from the session manager, ends in the
                    // default. For every manager shown, that default is a new empty dictionary.
                    if (value == null) value = GetDefaultValue();
                    // Only when uqId is null is the fetched or default value stored in the ASP.NET
                    // session, so the session manager is skipped on later reads. With uqId set,
                    // every read pings the session manager again.
                    if (uqId == null)
                    {
                        session[name] = value;
                    }
                }
                return value;
            }

            /// <summary>
            /// A null value removes the name from the ASP.NET session whatever uqId is. A non-null
            /// value is written there only when uqId is null. Either way, the value, including
            /// null, is then forwarded to SetSessionVariables.
            /// </summary>
            public void Save(Object value)
            {
                ObnevioIdentity ident = (HttpContext.Current.User.Identity as ObnevioIdentity);

                if (value == null)
                {
                    GetSession().Remove(name);
                }
                else if (uqId == null)
                {
                    GetSession()[name] = value;
                }
                if (ident != null)
                {
                    FormsSessionManager.Sessions.SetSessionVariables(ident.AuthenticationCode, ident.UserId, ident.TenantId, name, value);
                }
                else
                {
                    FormsSessionManager.Sessions.SetSessionVariables(uqId, 0, 0, name, value);
                }
            }

            /// <summary>
            /// Relies on HttpContext.Current, so these members work only while a request with
            /// session state is being handled.
            /// </summary>
            static HttpSessionState GetSession()
            {
                return HttpContext.Current.Session;
            }
        }
        #endregion

        /// <summary>
        /// Stores imported attachment text keyed by a 64-bit id, under the variable name
        /// "ImportedAttachments".
        /// </summary>
        public class ImportedAttachment : SessionVariable
        {
            public ImportedAttachment(string uqId)
                : base(uqId, "ImportedAttachments")
            {
            }

            public override object GetDefaultValue()
            {
                return new Dictionary<Int64, String>();
            }

            /// <summary>
            /// Read-modify-save: an existing id is overwritten, and the whole dictionary is saved
            /// again.
            /// </summary>
            public void AddAttach(Int64 id, String v)
            {
                Dictionary<Int64, String> attach = GetCache();
                attach[id] = v;
                Save(attach);
            }

            /// <summary>
            /// An unknown id returns an empty string. Each GetCache call reads the variable again
            /// through GetValue.
            /// </summary>
            public String GetValue(Int64 id)
            {
                if (GetCache().ContainsKey(id))
                {
                    return GetCache()[id];
                }
                else
                {
                    return string.Empty;
                }
            }

            public void Clear(Int64 id)
            {
                GetCache().Remove(id);
            }

            public Dictionary<Int64, string> GetCache()
            {
                // If the stored object is not this dictionary type, a new empty dictionary is
                // returned without being stored.
                Dictionary<Int64, String> attach = GetValue() as Dictionary<Int64, String>;
                if (attach == null) attach = new Dictionary<Int64, string>();
                return attach;
            }
        }

        /// <summary>
        /// A two-level cache: the outer key is a caller-supplied id, and the inner key is a field
        /// id, or "fieldId(column)" for a column greater than 0.
        /// </summary>
        public class LookupValueCacheManager : SessionVariable
        {
            public LookupValueCacheManager(string uqId)
                : base(uqId, "LookupValues")
            {
            }

            public override object GetDefaultValue()
            {
                return new Dictionary<String, Dictionary<String, FormsModel.DomainServices.FieldPopulation>>();
            }

            /// <summary>
            /// Merges each population into the entry for id. A null values list changes nothing and
            /// triggers no save.
            /// </summary>
            public void AddLookupValues(String id, List<FormsModel.DomainServices.FieldPopulation> values,
                int storeNum, bool isStartEvent, bool isAutoPopulate)
            {
                var cache = GetCache();
                if (!cache.ContainsKey(id)) cache[id] = new Dictionary<string, FieldPopulation>();
                if (values != null)
                {
                    foreach (FieldPopulation fp in values)
                    {
                        // Stores a copy rather than fp itself. storeNum and both flags come from
                        // the method arguments, not from fp.
                        FieldPopulation temp = new FormsModel.DomainServices.FieldPopulation()
                        {
                            FieldId = fp.FieldId,
                            FieldType = fp.FieldType,
                            storeNum = storeNum,
                            IsStartEvent = isStartEvent,
                            IsAutoPopulate = isAutoPopulate
                        };
                        // A population with no values is stored with one empty string, so every
                        // cached entry has at least one value.
                        if (fp.FieldValues.Count == 0) temp.FieldValues.Add("");
                        else if (fp.FieldValues.Count == 1) temp.FieldValues.Add(fp.FieldValues[0]);
                        else temp.FieldValues.AddRange(fp.FieldValues);

                        string key;
                        if (fp.Column.HasValue && fp.Column.Value > 0)
                        {
                            // Invariant culture keeps the key digits independent of the current
                            // culture. FieldId 12 with Column 3 gives "12(3)", and a Column of
                            // null or 0 gives "12".
                            key = fp.FieldId.ToString(CultureInfo.InvariantCulture) + "(" + fp.Column.Value.ToString(CultureInfo.InvariantCulture) + ")";
                        }
                        else
                        {
                            key = fp.FieldId.ToString(CultureInfo.InvariantCulture);
                        }

                        // Keeps the entry with the higher storeNum. An existing entry with
                        // storeNum 5 survives an incoming 4, but an incoming 5 or higher replaces
                        // it.
                        if (cache[id].ContainsKey(key) && storeNum < cache[id][key].storeNum)
                        {// skip if already store more recent one
                            continue;
                        }

                        cache[id][key] = temp;
                    }
                    // Saves once, after every population has been merged.
                    this.Save(cache);
                }
            }

            public Dictionary<string, FieldPopulation> GetValue(string id)
            {
                if (GetCache().ContainsKey(id))
                {
                    return GetCache()[id];
                }
                else
                {
                    // An unknown id returns a new empty dictionary that is not added to the cache.
                    return new Dictionary<string, FieldPopulation>();
                }
            }

            public void Clear(String id)
            {
                GetCache().Remove(id);
            }

            /// <summary>
            /// If the stored object is not this two-level dictionary type, a new empty one is
            /// returned without being stored.
            /// </summary>
            private Dictionary<String, Dictionary<String, FieldPopulation>> GetCache()
            {
                Dictionary<String, Dictionary<String, FieldPopulation>> cache =
                    GetValue() as Dictionary<String, Dictionary<String, FieldPopulation>>;
                if (cache == null) cache = new Dictionary<String, Dictionary<String, FieldPopulation>>();
                return cache;
            }
        }

        /// <summary>
        /// Caches arbitrary form data values per id, under the variable name "FormDataValues".
        /// Unlike lookups, a later value always overwrites an earlier value with the same key.
        /// </summary>
        public class FormDataCacheManager : SessionVariable
        {
            public FormDataCacheManager(string uqId)
                : base(uqId, "FormDataValues")
            {
            }

            public override object GetDefaultValue()
            {
                return new Dictionary<String, Dictionary<String, Object>>();
            }

            public void AddFormDataValues(String id, Dictionary<String, Object> values)
            {
                var cache = GetCache();
                if (!cache.ContainsKey(id)) cache[id] = new Dictionary<String, object>();
                // A null values map changes nothing and triggers no save. Otherwise the merged
                // cache is saved once.
                if (values != null)
                {
                    foreach (var pair in values)
                    {
                        cache[id][pair.Key] = pair.Value;
                    }
                    this.Save(cache);
                }
            }

            public Dictionary<string, Object> GetValue(string id)
            {
                if (GetCache().ContainsKey(id))
                {
                    return GetCache()[id];
                }
                else
                {
                    // An unknown id returns a new empty dictionary that is not added to the cache.
                    return new Dictionary<string, Object>();
                }
            }

            public void Clear(String id)
            {
                GetCache().Remove(id);
            }

            private Dictionary<string, Dictionary<string, object>> GetCache()
            {
                Dictionary<String, Dictionary<String, Object>> cache =
                    this.GetValue() as Dictionary<String, Dictionary<String, Object>>;
                if (cache == null) cache = new Dictionary<String, Dictionary<String, Object>>();
                return cache;
            }
        }
    }
}
