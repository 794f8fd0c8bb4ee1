/*
 * Contract for Elasticsearch handlers of ESModel types. It covers sync and async add and update
 * for one item or a batch, each returning a success flag. It also covers deletion by id or ids
 * (the item-based deletes are obsolete), deleting the index, lookup by id, listing and searching
 * with SimpleQuery options, and counts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dallanix.Elasticsearch
{
    public interface IESHandler<T> : IDisposable
        where T : ESModel
    {
        Task<bool> AddAsync(T item);
        Task<bool> AddAsync(List<T> items);
        bool Add(T item);
        bool Add(IEnumerable<T> items);

        Task<bool> UpdateAsync(T item);
        Task<bool> UpdateAsync(List<T> items);
        bool Update(T item);
        bool Update(IEnumerable<T> items);

        [Obsolete("use DeleteAsync(long id)")]
        Task<bool> DeleteAsync(T item);

        [Obsolete("use DeleteAsync(IEnumerable<long> id)")]
        Task<bool> DeleteAsync(List<T> items);

        Task<bool> DeleteAsync(long id);

        Task<bool> DeleteAsync(IEnumerable<long> id);
        Task<bool> DeleteIndexAsync();

        List<T> GetList(SimpleQuery query);

        T Find(long id);

        List<T> Find(IEnumerable<long> ids);

        List<T> Search(string query, SimpleQuery option = null);
        bool IsTakeEs();
        long Count();
        /// <summary>
        /// A call to Count() with no arguments binds to the parameterless overload above, not to
        /// this one.
        /// </summary>
        long Count(SimpleQuery option = null);
        long Count(string query, SimpleQuery option = null);

    }
}
