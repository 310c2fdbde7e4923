/*
 * Flattens a tree level by level: SelectManyRecursive yields the source items, then their
 * children, grandchildren and so on, treating a null child list as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.Controllers
{
    public static class IEnumerableExtensions
    {
        public static IEnumerable<T> SelectManyRecursive<T>
            (this IEnumerable<T> source, Func<T, IEnumerable<T>> selector)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (selector == null) throw new ArgumentNullException("selector");

            // Example: root A has child B, and B has none; the result is A then B, and recursion
            // stops at the first empty level.
            return source.Any()
              ? source.Concat(
                  source
                    .SelectMany(i => selector(i).EmptyIfNull())
                    .SelectManyRecursive(selector))
               : source;
        }

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }
    }
}
