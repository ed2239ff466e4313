using System;
using System.Collections.Generic;

namespace Elderen.Core.Collections.Generic
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>A dictionary by key in which a repeated key keeps the last item instead of throwing.</summary>
        public static Dictionary<TKey, T> ToDictionarySafe<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
        {
            var result = new Dictionary<TKey, T>();
            foreach (var item in items)
                result[keySelector(item)] = item;
            return result;
        }
    }
}
