using System.Collections.Generic;

namespace System.Linq
{
    /// <summary>
    /// Enumerable.DistinctBy of .NET 6, which the code calls and .NET Framework 4.8 lacks.
    /// </summary>
    public static class EnumerableDistinctBy
    {
        /// <summary>The elements whose keys differ, each the first of its key, in their order.</summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seen.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
