using System.Security.Claims;

namespace MIROVIA.SQL
{
    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActivesSelectAsync)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    public abstract class RepositoryActivesSelectAsync<TSource, TRequest, TValidate, TContext> : RepositoryActivesSelectAsync<TSource, TRequest, TValidate, TContext, long>
        where TSource : class, ITracking<long>
        where TRequest : IRequestBase<long>
        where TValidate : class
        where TContext : DbContext, INDbContext
    {
        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesSelectAsync(TContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Cơ sở dữ liệu (RepositoryActivesAsync, IDisposable)
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TValidate"></typeparam>
    /// <typeparam name="TContext"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    public abstract class RepositoryActivesSelectAsync<TSource, TRequest, TValidate, TContext, TKey> : RepositoryActivesAsync<TSource, TRequest, TValidate, TContext, TKey>
    where TSource : class, ITracking<TKey>
    where TRequest : IRequestBase<TKey>
    where TValidate : class
    where TContext : DbContext, INDbContext
    where TKey : struct
    {

        /// <summary>
        /// Khởi tạo Cơ sở dữ liệu
        /// <para>Và hướng dẫn tìm kiếm dữ liệu</para>
        /// </summary>
        /// <param name="context"></param>
        public RepositoryActivesSelectAsync(TContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Lấy danh sách Select
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<List<SelectOptionViewModel>> GetSelects(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives an empty list before Query is awaited.
            if (!response.IsSucceeded) return new List<SelectOptionViewModel>();
            // The query is awaited first so any asynchronous filter set up in an override is in
            // place before paging.
            IQueryable<TSource> query = await Query(request);
            // Paged with the request's Page and PageSize.
            return await query.ToSelectOptions(request);
        }

        /// <summary>
        /// Lấy một Select
        /// </summary>
        /// <param name="request"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual async Task<SelectOptionViewModel> GetSelect(TRequest request, ClaimsPrincipal user = null)
        {
            // Kiểm tra request
            Response response = await CheckRequest(request, user);
            // A denied request gives null.
            if (!response.IsSucceeded) return null;
            // As in GetSelects, the query is awaited before it is used.
            IQueryable<TSource> query = await Query(request);
            // Only the first matching row becomes the option.
            return await query.ToSelectOption();
        }
    }
}
