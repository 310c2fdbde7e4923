/*
 * Stores sessions by authentication code in the process-wide MemoryCache.Default, so every
 * instance of this class sees the same entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace E_Forms.Infrastructure.Security
{
    class LfFormsSessionCache
    {
        /// <summary>
        /// A default CacheItemPolicy sets no expiration, so entries stay until Remove is called or
        /// the cache evicts them.
        /// </summary>
        private CacheItemPolicy policy = new CacheItemPolicy();

        public LfFormsSessionCache()
        {
            ObjectCache cache = MemoryCache.Default;
        }

        public Boolean Contains(String authCode)
        {
            return MemoryCache.Default.Contains(authCode);
        }

        public LfFormsSession this[String authCode]
        {
            get
            {
                // Returns null both for a missing code and for an entry that is not an
                // LfFormsSession.
                return MemoryCache.Default.Get(authCode) as LfFormsSession;
            }
        }

        public void Cache(String authCode, LfFormsSession session)
        {
            MemoryCache.Default.Set(authCode, session, policy);
        }

        public void Remove(String authCode)
        {
            MemoryCache.Default.Remove(authCode);
        }
    }
}
