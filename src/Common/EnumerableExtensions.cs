using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoTec.Common
{
    /// <summary>
    /// Extensions for sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Returns at most <paramref name="maxCount"/> items, taken evenly over the whole sequence
        /// with the first and the last kept; a shorter sequence comes back unchanged.
        /// </summary>
        public static IEnumerable<T> LimitCollectionSize<T>(this IEnumerable<T> source, int maxCount)
        {
            IList<T> items = source as IList<T> ?? source.ToList();
            if (items.Count <= maxCount)
                return items;
            double stride = (items.Count - 1) / (double)(maxCount - 1);
            return Enumerable.Range(0, maxCount).Select(i => items[(int)Math.Round(i * stride)]).ToList();
        }
    }
}
