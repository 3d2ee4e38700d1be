// Stand-in for DotNetNuke: DotNetNuke.Collections (PagedList, CollectionExtensions), only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotNetNuke.Collections
{
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int PageCount { get; }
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
            PageIndex = pageIndex;
            PageSize = pageSize;
            PageCount = pageSize > 0 ? (TotalCount + pageSize - 1) / pageSize : 0;
            AddRange(items.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int PageCount { get; }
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

        public static string Join(this IEnumerable<string> source, string separator)
        {
            return string.Join(separator, source);
        }

        public static bool Contains(this string source, string value, StringComparison comparison)
        {
            return source.IndexOf(value, comparison) >= 0;
        }
    }
}
