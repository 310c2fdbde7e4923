using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using QuaraZo.CommonUtils;

namespace SharedServices.InternalObjects
{
    /// <summary>
    /// Caches the parts of a dashboard: each part is computed once by the query service method that produces it
    /// and kept under its name in a dictionary that the cache storage holds under the dashboard's key.
    /// </summary>
    public static class ResultCachingHelper
    {
        private const string TimeZoneKey = "timeZone";

        /// <summary>
        /// A short key for the given parameters of a cached result.
        /// </summary>
        public static string GetCacheKey(string[] parameters)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parameters)));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// The cached parts stored under <paramref name="cacheKey"/> when they were computed for the same time zone
        /// offset; otherwise <paramref name="cachedResults"/> as given. The cached streams are added to <paramref name="cachedStreams"/>.
        /// </summary>
        public static Dictionary<string, object> GetCachedResultsDictionary(string cacheKey, Dictionary<string, object> cachedResults, List<byte[]> cachedStreams, double timezoneOffset)
        {
            Dictionary<string, object> stored;
            List<byte[]> storedStreams;
            if (CacheStorage.Table.Get(cacheKey, out stored, out storedStreams) && stored != null
                && stored.ContainsKey(TimeZoneKey) && Convert.ToDouble(stored[TimeZoneKey]) == timezoneOffset)
            {
                if (storedStreams != null)
                {
                    cachedStreams.AddRange(storedStreams);
                }
                return new Dictionary<string, object>(stored);
            }
            return cachedResults;
        }

        /// <summary>
        /// The part <paramref name="key"/> of the cached results, or, when it is not cached, what the method
        /// <paramref name="methodName"/> of <paramref name="service"/> returns for <paramref name="parameters"/> (then cached).
        /// </summary>
        public static T GetCachedResult<T, TService>(Dictionary<string, object> cachedResults, string key, string methodName, object[] parameters, TService service)
        {
            object value;
            if (!cachedResults.TryGetValue(key, out value))
            {
                var method = typeof(TService).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                value = method.Invoke(service, parameters);
                cachedResults[key] = value;
            }
            return (T)value;
        }

        /// <summary>
        /// Like <see cref="GetCachedResult{T, TService}"/> for a part that is a list of data contracts.
        /// </summary>
        public static IEnumerable<TDC> GetCachedListResult<TDC, TService>(Dictionary<string, object> cachedResults, string key, string methodName, object[] parameters, TService service)
        {
            return GetCachedResult<IEnumerable<TDC>, TService>(cachedResults, key, methodName, parameters, service);
        }
    }
}
