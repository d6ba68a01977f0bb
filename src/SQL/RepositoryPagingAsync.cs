/*
 * Serves read queries for one entity set through Entity Framework Core: paged lists, plain lists,
 * a single row, projections to another type and select options. Every request-based read runs the
 * same steps: CheckRequest from the base repository, then the overridable Query, then one
 * materializing call. A failed check ends the call early with an empty list, an empty PageList or
 * default, so Query never runs for a refused request. Overloads without a user pass null.
 * GetSelectById reads by key and skips both CheckRequest and Query. The second class fixes the key
 * type to long.
 */
using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL;

public abstract class RepositoryPagingAsync<TSource, TRequest, TValidate, TContext, TKey>
    : Repository<TSource, TValidate, TContext, TKey>, IRepositoryPaging<TSource, TRequest, TKey>
    where TSource : class, ITracking<TKey>
    where TRequest : IRequestBase<TKey>
    where TValidate : class
    where TContext : DbContext, INDbContext
    where TKey : struct
{
    /// <summary>
    /// Query and GetSelectById read context.Set&lt;TSource&gt;() directly through this field; the
    /// same instance is also handed to the base constructor.
    /// </summary>
    private readonly TContext context;

    public RepositoryPagingAsync(TContext context) : base(context) => this.context = context;

    /// <summary>
    /// Builds the filtered query from the request through the Where and AsStatus extensions. It
    /// returns a Task so that an override can await work before composing the query. The default
    /// completes at once through Task.FromResult and does not hit the database; the query only runs
    /// in the caller's materializing call.
    /// </summary>
    protected virtual Task<IQueryable<TSource>> Query(TRequest request,
        ClaimsPrincipal user = null, CancellationToken token = default)
        => Task.FromResult(context.Set<TSource>().Where(request).AsStatus(request));

    /// <summary>
    /// Writes page onto the caller's own request object before delegating, so it replaces any Page
    /// already set and stays changed after the call.
    /// </summary>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request, CancellationToken token = default)
    {
        request.Page = page;
        return GetPagings(request, token);
    }

    /// <summary>
    /// Passes a null user, so CheckRequest and Query both receive null for the user.
    /// </summary>
    public virtual Task<PageList<TSource>> GetPagings(TRequest request, CancellationToken token = default)
        => GetPagings(request, null, token);

    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        request.Page = page;
        return GetPagings(request, user, token);
    }

    /// <summary>
    /// Checks the request, builds the query, then materializes it through the ToListAsync overload
    /// that takes the request and returns a PageList rather than a List. A refused request gives an
    /// empty PageList, not null.
    /// </summary>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new PageList<TSource>();
        var query = await Query(request, user, token);
        return await query.ToListAsync(request, token);
    }

    public virtual Task<List<TSource>> GetLists(TRequest request, CancellationToken token = default)
        => GetLists(request, null, token);

    /// <summary>
    /// Uses the same steps as GetPagings, but the plain ToListAsync loads every matching row with
    /// no paging. A refusal yields a new empty list.
    /// </summary>
    public virtual async Task<List<TSource>> GetLists(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<TSource>();
        var query = await Query(request, user, token);
        return await query.ToListAsync(token);
    }

    public virtual Task<TSource> Gets(TRequest request, CancellationToken token = default)
        => Gets(request, null, token);

    /// <summary>
    /// Takes the first matching row. A failed check and a query with no match both give null.
    /// </summary>
    public virtual async Task<TSource> Gets(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        var query = await Query(request, user, token);
        return await query.FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Passing default for a ClaimsPrincipal is the same as passing null.
    /// </summary>
    public virtual Task<PageList<TResult>> GetPagings<TResult>(TRequest request, CancellationToken token = default)
        => GetPagings<TResult>(request, default, token);

    /// <summary>
    /// Projects each row to TResult with the Select&lt;TSource, TResult&gt; extension before
    /// paging, so the page holds TResult items.
    /// </summary>
    public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new PageList<TResult>();
        var query = await Query(request, user, token);
        return await query.Select<TSource, TResult>().ToListAsync(request, token);
    }

    public virtual Task<List<TResult>> GetLists<TResult>(TRequest request, CancellationToken token = default)
        => GetLists<TResult>(request, default, token);

    public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<TResult>();
        var query = await Query(request, user, token);
        return await query.Select<TSource, TResult>().ToListAsync(token);
    }

    public virtual Task<TResult> Gets<TResult>(TRequest request, CancellationToken token = default)
        => Gets<TResult>(request, default, token);

    /// <summary>
    /// When TResult is a value type, default is its zero value. That means a failed check looks the
    /// same as a found row whose projection is zero.
    /// </summary>
    public virtual async Task<TResult> Gets<TResult>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        var query = await Query(request, user, token);
        return await query.Select<TSource, TResult>().FirstOrDefaultAsync(token);
    }

    public virtual Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request, CancellationToken token = default)
        => GetSelects<RKey>(request, default, token);

    /// <summary>
    /// ToSelectOptions receives the request as well as the token. RKey lets the option key type
    /// differ from the entity's TKey.
    /// </summary>
    public virtual async Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<SelectOptionViewModel<RKey>>();
        var query = await Query(request, user, token);
        return await query.ToSelectOptions<TSource, TKey, RKey>(request, token);
    }

    public virtual Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request, CancellationToken token = default)
        => GetSelects(request, default, token);

    /// <summary>
    /// Keeps the entity's own TKey as the option key.
    /// </summary>
    public virtual async Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return new List<SelectOptionViewModel<TKey>>();
        var query = await Query(request, user, token);
        return await query.ToSelectOptions(request, token);
    }

    public virtual Task<SelectOptionViewModel<RKey>> GetSelect<RKey>(TRequest request, CancellationToken token = default)
        => GetSelect<RKey>(request, default, token);

    public virtual async Task<SelectOptionViewModel<RKey>> GetSelect<RKey>(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        // A refusal returns null.
        if (!response.IsSucceeded) return default;
        // Unlike ToSelectOptions, ToSelectOption takes no request, but it still reads from the
        // filtered query.
        var query = await Query(request, user, token);
        return await query.ToSelectOption<TSource, TKey, RKey>(token);
    }

    public virtual Task<SelectOptionViewModel<TKey>> GetSelect(TRequest request, CancellationToken token = default)
        => GetSelect(request, default, token);

    public virtual async Task<SelectOptionViewModel<TKey>> GetSelect(TRequest request,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        var response = await CheckRequest(request, user, token);
        if (!response.IsSucceeded) return default;
        var query = await Query(request, user, token);
        return await query.ToSelectOption<TSource, TKey>(token);
    }

    public Task<SelectOptionViewModel<RKey>> GetSelectById<RKey>(TKey id, CancellationToken token = default)
        => GetSelectById<RKey>(id, default, token);

    /// <summary>
    /// Looks up by primary key without CheckRequest or Query, so the request and status filters are
    /// not applied. A default key returns an already completed null task with no database call.
    /// With the long subclass, id 0 gives null at once, while id 5 filters on Id == 5. AsNoTracking
    /// keeps the row out of the change tracker.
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
    /// Performs the same lookup as above, with TKey as the option key type.
    /// </summary>
    public Task<SelectOptionViewModel<TKey>> GetSelectById(TKey id,
        ClaimsPrincipal user, CancellationToken token = default)
    {
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<TKey>>(null);
        return context.Set<TSource>().AsNoTracking().Where(d => d.Id.Equals(id))
            .ToSelectOption<TSource, TKey>(token);
    }
}

/// <summary>
/// Fixes TKey to long, so the default-id checks treat 0 as no id.
/// </summary>
public abstract class RepositoryPagingAsync<TSource, TRequest, TValidate, TContext>
    : RepositoryPagingAsync<TSource, TRequest, TValidate, TContext, long>, IRepositoryPaging<TSource, TRequest>
    where TSource : class, ITracking<long>
    where TRequest : IRequestBase<long>
    where TValidate : class
    where TContext : DbContext, INDbContext
{
    public RepositoryPagingAsync(TContext context) : base(context)
    {
    }
}
