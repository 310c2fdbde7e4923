using System.Collections.Concurrent;

namespace E_Forms.Classes
{
    /// <summary>
    /// What the form pages keep between requests for all users, by cache ("_fCache", "_fieldsCache" ...), key (a form or
    /// process id) and item ("form", "lu" the time it was last updated ...). Callers compare "lu" with the entity's update
    /// time and set the items again under <see cref="_lock"/> when they are older.
    /// </summary>
    public static class SubmissionCache
    {
        public static readonly object _lock = new object();

        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> _Entries = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();

        /// <summary>Whether anything is kept for <paramref name="key"/> in the cache <paramref name="cacheName"/>.</summary>
        public static bool Cached(string cacheName, string key)
        {
            return _Entries.ContainsKey(cacheName + "/" + key);
        }

        /// <summary>The item kept for the key; the type's default when it is not kept.</summary>
        public static T Get<T>(string cacheName, string key, string item)
        {
            ConcurrentDictionary<string, object> items;
            object value;
            if (_Entries.TryGetValue(cacheName + "/" + key, out items) && items.TryGetValue(item, out value) && value is T)
            {
                return (T)value;
            }
            return default(T);
        }

        public static void Set(string cacheName, string key, string item, object value)
        {
            _Entries.GetOrAdd(cacheName + "/" + key, k => new ConcurrentDictionary<string, object>())[item] = value;
        }
    }
}
