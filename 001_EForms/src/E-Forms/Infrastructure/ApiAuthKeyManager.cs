using System;
using System.Collections.Generic;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// Key Manager for all the by-pass keys generated within the browser memory.
    /// The dictionary is a class variable only to keep it static in the destiniation access.
    /// </summary>
    public class ApiAuthKeyManager : IApiAuthKeyManager
    {
        /// <summary>
        /// Adds a by-pass key to the dictionary
        /// </summary>
        /// <param name="key">The GUID format by-pass key</param>
        public void AddBypassKey(Guid key)
        {
            // The set is static and shared by every instance, so locking on it serializes adds and
            // checks across all instances.
            lock (ApiAuthByPassKeyDic)
            {
                // A duplicate key is stored once, so adding the same key twice still allows only
                // one successful check.
                ApiAuthByPassKeyDic.Add(key);
            }
        }

        /// <summary>
        /// Checks the key in the Key Manager
        /// </summary>
        /// <param name="key">The GUID format by-pass key</param>
        /// <returns>True if the key is in the dictionary, otherwise false.</returns>
        public bool IsBypassKeyValid(Guid key)
        {
            lock (ApiAuthByPassKeyDic)
            {
                // The check and the removal happen under one lock, so two concurrent callers can
                // never both accept the same key; each key passes at most once.
                if (ApiAuthByPassKeyDic.Contains(key))
                {
                    // Remove the by-pass key because it was used in the api authentication.
                    ApiAuthByPassKeyDic.Remove(key);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Private dictionary to store the key.
        /// </summary>
        private static HashSet<Guid> ApiAuthByPassKeyDic = new HashSet<Guid>();
    }
}
