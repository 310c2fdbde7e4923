using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Caches computed results under a key: a set of named values and a list of binary streams (images, uploaded
    /// files) that go with them. <see cref="Memory"/> keeps them in this process for as long as memory allows;
    /// <see cref="Table"/> keeps them until they are replaced, where every process of the server (the web
    /// application and the routing engine service) finds them.
    /// </summary>
    public abstract class CacheStorage
    {
        /// <summary>The cache of this process.</summary>
        public static readonly CacheStorage Memory = new MemoryCacheStorage();

        /// <summary>The lasting cache that the server's processes share.</summary>
        public static readonly CacheStorage Table = new SharedCacheStorage();

        /// <summary>Stores <paramref name="data"/> and <paramref name="streams"/> under <paramref name="key"/>, replacing what was there.</summary>
        public abstract void Add(string key, Dictionary<string, object> data, List<byte[]> streams);

        /// <summary>Whether <paramref name="key"/> is cached; if so, its values and streams.</summary>
        public abstract bool Get(string key, out Dictionary<string, object> data, out List<byte[]> streams);

        private class Entry
        {
            public Dictionary<string, object> Data { get; set; }
            public List<byte[]> Streams { get; set; }
        }

        private sealed class MemoryCacheStorage : CacheStorage
        {
            private readonly MemoryCache _Cache = new MemoryCache("QuaraZo.CommonUtils.CacheStorage");

            public override void Add(string key, Dictionary<string, object> data, List<byte[]> streams)
            {
                // A policy without expiry keeps the entry until MemoryCache trims it under memory
                // pressure. The dictionary and list are kept by reference, not copied.
                _Cache.Set(key, new Entry { Data = data, Streams = streams }, new CacheItemPolicy());
            }

            public override bool Get(string key, out Dictionary<string, object> data, out List<byte[]> streams)
            {
                Entry entry = _Cache.Get(key) as Entry;
                // A missing key gives null for both outputs and false.
                data = entry == null ? null : entry.Data;
                streams = entry == null ? null : entry.Streams;
                return entry != null;
            }
        }

        /// <summary>
        /// One file per key (JSON, each value with its type) in the folder that the setting
        /// <c>CacheStorageFolder</c> names, else <c>Forms/Cache</c> in the system's temporary folder.
        /// </summary>
        private sealed class SharedCacheStorage : CacheStorage
        {
            /// <summary>
            /// Auto writes each value's type where it differs from the declared one, such as the
            /// objects of the dictionary. That way they come back with their types, and the binder
            /// limits which types reading may create.
            /// </summary>
            private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new CacheTypeBinder() };

            private sealed class CacheTypeBinder : DefaultSerializationBinder
            {
                public override Type BindToType(string assemblyName, string typeName)
                {
                    Type type = base.BindToType(assemblyName, typeName);
                    // A type outside the list throws JsonSerializationException, and Get passes
                    // that exception on.
                    if (!IsAllowed(type))
                    {
                        throw new JsonSerializationException("Type not allowed in cache: " + typeName);
                    }
                    return type;
                }

                private static bool IsAllowed(Type type)
                {
                    // An array is allowed when its element type is.
                    if (type.IsArray)
                    {
                        return IsAllowed(type.GetElementType());
                    }
                    if (type.IsGenericType)
                    {
                        Type def = type.GetGenericTypeDefinition();
                        // Only List, Dictionary and Nullable are allowed among generics, each with
                        // allowed arguments. For example, List<Dictionary<string, int>> passes.
                        if (def != typeof(List<>) && def != typeof(Dictionary<,>) && def != typeof(Nullable<>))
                        {
                            return false;
                        }
                        foreach (Type arg in type.GetGenericArguments())
                        {
                            if (!IsAllowed(arg))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object)
                        || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
                        || type == typeof(TimeSpan) || type == typeof(Guid)
                        || type.Assembly == typeof(CacheStorage).Assembly
                        || Array.Exists(type.Assembly.GetReferencedAssemblies(), a => a.Name == typeof(CacheStorage).Assembly.GetName().Name);
                }
            }

            private static string PathOf(string key)
            {
                // The setting is read on every call. CreateDirectory does nothing when the folder
                // exists.
                string folder = ConfigurationManager.AppSettings["CacheStorageFolder"];
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "Forms", "Cache");
                }
                Directory.CreateDirectory(folder);
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                    // A key of any length or characters becomes a fixed name: 32 hash bytes give
                    // 64 hex characters plus ".json".
                    return Path.Combine(folder, BitConverter.ToString(hash).Replace("-", "") + ".json");
                }
            }

            public override void Add(string key, Dictionary<string, object> data, List<byte[]> streams)
            {
                string path = PathOf(key);
                // The JSON is written to a unique temporary file first, so the path never holds
                // half-written data and two writers of one key do not share a file. Between the
                // Delete and the Move the path is missing, and a Get then returns false.
                string temp = path + "." + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, JsonConvert.SerializeObject(new Entry { Data = data, Streams = streams }, Settings));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
            }

            public override bool Get(string key, out Dictionary<string, object> data, out List<byte[]> streams)
            {
                data = null;
                streams = null;
                string path = PathOf(key);
                if (!File.Exists(path))
                {
                    return false;
                }
                Entry entry;
                try
                {
                    entry = JsonConvert.DeserializeObject<Entry>(File.ReadAllText(path), Settings);
                }
                catch (IOException)
                {
                    // A file that cannot be read at that moment is treated as not cached.
                    return false;
                }
                data = entry.Data;
                streams = entry.Streams;
                return true;
            }
        }
    }
}
