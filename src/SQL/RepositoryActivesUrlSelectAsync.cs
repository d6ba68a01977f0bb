/*
 * Adds drop-down option reads on top of the asynchronous repository, following the same pattern as
 * its other reads. Each method awaits CheckRequest, returns an empty list or null on failure, and
 * otherwise awaits Query and converts the rows to SelectOptionViewModel. Because both go through
 * the inherited Query, an override that filters rows also limits the options offered.
 */
using System.Security.Claims;
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

/// <summary>
/// Fixes TKey to long, matching the long-key form of RepositoryActivesUrlAsync.
/// </summary>
public abstract class RepositoryActivesUrlSelectAsync<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrlSelectAsync<TSource, TRequest, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext
{
    public RepositoryActivesUrlSelectAsync(TContext context) : base(context) { }
}

/// <summary>
/// Drop-down choices built on the asynchronous Query.
/// </summary>
public abstract class RepositoryActivesUrlSelectAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    public RepositoryActivesUrlSelectAsync(TContext context) : base(context) { }

    public virtual async Task<List<SelectOptionViewModel>> GetSelects(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // The request is handed to ToSelectOptions, so it can shape the option list; GetSelect's
        // ToSelectOption takes no request.
        return await (await this.Query(request)).ToSelectOptions(request);
    }

    public virtual async Task<SelectOptionViewModel?> GetSelect(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        // Null here means the check failed, before any query is built or run.
        if (!response.IsSucceeded) return null;

        return await (await this.Query(request)).ToSelectOption();
    }
}
