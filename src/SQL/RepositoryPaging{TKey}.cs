/*
 * Serves the same paged, listed, single-row, projected and select-option reads as the async
 * repository. It keeps the same check-then-query order and the same empty or default results on
 * refusal. The difference is Query: it builds the IQueryable synchronously and receives only the
 * request, so the user reaches CheckRequest but not query construction. GetSelectById again
 * bypasses both steps and reads by key.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL;

public abstract class RepositoryPaging<TSource, TRequest, TValidate, TContext, TKey>
    : Repository<TSource, TValidate, TContext, TKey>, IRepositoryPaging<TSource, TRequest, TKey>
    where TSource : class, ITracking<TKey>
    where TRequest : IRequestBase<TKey>
    where TValidate : class
    where TContext : DbContext, INDbContext
    where TKey : struct
{
    /// <summary>
    /// Query and GetSelectById reach context.Set&lt;TSource&gt;() through this field; it is also
    /// passed to the base constructor.
    /// </summary>
    private readonly TContext context;

    public RepositoryPaging(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// This overridable filter is applied to every request-based read. It returns an unexecuted
    /// IQueryable, so nothing runs until the caller materializes it. Overrides cannot see the user,
    /// because the callers pass only the request.
    /// </summary>
    protected virtual IQueryable<TSource> Query(TRequest request) =>
        context.Set<TSource>().Where(request).AsStatus(request);

    /// <summary>
    /// Sets Page on the caller's request object itself, so reusing one request across calls carries
    /// the last page forward.
    /// </summary>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request, CancellationToken token = default)
    {
        request.Page = page;
        return GetPagings(request, token);
    }

    public virtual Task<PageList<TSource>> GetPagings(TRequest request, CancellationToken token = default)
        => GetPagings(request, null, token);

    /// <summary>
    /// Writes Page the same way as the overload above, but forwards the user to the check.
    /// </summary>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        request.Page = page;
        return GetPagings(request, user, token);
    }

    /// <summary>
    /// CheckRequest runs before Query is called, so a refused request never builds a query. On
    /// success, the request-aware ToListAsync pages the result.
    /// </summary>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new PageList<TSource>();
        return await Query(request).ToListAsync(request, token);
    }

    public virtual Task<List<TSource>> GetLists(TRequest request, CancellationToken token = default)
        => GetLists(request, null, token);

    /// <summary>
    /// Loads all matching rows without paging.
    /// </summary>
    public virtual async Task<List<TSource>> GetLists(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<TSource>();
        return await Query(request).ToListAsync(token);
    }

    public virtual Task<TSource> Gets(TRequest request, CancellationToken token = default)
        => Gets(request, null, token);

    /// <summary>
    /// Returns null when the check fails or nothing matches.
    /// </summary>
    public virtual async Task<TSource> Gets(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        return await Query(request).FirstOrDefaultAsync(token);
    }

    public virtual Task<PageList<TResult>> GetPagings<TResult>(TRequest request, CancellationToken token = default)
        => GetPagings<TResult>(request, default, token);

    /// <summary>
    /// Composes the projection to TResult onto the query before paging.
    /// </summary>
    public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new PageList<TResult>();
        return await Query(request).Select<TSource, TResult>().ToListAsync(request, token);
    }

    public virtual Task<List<TResult>> GetLists<TResult>(TRequest request, CancellationToken token = default)
        => GetLists<TResult>(request, default, token);

    public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<TResult>();
        return await Query(request).Select<TSource, TResult>().ToListAsync(token);
    }

    public virtual Task<TResult> Gets<TResult>(TRequest request, CancellationToken token = default)
        => Gets<TResult>(request, default, token);

    /// <summary>
    /// For a value-type TResult, a failed check returns its default, for example 0 for int, which
    /// is the same as a matching row that projects to 0.
    /// </summary>
    public virtual async Task<TResult> Gets<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        return await Query(request).Select<TSource, TResult>().FirstOrDefaultAsync(token);
    }

    public virtual Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request, CancellationToken token = default)
        => GetSelects<RKey>(request, default, token);

    /// <summary>
    /// Also passes the request to ToSelectOptions; the option key is RKey rather than TKey.
    /// </summary>
    public virtual async Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<SelectOptionViewModel<RKey>>();
        return await Query(request).ToSelectOptions<TSource, TKey, RKey>(request, token);
    }

    public virtual Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request, CancellationToken token = default)
        => GetSelects(request, default, token);

    public virtual async Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<SelectOptionViewModel<TKey>>();
        return await Query(request).ToSelectOptions(request, token);
    }

    public virtual Task<SelectOptionViewModel<RKey>> GetSelect<RKey>(TRequest request, CancellationToken token = default)
        => GetSelect<RKey>(request, default, token);

    public virtual async Task<SelectOptionViewModel<RKey>> GetSelect<RKey>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        // A refusal gives null, like GetSelectById for a default id.
        if (!response.IsSucceeded) return default;
        return await Query(request).ToSelectOption<TSource, TKey, RKey>(token);
    }

    public virtual Task<SelectOptionViewModel<TKey>> GetSelect(TRequest request, CancellationToken token = default)
        => GetSelect(request, default, token);

    /// <summary>
    /// Returns a single option from the filtered query, keyed by TKey.
    /// </summary>
    public virtual async Task<SelectOptionViewModel<TKey>> GetSelect(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        return await Query(request).ToSelectOption<TSource, TKey>(token);
    }

    public Task<SelectOptionViewModel<RKey>> GetSelectById<RKey>(TKey id, CancellationToken token = default)
        => GetSelectById<RKey>(id, default, token);

    /// <summary>
    /// Performs a key lookup outside the request steps, with no CheckRequest and no Query filters.
    /// For long keys, id 0 is the default and returns null without touching the database. Other ids
    /// filter on Id == id with AsNoTracking.
    /// </summary>
    public Task<SelectOptionViewModel<RKey>> GetSelectById<RKey>(TKey id,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<RKey>>(null);
        return context.Set<TSource>().AsNoTracking().Where(d => d.Id.Equals(id))
            .ToSelectOption<TSource, TKey, RKey>(token);
    }

    public Task<SelectOptionViewModel<TKey>> GetSelectById(TKey id, CancellationToken token = default)
        => GetSelectById(id, default, token);

    /// <summary>
    /// This is the TKey-keyed counterpart of the lookup above, and the default-key shortcut works
    /// the same way.
    /// </summary>
    public Task<SelectOptionViewModel<TKey>> GetSelectById(TKey id,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<TKey>>(null);
        return context.Set<TSource>().AsNoTracking().Where(d => d.Id.Equals(id))
            .ToSelectOption<TSource, TKey>(token);
    }
}
