using System.Collections.Generic;

namespace MIROVIA.Core
{
    /// <summary>
    /// One page of rows with the total count before paging.
    /// </summary>
    public class PageList<T>
    {
        /// <summary>
        /// An empty page, the answer to a refused request.
        /// </summary>
        public PageList() { }

        public PageList(List<T> items, int count, int page, int pageSize)
        {
            Items = items;
            Count = count;
            Page = page;
            PageSize = pageSize;
        }

        public List<T> Items { get; } = new();

        public int Count { get; }

        public int Page { get; }

        public int PageSize { get; }
    }
}
