using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL;

/// <summary>
/// Như <see cref="RepositoryUrlAsync{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
/// </summary>
/// <typeparam name="TSource"></typeparam>
public abstract class RepositoryUrlPagingAsync<TSource, TRequest, TValidate, TContext> : RepositoryUrlPagingAsync<TSource, TRequest, TValidate, TContext, long>, IRepositoryUrlPaging<TSource, TRequest>
    where TSource : class, IUrl, ITracking<long>
    where TRequest : IRequestBase<long>
    where TValidate : class
    where TContext : DbContext, INDbContext
{
    /// <summary>
    /// Như <see cref="RepositoryUrlAsync{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
    /// </summary>
    /// <param name="context"></param>
    public RepositoryUrlPagingAsync(TContext context) : base(context)
    {
    }
}

/// <summary>
/// Như <see cref="RepositoryUrlAsync{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
/// </summary>
/// <typeparam name="TSource"></typeparam>
public abstract class RepositoryUrlPagingAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryUrl<TSource, TValidate, TContext, TKey>, IRepositoryUrlPaging<TSource, TRequest, TKey>
    where TSource : class, IUrl, ITracking<TKey>
    where TRequest : IRequestBase<TKey>
    where TValidate : class
    where TContext : DbContext, INDbContext
    where TKey : struct
{
    /// <summary>
    /// Kept alongside the base class so that Query and GetSelectById can reach the set through
    /// DbContext.Set for TSource.
    /// </summary>
    private readonly TContext context;

    /// <summary>
    /// Như <see cref="RepositoryUrlAsync{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
    /// </summary>
    /// <param name="context"></param>
    public RepositoryUrlPagingAsync(TContext context) : base(context)
        => this.context = context;

    /// <summary>
    /// Truy vấn nâng cao
    /// </summary>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    protected virtual Task<IQueryable<TSource>> Query(TRequest request, ClaimsPrincipal? user = null, CancellationToken token = default)
        => Task.FromResult(context.Set<TSource>()
                            .Where(request)
                            .AsStatus(request));

    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <param name="page">Trang hiện tại (tính từ trang 1)</param>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request, CancellationToken token = default)
    {
        // Page is written onto the caller's request, so that object keeps this page number after
        // the call.
        request.Page = page;
        // Delegates to the overload without a user, which passes a null ClaimsPrincipal to
        // CheckRequest and Query.
        return GetPagings(request, token);
    }
    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TSource>> GetPagings(TRequest request, CancellationToken token = default)
        => GetPagings(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <param name="page">Trang hiện tại (tính từ trang 1)</param>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Mutates the request's Page before delegating. Reusing the same request later starts from
        // this page.
        request.Page = page;
        return GetPagings(request, user, token);
    }

    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // CheckRequest runs before Query is even awaited, so a rejected request never builds the
        // query.
        var response = await CheckRequest(request, user, token);
        // A failed check returns an empty PageList rather than null.
        if (!response.IsSucceeded) return new();
        // The outer await obtains the IQueryable from the overridable async Query. The inner
        // ToListAsync then pages it using the settings on the request.
        return await (await Query(request, user, token)).ToListAsync(request, token);
    }

    /// <summary>
    /// Truy vấn toàn bộ dữ liệu
    /// </summary>
    /// <remarks>Dùng cho đồng bộ dữ liệu</remarks>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<List<TSource>> GetLists(TRequest request, CancellationToken token = default)
        => GetLists(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Truy vấn toàn bộ dữ liệu
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/><br/>
    /// Dùng cho đồng bộ dữ liệu
    /// </remarks>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // The check comes first: the following read is unpaged and returns every row Query allows.
        var response = await CheckRequest(request, user, token);
        // A rejected request yields an empty list.
        if (!response.IsSucceeded) return new();
        // Plain ToListAsync ignores the paging fields, so only Query's filters limit the rows.
        return await (await Query(request, user, token)).ToListAsync(token);
    }

    /// <summary>
    /// Lấy thông tin chi tiết theo yêu cầu
    /// </summary>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<TSource?> Gets(TRequest request, CancellationToken token = default)
        => Gets(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Lấy thông tin chi tiết theo yêu cầu
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<TSource?> Gets(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Runs the same check as the list reads.
        var response = await CheckRequest(request, user, token);
        // Returns default, which is null for TSource, on a failed check. This is indistinguishable
        // from no match.
        if (!response.IsSucceeded) return default;
        // Takes the first row in Query's order. Any further matches are dropped silently.
        return await (await Query(request, user, token)).FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TResult>> GetPagings<TResult>(TRequest request, CancellationToken token = default)
        => GetPagings<TResult>(request, default, token);
    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Projected paging is checked the same way as entity paging.
        var response = await CheckRequest(request, user, token);
        // A rejected request gives an empty PageList of TResult.
        if (!response.IsSucceeded) return new();
        // Query is awaited first, then projected with Select and paged by the request. Filtering
        // still runs on TSource before the projection.
        return await (await Query(request, user, token))
            .Select<TSource, TResult>()
            .ToListAsync(request, token);
    }

    /// <summary>
    /// Truy vấn toàn bộ dữ liệu
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<List<TResult>> GetLists<TResult>(TRequest request, CancellationToken token = default)
        => GetLists<TResult>(request, default, token);
    /// <summary>
    /// Truy vấn toàn bộ dữ liệu
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/><br/>
    /// Dùng cho đồng bộ dữ liệu
    /// </remarks>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // The check precedes an unpaged projected read.
        var response = await CheckRequest(request, user, token);
        // A failed check returns an empty list, not null.
        if (!response.IsSucceeded) return new();
        // The projection is applied to the awaited query. No paging is applied, only Query's
        // filters.
        return await (await Query(request, user, token))
            .Select<TSource, TResult>()
            .ToListAsync(token);
    }

    /// <summary>
    /// Lấy 1 <see cref="JsonResult.Data"/>
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<TResult?> Gets<TResult>(TRequest request, CancellationToken token = default)
        => Gets<TResult>(request, default, token);
    /// <summary>
    /// Lấy 1 <see cref="JsonResult.Data"/>
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<TResult?> Gets<TResult>(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Runs the same check as the other single reads.
        var response = await CheckRequest(request, user, token);
        // Returns default of TResult on failure, which is the zero value when TResult is a value
        // type.
        if (!response.IsSucceeded) return default;
        // Projects before taking the first row, so only the projected columns are read.
        return await (await Query(request, user, token))
            .Select<TSource, TResult>()
            .FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Lấy danh sách lựa chọn phụ thuộc vào <see cref="IRequestPaging.Order"/> nếu có
    /// </summary>
    /// <typeparam name="RKey"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request, CancellationToken token = default)
        => GetSelects<RKey>(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Lấy danh sách lựa chọn phụ thuộc vào <see cref="IRequestPaging.Order"/> nếu có
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <typeparam name="RKey"></typeparam>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<List<SelectOptionViewModel<RKey>>> GetSelects<RKey>(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Option lists go through CheckRequest like every other request-based read.
        var response = await CheckRequest(request, user, token);
        // A rejected request gives an empty option list.
        if (!response.IsSucceeded) return new();
        // The request is passed to ToSelectOptions, so the order and paging it carries shape the
        // options. RKey is the option key type, separate from the entity key TKey.
        return await (await Query(request, user, token)).ToSelectOptions<TSource, TKey, RKey>(request, token);
    }

    /// <summary>
    /// Lấy danh sách lựa chọn phụ thuộc vào <see cref="IRequestPaging.Order"/> nếu có
    /// <para>Tên định danh mặc định là KEY do <typeparamref name="TRequest"/>.<see cref="IRequestBase{TKey}.Id"/></para>
    /// </summary>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request, CancellationToken token = default)
        => GetSelects(request, default, token);
    /// <summary>
    /// Lấy danh sách lựa chọn phụ thuộc vào <see cref="IRequestPaging.Order"/> nếu có
    /// <para>Tên định danh mặc định là KEY do <typeparamref name="TRequest"/>.<see cref="IRequestBase{TKey}.Id"/></para>
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Runs the same check as the RKey overload.
        var response = await CheckRequest(request, user, token);
        // A rejected request gives an empty option list.
        if (!response.IsSucceeded) return new();
        // Uses the entity key type TKey for the option keys.
        return await (await Query(request, user, token)).ToSelectOptions<TSource, TKey>(request, token);
    }

    /// <summary>
    /// Lấy 1 phần tử lựa chọn từ yêu cầu
    /// </summary>
    /// <typeparam name="RKey"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<SelectOptionViewModel<RKey>?> GetSelect<RKey>(TRequest request, CancellationToken token = default)
        => GetSelect<RKey>(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Lấy 1 phần tử lựa chọn từ yêu cầu
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <typeparam name="RKey"></typeparam>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<SelectOptionViewModel<RKey>?> GetSelect<RKey>(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Runs the check before reading a single option.
        var response = await CheckRequest(request, user, token);
        // On a failed check this returns null, the same as when no row matches.
        if (!response.IsSucceeded) return default;
        // Query is awaited separately here. Any override of Query may use the user and token
        // passed in.
        var query = await Query(request, user, token);
        // Reads one option from the filtered query without passing the request on, so only Query's
        // filters select the row.
        return await query.ToSelectOption<TSource, TKey, RKey>(token);
    }

    /// <summary>
    /// Lấy 1 phần tử lựa chọn từ yêu cầu
    /// <para>Tên định danh mặc định là KEY do <typeparamref name="TRequest"/>.<see cref="IRequestBase{TKey}.Id"/></para>
    /// </summary>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<SelectOptionViewModel<TKey>?> GetSelect(TRequest request, CancellationToken token = default)
        => GetSelect(request, default(ClaimsPrincipal), token);
    /// <summary>
    /// Lấy 1 phần tử lựa chọn từ yêu cầu
    /// <para>Tên định danh mặc định là KEY do <typeparamref name="TRequest"/>.<see cref="IRequestBase{TKey}.Id"/></para>
    /// </summary>
    /// <remarks>
    /// Lưu ý tìm kiếm dạng demo phụ thuộc vào <see cref="IEncrypt.Encrypt"/>
    /// </remarks>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual async Task<SelectOptionViewModel<TKey>?> GetSelect(TRequest request, ClaimsPrincipal user, CancellationToken token = default)
    {
        // Runs the same check as GetSelect with RKey.
        var response = await CheckRequest(request, user, token);
        // A failed check yields null.
        if (!response.IsSucceeded) return default;
        // Reads one option keyed by TKey from the awaited query.
        return await (await Query(request, user, token)).ToSelectOption<TSource, TKey>(token);
    }

    /// <summary>
    /// Lấy 1 phần tử lựa chọn nếu có
    /// </summary>
    /// <remarks>
    /// Trả về <see langword="null"/> nếu <paramref name="id"/> là giá trị mặc định
    /// <para>Do phụ thuộc vào <see cref="IStatus.Status"/> và <see cref="IRequestBase.BaseQuery(IQueryable, ClaimsPrincipal?)"/> dẫn đến không tìm thấy sẽ trả về giá trị mặc định</para>
    /// </remarks>
    /// <param name="id"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public Task<SelectOptionViewModel<RKey>?> GetSelectById<RKey>(TKey id, CancellationToken token = default)
        => GetSelectById<RKey>(id, default, token);
    /// <summary>
    /// Lấy 1 phần tử lựa chọn nếu có
    /// </summary>
    /// <remarks>
    /// Trả về <see langword="null"/> nếu <paramref name="id"/> là giá trị mặc định
    /// <para>Do phụ thuộc vào <see cref="IStatus.Status"/> và <see cref="IRequestBase.BaseQuery(IQueryable, ClaimsPrincipal?)"/> dẫn đến không tìm thấy sẽ trả về giá trị mặc định</para>
    /// </remarks>
    /// <param name="id"></param>
    /// <param name="token"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    public Task<SelectOptionViewModel<RKey>?> GetSelectById<RKey>(TKey id, ClaimsPrincipal? user, CancellationToken token = default)
    {
        // A default id, for example 0 for long, returns null with no database call.
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<RKey>?>(null);
        // This path skips CheckRequest and the overridable Query. It reads by Id alone with no
        // tracking, and user is not applied; an inactive record is not found.
        return context.Set<TSource>()
                .AsNoTracking()
                .Where(d => d.Id.Equals(id))
                .AsStatus()
                .ToSelectOption<TSource, TKey, RKey>(token);
    }

    /// <summary>
    /// Lấy 1 phần tử lựa chọn nếu có
    /// </summary>
    /// <remarks>
    /// Trả về <see langword="null"/> nếu <paramref name="id"/> là giá trị mặc định
    /// </remarks>
    /// <param name="id"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public Task<SelectOptionViewModel<TKey>?> GetSelectById(TKey id, CancellationToken token = default)
        => GetSelectById(id, default, token);
    /// <summary>
    /// Lấy 1 phần tử lựa chọn nếu có
    /// </summary>
    /// <remarks>
    /// Trả về <see langword="null"/> nếu <paramref name="id"/> là giá trị mặc định
    /// </remarks>
    /// <param name="id"></param>
    /// <param name="token"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    public Task<SelectOptionViewModel<TKey>?> GetSelectById(TKey id, ClaimsPrincipal? user, CancellationToken token = default)
    {
        // A default id short-circuits to null without querying.
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<TKey>?>(null);
        // Looks up by Id directly on the set with AsStatus, bypassing the request check and Query
        // used elsewhere.
        return context.Set<TSource>()
                .AsNoTracking()
                .Where(d => d.Id.Equals(id))
                .AsStatus()
                .ToSelectOption<TSource, TKey>(token);
    }
}
