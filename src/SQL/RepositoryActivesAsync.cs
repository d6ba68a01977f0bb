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
    public abstract class RepositoryActivesAsync<TSource, TRequest, TValidate, TContext> : RepositoryActivesAsync<TSource, TRequest, TValidate, TContext, long>
    where TSource : class, ITracking<long>
    where TRequest : IRequestBase<long>
    where TValidate : class
    where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesAsync(TContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Cơ sở dữ liệu (Cập nhật hoặc đọc dữ liệu)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    public abstract class RepositoryActivesAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActive<TSource, TValidate, TContext, TKey>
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
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesAsync(TContext context) : base(context)
        {
            // Kept here because Query in this class is built from this field.
            this.context = context;
        }

        /// <summary>
        /// Điều kiện tìm kiếm
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected virtual Task<IQueryable<TSource>> Query(TRequest request)
            => Task.FromResult(context.Set<TSource>().AsNoTracking().Where(request));

        /// <summary>
        /// Lấy danh sách phân trang
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<PageList<TSource>> GetPagings(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // Query is asynchronous so subclasses can await other lookups before building the
            // filter.
            if (!response.IsSucceeded) return new PageList<TSource>();
            // The first await gets the query and the second runs the count and page.
            return await (await Query(request)).ToListAsync(request);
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
            // Returns an empty list when the check fails, with no paging applied.
            if (!response.IsSucceeded) return new List<TSource>();
            return await (await Query(request)).ToListAsync();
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
            // Like the list methods, a denied request gives nothing: here null.
            if (!response.IsSucceeded) return null;
            return await (await Query(request)).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Lấy danh sách phân trang
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<PageList<TResult>> GetPagings<TResult>(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // Returns an empty page when the check fails, the same as the untyped overload.
            if (!response.IsSucceeded) return new PageList<TResult>();
            // The projection to TResult runs before paging, so the count and page apply to the
            // projected query.
            return await (await Query(request)).Select<TResult>().ToListAsync(request);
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
            return await (await Query(request)).Select<TResult>().ToListAsync();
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
            // Like Gets above, a denied request gives the default.
            if (!response.IsSucceeded) return default;
            return await (await Query(request)).Select<TResult>().FirstOrDefaultAsync();
        }
    }
}
