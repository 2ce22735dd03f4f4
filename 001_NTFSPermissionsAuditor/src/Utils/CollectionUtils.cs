/*
 * Extension method that inserts an item into a Collection<T> already sorted by the same comparer.
 * It checks the ends first and falls back to a binary search over an array copy.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace NTFSPermissionsAuditor.Utils
{
    public static class CollectionUtils
    {
        /// <summary>
        /// Extension method to insert an item into an already sorted collection, keeping it sorted.
        /// </summary>
        public static void InsertSorted<T>(this Collection<T> collection, T item, IComparer<T> ComparerFunction)
        {
            if (collection.Count == 0)
            {
                collection.Add(item);
                return;
            }

            // An item equal to the last element is appended, so equal items added later stay after
            // earlier ones at the tail.
            if (ComparerFunction.Compare(item, collection[collection.Count - 1]) >= 0)
            {
                collection.Add(item);
                return;
            }

            if (ComparerFunction.Compare(item, collection[0]) <= 0)
            {
                collection.Insert(0, item);
                return;
            }

            // The array copy costs O(n) per call. When there is no exact match, BinarySearch
            // returns the complement of the insertion point. For example, inserting 4 into [1,3,5]
            // gives ~2, which becomes index 2.
            int index = System.Array.BinarySearch(collection.ToArray(), item, ComparerFunction);
            if (index < 0)
                index = ~index;

            collection.Insert(index, item);
        }
    }
}
