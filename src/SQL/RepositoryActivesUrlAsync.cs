/*
 * Provides read operations over a DbContext set whose query is obtained asynchronously. Each
 * public method first awaits CheckRequest with the request and optional user. If the check fails,
 * it returns an empty page, an empty list, null or default. Otherwise it awaits Query for the
 * IQueryable and then runs it. Overriding Query is the single place that narrows what every method
 * reads; the default reads the whole set without change tracking. The generic overloads project
 * through Select<TResult>() before running, so the projection applies to whatever Query returns.
 */
using System.Security.Claims;
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

/// <summary>
/// Convenience form with a long key.
/// </summary>
public abstract class RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext
{
    /// <summary>
    /// Fixes TKey to long so subclasses with long keys need only four type arguments.
    /// </summary>
    public RepositoryActivesUrlAsync(TContext context) : base(context) { }
}

/// <summary>
/// Same operations as RepositoryActivesUrl, but Query is awaited, letting an override do
/// asynchronous work before building the query.
/// </summary>
public abstract class RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActiveUrl<TSource, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    /// <summary>
    /// Kept because the default Query needs the set; the same instance also goes to the base
    /// constructor.
    /// </summary>
    private readonly TContext context;

    public RepositoryActivesUrlAsync(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// The default has nothing to await and wraps the query in a completed task.
    /// </summary>
    protected virtual Task<IQueryable<TSource>> Query(TRequest request) => Task.FromResult(this.context.Set<TSource>().AsNoTracking());

    /// <summary>
    /// The request is passed to the ToListAsync overload, which builds the PageList, so the request
    /// drives paging as well as the check.
    /// </summary>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // The inner await gets the query, the outer one runs it.
        return await (await this.Query(request)).ToListAsync(request);
    }

    /// <summary>
    /// Unlike GetPagings, this reads every row Query yields, with no paging applied.
    /// </summary>
    public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await (await this.Query(request)).ToListAsync();
    }

    /// <summary>
    /// With no ordering in the default query, which row comes first is up to the database unless an
    /// override of Query orders it.
    /// </summary>
    public virtual async Task<TSource?> Gets(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return null;

        return await (await this.Query(request)).FirstOrDefaultAsync();
    }

    public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await (await this.Query(request)).Select<TResult>().ToListAsync(request);
    }

    public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await (await this.Query(request)).Select<TResult>().ToListAsync();
    }

    /// <summary>
    /// An empty query yields default of TResult, the same value returned when the check fails, so
    /// callers can't tell the two apart.
    /// </summary>
    public virtual async Task<TResult?> Gets<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return default;

        return await (await this.Query(request)).Select<TResult?>().FirstOrDefaultAsync();
    }
}
