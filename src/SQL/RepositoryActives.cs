using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActive, IDisposable)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    public abstract class RepositoryActives<TSource, TRequest, TValidate, TContext> : RepositoryActives<TSource, TRequest, TValidate, TContext, long>
        where TSource : class, ITracking<long>
        where TRequest : IRequestBase<long>
        where TValidate : class
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActives(TContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActive, IDisposable)
    /// </summary>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    public abstract class RepositoryActives<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActive<TSource, TValidate, TContext, TKey>
        where TSource : class, ITracking<TKey>
        where TRequest : IRequestBase<TKey>
        where TValidate : class
        where TContext : DbContext, INDbContext
        where TKey : struct
    {
        /// <summary>
        /// Cơ sở dữ liệu tương tác (Cập nhật hoặc đọc)
        /// </summary>
        private readonly TContext context;

        /// <summary>
        /// Khởi tạo Cơ sở dữ liệu
        /// <para>Và hướng dẫn tìm kiếm dữ liệu</para>
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActives(TContext context)
            : base(context)
        {
            // Queries here use a separate field from the base class, and both point to the same
            // context instance.
            this.context = context;
        }

        /// <summary>
        /// Điều kiện tìm kiếm
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected virtual IQueryable<TSource> Query(TRequest request)
            => context.Set<TSource>().AsNoTracking().Where(request);

        /// <summary>
        /// Dữ liệu phân trang
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A failed request check returns an empty page instead of an error, so callers cannot
            // tell a denied request from one with no results.
            if (!response.IsSucceeded) return new PageList<TSource>();
            // The count and the page come from the same filtered query, so the total matches the
            // filter used for the page.
            return await Query(request).ToListAsync(request);
        }

        /// <summary>
        /// Lấy tất cả
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<List<TSource>> GetLists(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives an empty list; there is no paging here, so every matching row
            // is loaded.
            if (!response.IsSucceeded) return new List<TSource>();
            // AsNoTracking in Query means the rows returned are not tracked, and edits to them are
            // not saved by this context.
            return await Query(request).ToListAsync();
        }

        /// <summary>
        /// Lấy một mục
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<TSource> Gets(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives null, the same as when no row matches.
            if (!response.IsSucceeded) return null;
            return await Query(request).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Dữ liệu phân trang
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // Returns an empty page when the check fails, the same as the untyped overload.
            if (!response.IsSucceeded) return new();
            // The projection to TResult runs before paging, so the count and skip apply to the
            // projected query.
            return await Query(request).Select<TResult>().ToListAsync(request);
        }

        /// <summary>
        /// Lấy tất cả
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<List<TResult>> GetLists<TResult>(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // Same as GetLists above, but projected to TResult before loading.
            if (!response.IsSucceeded) return new List<TResult>();
            return await Query(request).Select<TResult>().ToListAsync();
        }

        /// <summary>
        /// Lấy một mục
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<TResult> Gets<TResult>(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // Same as Gets above: a denied request gives the default.
            if (!response.IsSucceeded) return default;
            return await Query(request).Select<TResult>().FirstOrDefaultAsync();
        }
    }
}
