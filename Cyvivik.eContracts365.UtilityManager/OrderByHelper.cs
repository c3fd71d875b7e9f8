using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace Cyvivik.eContracts365.UtilityManager
{
    /// <summary>
    /// Sorts a list by a sort expression given as text, as the list pages post it.
    /// </summary>
    public static class OrderByHelper
    {
        /// <summary>
        /// Sorts the list by the expression: a property name followed by ASC or DESC
        /// ("ContractTitle DESC"); a name alone sorts ascending.
        /// </summary>
        /// <param name="list">list is the records to sort</param>
        /// <param name="sortExpression">sortExpression is the property and the direction</param>
        /// <returns>return the sorted records</returns>
        public static List<T> OrderBy<T>(this IEnumerable<T> list, string sortExpression)
        {
            return DynamicQueryableExtensions.OrderBy(list.AsQueryable(), sortExpression).ToList();
        }
    }
}
