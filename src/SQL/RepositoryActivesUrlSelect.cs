/*
 * Adds select-list reads on top of RepositoryActivesUrl. Both methods run CheckRequest first and
 * then shape the rows of the same overridable Query(request) into options. A refused request gives
 * an empty list or null, never an exception from this code.
 */
using System.Security.Claims;
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

/// <summary>
/// The long-keyed shorthand: it only fixes TKey to long and passes the context on.
/// </summary>
public abstract class RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext
{
    public RepositoryActivesUrlSelect(TContext context) : base(context) { }
}

public abstract class RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActivesUrl<TSource, TRequest, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    public RepositoryActivesUrlSelect(TContext context) : base(context) { }

    /// <summary>
    /// On a refused request the answer is an empty list, so a caller cannot tell a refusal from a
    /// query with no rows.
    /// </summary>
    public virtual async Task<List<SelectOptionViewModel>> GetSelects(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // The request goes to ToSelectOptions as well as to Query, so paging or option settings
        // can come from it.
        return await this.Query(request).ToSelectOptions(request);
    }

    public virtual async Task<SelectOptionViewModel?> GetSelect(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return null;

        // Only one option is read from the query; with no ordering, which row is used is left to
        // the database.
        return await this.Query(request).ToSelectOption();
    }
}
