using MIROVIA.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace MIROVIA.SQL;

/// <summary>
/// Như <see cref="RepositoryUrl{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
/// </summary>
/// <typeparam name="TSource"></typeparam>
public abstract class RepositoryUrlPaging<TSource, TRequest, TValidate, TContext, TKey> : RepositoryUrl<TSource, TValidate, TContext, TKey>, IRepositoryUrlPaging<TSource, TRequest, TKey>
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
    /// Như <see cref="RepositoryUrl{T}"/>. Nhưng có thêm phân trang <see cref="IRepositoryPaging{TSource, TRequest}"/>
    /// </summary>
    /// <param name="context"></param>
    public RepositoryUrlPaging(TContext context) : base(context)
        => this.context = context;

    /// <summary>
    /// Truy vấn nâng cao
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    protected virtual IQueryable<TSource> Query(TRequest request)
        => context.Set<TSource>()
              .Where(request)
              .AsStatus(request);

    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <param name="page">Trang hiện tại (tính từ trang 1)</param>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TSource>> GetPagings(int page, TRequest request, CancellationToken token = default)
    {
        // Page is written onto the request itself, so the caller's request object keeps this page
        // number after the call returns. Passing 2 here means the paging overload receives Page =
        // 2.
        request.Page = page;
        // Delegates to the overload without a user, which passes a null ClaimsPrincipal on to
        // CheckRequest.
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
        // Same mutation as the overload without a user: the request carries the page number from
        // here on, and any later reuse of the same request starts from this page.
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
        // Every read runs CheckRequest before touching the database. When it does not succeed, no
        // query is built and no round trip is made.
        var response = await CheckRequest(request, user, token);
        // A failed check returns an empty PageList rather than null, so callers cannot tell a
        // rejected request from a query that matched nothing.
        if (!response.IsSucceeded) return new();
        // The ToListAsync overload that takes the request applies the paging settings carried on
        // it, including the Page set above.
        return await Query(request).ToListAsync(request, token);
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
        // The check must come first: GetLists has no page limit, so a request that passes reads
        // every row that Query lets through.
        var response = await CheckRequest(request, user, token);
        // A rejected request yields an empty list, never null.
        if (!response.IsSucceeded) return new();
        // This plain ToListAsync ignores the paging fields on the request. Only the filters from
        // Where and AsStatus limit how many rows come back.
        return await Query(request).ToListAsync(token);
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
        // Follows the same check-then-query order as the list reads.
        var response = await CheckRequest(request, user, token);
        // Returns default, which is null for the reference type TSource, when the check fails.
        // This is the same result as when no row matches.
        if (!response.IsSucceeded) return default;
        // FirstOrDefaultAsync takes the first row in whatever order Query produces. If several
        // rows match the request, only one is returned, with no error.
        return await Query(request).FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Truy vấn dữ liệu ngắt trang
    /// </summary>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<PageList<TResult>> GetPagings<TResult>(TRequest request, CancellationToken token = default)
        => GetPagings<TResult>(request, default(ClaimsPrincipal), token);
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
        // Projected paging performs the same request and user check as the entity overload.
        var response = await CheckRequest(request, user, token);
        // A rejected check returns an empty PageList of TResult.
        if (!response.IsSucceeded) return new();
        // Select with TResult projects after Where and AsStatus, so filtering runs against TSource
        // columns and only the projection shape is materialised.
        return await Query(request)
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
        => GetLists<TResult>(request, default(ClaimsPrincipal), token);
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
        // The check precedes an unpaged projected read, which returns every matching row.
        var response = await CheckRequest(request, user, token);
        // A rejected check returns an empty list, not null.
        if (!response.IsSucceeded) return new();
        // As in the entity list, no paging is applied here. The request only shapes the filter
        // through Query.
        return await Query(request)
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
        => Gets<TResult>(request, default(ClaimsPrincipal), token);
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
        // Runs the same check as the other single-item reads.
        var response = await CheckRequest(request, user, token);
        // Returns default of TResult on a failed check. For a value-type TResult this is its zero
        // value rather than null.
        if (!response.IsSucceeded) return default;
        // The projection happens before taking the first row, so only the projected columns are
        // read.
        return await Query(request)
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
        // Option lists pass through CheckRequest like every other request-based read.
        var response = await CheckRequest(request, user, token);
        // A rejected request gives an empty option list.
        if (!response.IsSucceeded) return new();
        // ToSelectOptions receives the request as well, so the order and paging settings it
        // carries shape the list. RKey is the key type of the produced options, separate from the
        // entity key TKey.
        return await Query(request).ToSelectOptions<TSource, TKey, RKey>(request, token);
    }

    /// <summary>
    /// Lấy danh sách lựa chọn phụ thuộc vào <see cref="IRequestPaging.Order"/> nếu có
    /// <para>Tên định danh mặc định là KEY do <typeparamref name="TRequest"/>.<see cref="IRequestBase{TKey}.Id"/></para>
    /// </summary>
    /// <param name="request"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public virtual Task<List<SelectOptionViewModel<TKey>>> GetSelects(TRequest request, CancellationToken token = default)
        => GetSelects(request, default(ClaimsPrincipal), token);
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
        // Uses the entity key type TKey as the option key.
        return await Query(request).ToSelectOptions<TSource, TKey>(request, token);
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
        // On a failed check this returns null, the same as a request that finds no row.
        if (!response.IsSucceeded) return default;
        // Reads one option from the filtered query. The request is not passed on here, so only
        // Query's filters decide which row is returned.
        return await Query(request).ToSelectOption<TSource, TKey, RKey>(token);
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
        // As in the RKey overload, a failed check yields null.
        if (!response.IsSucceeded) return default;
        // Reads one option keyed by TKey from the filtered query.
        return await Query(request).ToSelectOption<TSource, TKey>(token);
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
        // A default id, for example 0 when TKey is long, short-circuits to null without a database
        // call.
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<RKey>?>(null);
        // This path skips CheckRequest and Query. It reads straight from the set by Id with no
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
        // A default id returns null without querying. For long keys this means an id of 0.
        if (id.Equals(default(TKey))) return Task.FromResult<SelectOptionViewModel<TKey>?>(null);
        // Looks up by Id alone with AsNoTracking and AsStatus, bypassing the request check used
        // by the other reads.
        return context.Set<TSource>()
                .AsNoTracking()
                .Where(d => d.Id.Equals(id))
                .AsStatus()
                .ToSelectOption<TSource, TKey>(token);
    }
}
