using System;
using System.Collections.Generic;

namespace Cyvivik.eContracts365.UtilityManager
{
    /// <summary>
    /// Removes records that repeat a key from a list.
    /// </summary>
    public static class GetDistinctResults
    {
        /// <summary>
        /// Keeps the first record of each key, in the order of the list.
        /// </summary>
        /// <param name="source">source is the records</param>
        /// <param name="keySelector">keySelector gives the key of a record</param>
        /// <returns>return the records without repeated keys</returns>
        public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (T element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
