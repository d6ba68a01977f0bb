/*
 * Read methods for a repository whose records have an address and tracking columns. Every public
 * method first runs CheckRequest and, if it fails, returns an empty page, empty list, null or
 * default instead of querying. Otherwise each starts from Query(request), which subclasses
 * override to filter, and either pages it, lists it, takes its first row or projects it to TResult
 * first.
 */
using System.Security.Claims;
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

public abstract class RepositoryActivesUrl<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActiveUrl<TSource, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    /// <summary>
    /// Kept here so Query can reach the entity set.
    /// </summary>
    private readonly TContext context;

    public RepositoryActivesUrl(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// The default ignores the request and reads the whole table; AsNoTracking means changes to the
    /// returned entities are not saved by the context.
    /// </summary>
    protected virtual IQueryable<TSource> Query(TRequest request) => this.context.Set<TSource>().AsNoTracking();

    /// <summary>
    /// A refused request gives an empty PageList with Count 0.
    /// </summary>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // This ToListAsync takes the request, so Page and PageSize decide which rows come back
        // while Count holds the total.
        return await this.Query(request).ToListAsync(request);
    }

    public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // No request is passed here, so every row that Query yields is returned unpaged.
        return await this.Query(request).ToListAsync();
    }

    /// <summary>
    /// Returns the first match of Query, or null when nothing matches or the check fails; without an ordering in
    /// Query, which row comes first is up to the database.
    /// </summary>
    public virtual async Task<TSource?> Gets(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return null;

        return await this.Query(request).FirstOrDefaultAsync();
    }

    /// <summary>
    /// The TResult forms project each row with Select&lt;TResult&gt;() before paging, listing or
    /// taking the first.
    /// </summary>
    public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await this.Query(request).Select<TResult>().ToListAsync(request);
    }

    public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await this.Query(request).Select<TResult>().ToListAsync();
    }

    public virtual async Task<TResult?> Gets<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        // default is null for a reference TResult and a zero value for a struct, as with an empty
        // result.
        if (!response.IsSucceeded) return default;

        return await this.Query(request).Select<TResult?>().FirstOrDefaultAsync();
    }
}
