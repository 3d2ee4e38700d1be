// Stand-in for DotNetNuke: DotNetNuke.Collections (PagedList, CollectionExtensions), only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotNetNuke.Collections
{
    public interface IPagedList<T> : IList<T>
    {
    }

    /// <summary>
    /// One page (zero-based pageIndex) of source; TotalCount is the count of all of source.
    /// </summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var items = source as IQueryable<T> ?? source.AsQueryable();
            TotalCount = items.Count();
            AddRange(items.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
    }

    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
