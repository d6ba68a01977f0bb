using System.Security.Claims;
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

/// <summary>
/// Base for read-only repositories over records with a web address and change tracking; every list
/// and page read runs CheckRequest against the caller first and returns an empty result when it
/// does not succeed.
/// </summary>
public abstract class RepositoryActivesUrl<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActiveUrl<TSource, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    private readonly TContext context;

    public RepositoryActivesUrl(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// Override to add filters from the request; the default reads the whole set without change
    /// tracking, so returned entities are detached and edits to them are not saved by this context.
    /// </summary>
    protected virtual IQueryable<TSource> Query(TRequest request) => this.context.Set<TSource>().AsNoTracking();

    /// <summary>
    /// Paging values come from the request itself, which the ToListAsync overload receives; a
    /// failed check gives an empty PageList rather than an error.
    /// </summary>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // The check must run before the query so no database round trip happens for a rejected
        // request.
        return await this.Query(request).ToListAsync(request);
    }

    public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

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
    /// Projects to TResult before materialising, so only the mapped shape is read.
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
        if (!response.IsSucceeded) return default;

        return await this.Query(request).Select<TResult?>().FirstOrDefaultAsync();
    }
}

/// <summary>
/// Convenience form with a long key.
/// </summary>
public abstract class RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext
{
    public RepositoryActivesUrlSelect(TContext context) : base(context) { }
}

/// <summary>
/// Adds drop-down choices built from the same filtered query.
/// </summary>
public abstract class RepositoryActivesUrlSelect<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActivesUrl<TSource, TRequest, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    public RepositoryActivesUrlSelect(TContext context) : base(context) { }

    /// <summary>
    /// A failed check gives an empty list, so a bound drop-down shows no choices.
    /// </summary>
    public virtual async Task<List<SelectOptionViewModel>> GetSelects(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await this.Query(request).ToSelectOptions(request);
    }

    public virtual async Task<SelectOptionViewModel?> GetSelect(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return null;

        return await this.Query(request).ToSelectOption();
    }
}

/// <summary>
/// Convenience form with a long key.
/// </summary>
public abstract class RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext> : RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext, long> where TSource : class, IUrl, ITracking<long> where TRequest : IRequestBase<long> where TValidate : class where TContext : DbContext, INDbContext
{
    public RepositoryActivesUrlAsync(TContext context) : base(context) { }
}

/// <summary>
/// Same operations as RepositoryActivesUrl, but Query is awaited, letting an override do
/// asynchronous work before building the query.
/// </summary>
public abstract class RepositoryActivesUrlAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActiveUrl<TSource, TValidate, TContext, TKey> where TSource : class, IUrl, ITracking<TKey> where TRequest : IRequestBase<TKey> where TValidate : class where TContext : DbContext, INDbContext where TKey : struct
{
    private readonly TContext context;

    public RepositoryActivesUrlAsync(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// The default has nothing to await and wraps the query in a completed task.
    /// </summary>
    protected virtual Task<IQueryable<TSource>> Query(TRequest request) => Task.FromResult(this.context.Set<TSource>().AsNoTracking());

    public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        // The inner await gets the query, the outer one runs it.
        return await (await this.Query(request)).ToListAsync(request);
    }

    public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return new();

        return await (await this.Query(request)).ToListAsync();
    }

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

    public virtual async Task<TResult?> Gets<TResult>(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return default;

        return await (await this.Query(request)).Select<TResult?>().FirstOrDefaultAsync();
    }
}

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

        return await (await this.Query(request)).ToSelectOptions(request);
    }

    public virtual async Task<SelectOptionViewModel?> GetSelect(TRequest request, ClaimsPrincipal? user = null)
    {
        var response = await CheckRequest(request, user);
        if (!response.IsSucceeded) return null;

        return await (await this.Query(request)).ToSelectOption();
    }
}
