using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    public static class DictionaryExtensions
    {
        /// <summary>Adds each entry of <paramref name="source"/> whose key the dictionary does not hold yet (what it holds stays).</summary>
        public static void Coalesce<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (KeyValuePair<TKey, TValue> entry in source)
            {
                if (!target.ContainsKey(entry.Key))
                {
                    target.Add(entry.Key, entry.Value);
                }
            }
        }
    }
}
