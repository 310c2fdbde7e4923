using System;
using System.IO;
using System.Web;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// A cache of file contents (blobs) by key (a file's unique id): in memory (the application cache), in a file of the
    /// server's temporary folder, or both, as <see cref="HowToCache"/> says.
    /// </summary>
    public class BlobCache
    {
        public enum HowToCache
        {
            CacheBinary,
            CacheFile,
            CacheFileAndBinary
        }

        private readonly HowToCache _How;

        public BlobCache(HowToCache how)
        {
            _How = how;
        }

        /// <summary>Forgets the blob kept under <paramref name="key"/> (a file removed: its cached content must not be served).</summary>
        public void Delete(string key)
        {
            if (_How != HowToCache.CacheFile)
            {
                HttpRuntime.Cache.Remove(CacheKey(key));
            }
            if (_How != HowToCache.CacheBinary)
            {
                string path = Path.Combine(InstallProperty.TempFileFolderPath, "BlobCache", key);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        private static string CacheKey(string key)
        {
            return "BlobCache" + key;
        }
    }
}
