using System.Collections.Generic;

namespace MIROVIA.Core
{
    /// <summary>
    /// A read request: one Id, several Ids, and the page (from 1) with its size.
    /// </summary>
    public interface IRequestBase<TKey>
    {
        TKey Id { get; }

        IEnumerable<TKey> Ids { set; get; }

        int Page { set; get; }

        int PageSize { get; }
    }
}
